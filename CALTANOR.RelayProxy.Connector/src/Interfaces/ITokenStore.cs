/*
 * Reads and saves token credentials and reports whether the store is healthy; a refresh checks
 * health before saving.
 */
using CALTANOR.RelayProxy.Connector.Models;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface ITokenStore
{
    Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default);
    Task<TokenCredentials> GetTokensAsync(CancellationToken cancellationToken = default);
    Task SaveTokensAsync(TokenCredentials tokens, CancellationToken cancellationToken = default);
}
