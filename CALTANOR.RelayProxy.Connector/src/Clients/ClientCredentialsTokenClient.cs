/*
 * Supplies client-credentials access tokens and caches the whole token response in IMemoryCache
 * under one fixed key. A cache hit is returned unless overrideCache is set. Otherwise it reads the
 * id and secret from the credentials source, requests a token without a refresh token through the
 * auth client, and caches the response.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace CALTANOR.RelayProxy.Connector.Clients;

internal class ClientCredentialsTokenClient : IAccessTokenProvider
{
    private readonly IClientCredentialsSource _credentialsSource;
    private readonly IAuthClient _authClient;
    private readonly ILogger<ClientCredentialsTokenClient> _logger;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// All callers that share this cache share the one cached token under this single key.
    /// </summary>
    private const string CACHE_PREFIX = "relay_client_credentials_token";

    public ClientCredentialsTokenClient(IClientCredentialsSource credentialsSource, IAuthClient authClient, ILogger<ClientCredentialsTokenClient> logger, IMemoryCache cache)
    {
        _credentialsSource = credentialsSource;
        _authClient = authClient;
        _logger = logger;
        _cache = cache;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ctx = default, bool overrideCache = false)
    {
        // The null check also covers a null value stored under the key.
        if (!overrideCache && _cache.TryGetValue<TokenResponseDto>(CACHE_PREFIX, out var tokenResponse) && tokenResponse != null)
        {
            _logger.LogTrace("Returning cached token {Token}...", tokenResponse.AccessToken.Substring(0, 5));
            return tokenResponse.AccessToken;
        }

        var creds = await _credentialsSource.GetClientCredentialsAsync();

        var tokenRequest = new TokenRequestDto
        {
            ClientSecret = creds.ClientSecret,
            ClientId = creds.ClientId,
            GrantType = RelayAuthGrantTypes.CLIENT_CREDENTIALS,
            Scope = RelayApiScopes.CONNECTOR_ENDPOINTS,
            IncludeRefreshToken = false
        };

        var tokenResult = await _authClient.GetTokenFromAuthEndpoint(tokenRequest, ctx);

        // The cache entry expires 60 seconds before the token does; for example, 3600 seconds
        // gives an entry lifetime of 3540 seconds.
        var cacheExpiration = TimeSpan.FromSeconds(tokenResult.ExpirationTimeSeconds - 60);
        _cache.Set(CACHE_PREFIX, tokenResult, cacheExpiration);

        return tokenResult.AccessToken;
    }
}
