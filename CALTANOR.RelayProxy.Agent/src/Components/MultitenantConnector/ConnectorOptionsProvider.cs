/*
 * Builds one tenant's connector options from the agent's stored data on every call, so changes to
 * targets, credentials or the relay base URL show up the next time options are requested. Generic
 * targets come first, and server integration targets are merged in after them, skipping names
 * already present.
 */
using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{

    public class ConnectorOptionsProvider : ILocalConnectorConfigProvider
    {
        private readonly string tenantId;
        private readonly IDataRepository<AgentData> dataRepository;
        private readonly IOptionsMonitor<AgentOptions> optionsMonitor;
        private readonly ILogger<ConnectorOptionsProvider> logger;

        public ConnectorOptionsProvider(string tenantId, 
            IDataRepository<AgentData> dataRepository, 
            IOptionsMonitor<AgentOptions> optionsMonitor,
            ILogger<ConnectorOptionsProvider> logger)
        {
            this.tenantId = tenantId;
            this.dataRepository = dataRepository;
            this.optionsMonitor = optionsMonitor;
            this.logger = logger;
        }

        public async Task<ConnectorOptions> GetConfigAsync(CancellationToken token = default)
        {
            var dataLoaded = await dataRepository.GetDataAsync(token);
            // A null result from the repository becomes an InvalidOperationException here instead
            // of a null reference further down.
            var data = dataLoaded ?? throw new InvalidOperationException("No connector config found");

            // Single throws when no entry, or more than one, matches the tenant id compared
            // ignoring case.
            var connectorConfig = data.ConnectorConfigs.Single(c => string.Equals(c.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));

            var targets = connectorConfig.Targets.Select(t => new Connector.Options.Target
            {
                Name = t.Name,
                Url = t.Url,
                Type = t.Type
            }).ToList();

            // Add CALTANOR Server targets if configured via MetaTool integration
            if (connectorConfig.CaltanorServerTarget != null)
            {
                var metatoolTargets = connectorConfig.CaltanorServerTarget.ToConnectorTargets();
                // Example: generic target "api" with server targets "API" and "db" yields the
                // generic "api" plus "db"; because each added target joins the list, a name
                // repeated among the server targets is skipped too.
                foreach (var target in metatoolTargets)
                {
                    // Check for duplicate target names
                    if (targets.Any(t => string.Equals(t.Name, target.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        logger.LogWarning("Target {TargetName} has been configured as generic target and with CALTANOR Server Integration at the same time, using generic target", target.Name);
                        continue;
                    }
                    targets.Add(target);
                }
            }

            return new ConnectorOptions
            {
                CaltanorTenantId = connectorConfig.TenantId,
                ServerUrl = optionsMonitor.CurrentValue.RelayBaseUrl,
                Targets = targets,
                AgentId = GetAgentId(data)
            };
        }

        /// <summary>
        /// Returns null when there are no credentials, no client id, or a client id that is not a
        /// GUID, leaving AgentId unset instead of failing.
        /// </summary>
        private static Guid? GetAgentId(AgentData data)
        {
            if (data.AgentCredentials?.ClientId == null)
            {
                return null;
            }

            if (Guid.TryParse(data.AgentCredentials.ClientId, out var agentId))
            {
                return agentId;
            }

            return null;
        }
    }
}
