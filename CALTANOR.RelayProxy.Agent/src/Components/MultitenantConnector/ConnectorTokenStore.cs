/*
 * Supplies and persists a tenant connector's token credentials, which are kept in that tenant's
 * entry in the agent data. The first GetTokensAsync loads them and caches them in the instance,
 * and later calls return the cache without reading the repository. SaveTokensAsync updates the
 * cache before writing the tokens back.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorTokenStore : ITokenStore
    {
        private readonly ILocalConnectorConfigProvider configProvider;
        private readonly IDataRepository<AgentData> dataRepository;
        private TokenCredentials? cachedCredentials;


        public ConnectorTokenStore(ILocalConnectorConfigProvider configProvider, IDataRepository<AgentData> dataRepository)
        {
            this.configProvider = configProvider;
            this.dataRepository = dataRepository;
        }


        /// <summary>
        /// Healthy only when both a read and a save of the repository succeed; any exception gives
        /// false.
        /// </summary>
        public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Just check if we can read the data repository
                _ = await dataRepository.GetDataAsync(cancellationToken);
                // Also make sure that we'll be able to write the data repository
                await dataRepository.SaveChangesAsync(cancellationToken);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public async Task<TokenCredentials?> GetTokensAsync(CancellationToken cancellationToken = default)
        {
            if (cachedCredentials != null)
            {
                return cachedCredentials;
            }


            var connectorConfig = await configProvider.GetConfigAsync(cancellationToken);

            var data = await dataRepository.GetDataAsync(cancellationToken);
            // An exact, case-sensitive match works here because CaltanorTenantId is copied from
            // the stored entry's own TenantId.
            var connectorCredentials = data.ConnectorConfigs.FirstOrDefault(c => c.TenantId == connectorConfig.CaltanorTenantId);

            if (connectorCredentials == null)
                throw new InvalidOperationException("No connector config found for tenant " + connectorConfig.CaltanorTenantId);

            // A null Credentials value leaves the cache empty, so the next call loads from the
            // repository again.
            cachedCredentials = connectorCredentials.Credentials;
            return connectorCredentials.Credentials;
        }


        /// <summary>
        /// persist the tokens in the data model (in case they were refreshed)
        /// </summary>
        /// <returns></returns>
        public async Task SaveTokensAsync(TokenCredentials tokens, CancellationToken cancellationToken = default)
        {
            // Set before the lookup, so later GetTokensAsync calls return the new tokens even if
            // the tenant entry is missing and this method throws.
            cachedCredentials = tokens;
            var connectorConfig = await configProvider.GetConfigAsync(cancellationToken);
            var data = await dataRepository.GetDataAsync(cancellationToken);
            var connectorCredentials = data.ConnectorConfigs.FirstOrDefault(c => c.TenantId == connectorConfig.CaltanorTenantId);
            if (connectorCredentials == null)
                throw new InvalidOperationException("No connector config found for tenant " + connectorConfig.CaltanorTenantId);


            // Writes into the tenant's entry of the loaded data, then asks the repository to
            // persist the changes.
            connectorCredentials.Credentials = tokens;
            await dataRepository.SaveChangesAsync(cancellationToken);
        }
    }
}
