/*
 * Returns the discovery document, which carries endpoints such as the authorization URL.
 */
using CALTANOR.RelayProxy.Shared.DTO;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IDiscoveryProvider
{
    Task<DiscoveryDocumentDto> GetDiscoveryDocumentAsync(CancellationToken token = default);
}
