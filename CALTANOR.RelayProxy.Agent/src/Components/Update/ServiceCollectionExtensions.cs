/*
 * Registers the release service as a singleton and adds the update job as a relay background job.
 */
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Agent.Components.Update;

public static class ServiceCollectionExtensions
{
  public static IServiceCollection AddAgentUpdateServices(this IServiceCollection services)
  {
    return services.AddSingleton<AgentReleaseService>()
                   .AddRelayBackgroundJob<AgentUpdateJob>();
  }
}
