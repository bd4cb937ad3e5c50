/*
 * Registers the shared log store as a singleton and adds the telemetry job together with its
 * persisted state type.
 */
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Agent.Components.Telemetry;

public static class ServiceCollectionExtensions
{
  public static IServiceCollection AddAgentTelemetryServices(this IServiceCollection services)
  {
    return services.AddSingleton<TelemetryLogStore>()
                   .AddRelayBackgroundJobWithState<AgentTelemetryJob, AgentTelemetryJobState>();
  }
}
