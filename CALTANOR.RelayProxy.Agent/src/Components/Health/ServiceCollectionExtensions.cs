/*
 * Registers the health components with dependency injection: a background job, the service and
 * context as singletons, and each check as a singleton IHealthCheck. HealthCheckService receives
 * all IHealthCheck registrations as its checks. Each must implement IAgentHealthCheck or
 * IConnectorHealthCheck, or every refresh throws.
 */
using CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;
using CALTANOR.RelayProxy.Agent.Components.Health.Checks.Connector;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public static class ServiceCollectionExtensions
{
  public static IServiceCollection AddAgentHealthServices(this IServiceCollection services)
  {
    return services
      // Background job
      .AddRelayBackgroundJob<HealthCheckJob>()
      
      // Health Services
      .AddSingleton<HealthCheckService>()
      .AddSingleton<HealthContext>()
      
      // Checks
      .AddSingleton<IHealthCheck, ServerConnectionCheck>()
      .AddSingleton<IHealthCheck, SupervisorHealthCheck>()
      .AddSingleton<IHealthCheck, TokenStoreHealthCheck>()
      .AddSingleton<IHealthCheck, AgentUpdateCheck>()
      .AddSingleton<IHealthCheck, AgentAuthenticationCheck>()
      .AddSingleton<IHealthCheck, CaltanorServerHealthCheck>()
      .AddSingleton<IHealthCheck, ConnectorHealthCheck>();
  }
}
