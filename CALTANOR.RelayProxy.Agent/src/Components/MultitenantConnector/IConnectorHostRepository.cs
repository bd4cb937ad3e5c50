using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    /// <summary>
    /// Repository for managing instances of the MultitenantConnector.
    /// </summary>
    public interface IConnectorHostRepository<TConnectorConfig, TConnectorService>
    {
        /// <summary>
        /// Starts a service task for the specified connector configuration.
        /// </summary>
        /// <param name="connectorConfig">The connector configuration.</param>
        /// <param name="cancellationToken">Cancellation token for shutdown the service.</param>
        Task<TConnectorService> StartAsync(TConnectorConfig connectorConfig, CancellationToken cancellationToken = default);

        /// <summary>
        /// Lists all running connector hosts.
        /// </summary>
        /// <returns>Hosts.</returns>
        IReadOnlyDictionary<string, TConnectorService> GetAllHosts();

        /// <summary>
        /// Gets the host running the specific tenant, if any.
        /// </summary>
        /// <param name="tenantId">Tenant ID</param>
        /// <returns>Running host (task) or null</returns>
        TConnectorService GetHost(string tenantId);

        /// <summary>
        /// Signals the host of the specified tenant to shutdown.
        /// </summary>
        /// <param name="tenantId">Tenant ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task StopAsync(string tenantId, CancellationToken cancellationToken = default);
    }
}
