/*
 * Asynchronously supplies the connector's ConnectorOptions, with optional cancellation.
 */
using CALTANOR.RelayProxy.Connector.Options;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface ILocalConnectorConfigProvider
{
    Task<ConnectorOptions> GetConfigAsync(CancellationToken token = default);
}
