/*
 * Registers connector multitenancy: a controller, one host repository shared by all tenants so
 * every host sits in one dictionary, and the background job that starts and stops hosts to match
 * the stored configuration.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddConnectorMultitenancy(this IServiceCollection services)
        {
            services.AddSingleton<ConnectorController>();
            services.AddSingleton<IConnectorHostRepository<ConnectorConfig, ConnectorHost>, ConnectorHostRepository>();
            services.AddRelayBackgroundJob<ConnectorMonitoringJob>();
            return services;
        }
    }
}
