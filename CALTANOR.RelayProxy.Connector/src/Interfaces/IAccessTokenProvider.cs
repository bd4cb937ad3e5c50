/*
 * Returns an access token; overrideCache skips any stored token.
 */
namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IAccessTokenProvider
{
    Task<string> GetAccessTokenAsync(CancellationToken token = default, bool overrideCache = false);
}
