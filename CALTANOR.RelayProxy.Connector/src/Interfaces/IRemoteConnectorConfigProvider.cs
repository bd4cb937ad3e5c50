/*
 * Asynchronously fetches the remote connector configuration DTO, with optional cancellation.
 */
using CALTANOR.RelayProxy.Shared.DTO;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IRemoteConnectorConfigProvider
{
    Task<RemoteConnectorConfigurationDto> GetAsync(CancellationToken token = default);
}
