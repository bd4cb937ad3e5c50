/*
 * Keeps at most one ConnectorHost per tenant id, comparing ids without regard to case, and starts,
 * looks up, stops and disposes them. StartAsync reuses a stored host, restarting it if needed, or
 * creates and registers a new one. StopAsync removes a host before disposing it, so a stopped
 * tenant is started afresh by a later StartAsync.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorHostRepository : IConnectorHostRepository<ConnectorConfig, ConnectorHost>, IAsyncDisposable
    {
        readonly IDataRepository<AgentData> dataRepository;
        readonly IOptionsMonitor<AgentOptions> optionsMonitor;
        readonly ILogger<ConnectorHostRepository> logger;


        // single connector manager per app
        readonly ConcurrentDictionary<string, ConnectorHost> connectors;



        public ConnectorHostRepository(IDataRepository<AgentData> dataRepository, IOptionsMonitor<AgentOptions> optionsMonitor, ILogger<ConnectorHostRepository> logger)
        {
            this.dataRepository = dataRepository;
            this.optionsMonitor = optionsMonitor;
            this.logger = logger;
            // OrdinalIgnoreCase makes "Acme" and "acme" the same key, matching the
            // case-insensitive tenant lookups in the options provider and monitoring job.
            this.connectors = new ConcurrentDictionary<string, ConnectorHost>(StringComparer.OrdinalIgnoreCase);
        }
     



        public async ValueTask DisposeAsync()
        {
            logger.LogInformation("Disposing all connectors in the repository");
            // Disposes all hosts concurrently; the entries stay in the dictionary afterwards.
            await Task.WhenAll(connectors.Values.Select(DisposeConnectorAsync));
        }

        private async Task DisposeConnectorAsync(ConnectorHost connector)
        {
            logger.LogDebug("Disposing connector {Connector}", connector.TenantId);
            await connector.DisposeAsync();
        }


        public async Task<ConnectorHost> StartAsync(ConnectorConfig connectorConfig, CancellationToken cancellationToken = default)
        {
            // A stored host is reused rather than replaced, so the passed config is not applied to
            // it; a changed config only takes effect once StopAsync has removed the host.
            if (connectors.TryGetValue(connectorConfig.TenantId, out var existingConnector))
            {
                if (existingConnector.IsRunning())
                {
                    logger.LogDebug("Connector {Connector} is already running", connectorConfig.TenantId);
                    return existingConnector;
                }

                logger.LogDebug("Existing connector {Connector} is not running, starting it", connectorConfig.TenantId);
                await existingConnector.StartAsync(cancellationToken);
                return existingConnector;
            }

            var connector = new ConnectorHost(connectorConfig, dataRepository, optionsMonitor);
            // Another caller may add the same tenant between the lookup above and here; the losing
            // host is disposed without being started and the call throws.
            if (!connectors.TryAdd(connectorConfig.TenantId, connector))
            {
                await connector.DisposeAsync();
                throw new InvalidOperationException("Connector for tenant " + connectorConfig.TenantId + " already exists");
            }

            logger.LogDebug("Starting connector {Connector}", connectorConfig.TenantId);
            await connector.StartAsync(cancellationToken);
            return connector;
        }

        public IReadOnlyDictionary<string, ConnectorHost> GetAllHosts()
        {
            // Returns the live dictionary rather than a copy, so callers see later adds and
            // removals; enumerating it while it changes does not throw.
            return connectors;
        }

        public ConnectorHost? GetHost(string tenantId)
        {
            if (connectors.TryGetValue(tenantId, out var connector))
            {
                return connector;
            }
            return null;
        }

        public async Task StopAsync(string tenantId, CancellationToken cancellationToken = default)
        {
            logger.LogInformation("Stopping connector {Connector}", tenantId);
            // Removing before disposing means a concurrent StartAsync for this tenant creates a
            // new host instead of returning the one being disposed; an unknown tenant is only
            // logged.
            if (connectors.TryRemove(tenantId, out var connector))
            {
                await connector.DisposeAsync();
            }
        }
    }


}
