/*
 * Exposes the monitored connector options through the async provider interface, returning the
 * current value as an already-completed task.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Options;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class OptionsLocalConnectorConfigProvider : ILocalConnectorConfigProvider
{
    private readonly IOptionsMonitor<ConnectorOptions> connectorOptionsMonitor;

    public OptionsLocalConnectorConfigProvider(
        IOptionsMonitor<ConnectorOptions> connectorOptionsMonitor)
    {
        this.connectorOptionsMonitor = connectorOptionsMonitor;
    }

    /// <summary>
    /// The token is ignored. Each call reads CurrentValue, so reloaded options show up on the next
    /// call.
    /// </summary>
    public Task<ConnectorOptions> GetConfigAsync(CancellationToken token = default) 
        => Task.FromResult(this.connectorOptionsMonitor.CurrentValue);
}
