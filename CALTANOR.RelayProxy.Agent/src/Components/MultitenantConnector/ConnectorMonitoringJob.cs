using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorMonitoringJob : IRelayBackgroundJob<ConnectorMonitoringJob>
    {

        private IDataRepository<AgentData> dataRepository;
        private IConnectorHostRepository<ConnectorConfig, ConnectorHost> hostRepository;

        public ConnectorMonitoringJob(IDataRepository<AgentData> dataRepository, IConnectorHostRepository<ConnectorConfig, ConnectorHost> hostRepository)
        {
            this.dataRepository = dataRepository;
            this.hostRepository = hostRepository;
        }

        /// <summary>
        /// Compares stored configuration with the running hosts every 5 seconds.
        /// </summary>
        public TimeSpan Delay => TimeSpan.FromSeconds(5);

        public async Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken)
        {
            // get the current agent configuration
            var data = await dataRepository.GetDataAsync(cancellationToken);

            // get all connectors configured
            var connectorHosts = hostRepository.GetAllHosts();

            // ensure we stop all connector which are not configured anymore
            foreach ((var _, var host) in connectorHosts)
            {
                // A host whose tenant is no longer configured is stopped and removed from the
                // repository. Like the repository keys, this check ignores case.
                if (data.ConnectorConfigs.All(c => !string.Equals(c.TenantId, host.TenantId, StringComparison.OrdinalIgnoreCase)))
                {
                    // The second loop never touches this host again, because it only visits
                    // configured tenants.
                    await hostRepository.StopAsync(host.TenantId, cancellationToken);
                }
            }


            // go through configured connectors
            foreach (var connectorConfig in data.ConnectorConfigs)
            {
                connectorHosts.TryGetValue(connectorConfig.TenantId, out var host);

                // ensure we stop disabled connectors
                if (!connectorConfig.Enabled)
                {
                    if (host != null)
                    {
                        // Disabled tenants are removed, not just stopped, so enabling the tenant
                        // again creates a new host with the current config.
                        await hostRepository.StopAsync(host.TenantId, cancellationToken);
                    }
                    continue;
                }


                // ensure all enabled connectors are running
                if (host == null)
                {
                    // non-existing connector is configured and enabled, start it
                    await hostRepository.StartAsync(connectorConfig, cancellationToken);
                }
                else if (!host.IsRunning())
                {
                    // Restarts a host that stopped or crashed, reusing the same instance.
                    await host.StartAsync(cancellationToken);
                }
            }



        }
    }
}
