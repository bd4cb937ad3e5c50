using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using Microsoft.Extensions.Logging;

namespace CALTANOR.RelayProxy.Connector.Clients;

/// <summary>
/// Supplies access tokens from a token store, renewing them with the stored refresh token and
/// saving the new pair.
/// </summary>
internal class RefreshTokenClient : IAccessTokenProvider, IDisposable
{
    private readonly ITokenStore _tokenStore;
    private readonly IAuthClient _authClient;
    private readonly ILogger<RefreshTokenClient> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim semaphore;

    public RefreshTokenClient(ITokenStore tokenStore, IAuthClient authClient, ILogger<RefreshTokenClient> logger, TimeProvider timeProvider)
    {
        _tokenStore = tokenStore;
        _authClient = authClient;
        _logger = logger;
        _timeProvider = timeProvider;
        semaphore = new SemaphoreSlim(1, 1);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ctx = default, bool overrideCache = false)
    {
        var tokens = await _tokenStore.GetTokensAsync(ctx);
        // Reads the store on every call, so a token saved by another connection is picked up
        // without any in-memory cache.
        if (!overrideCache && !tokens.AccessTokenExpired(_timeProvider))
        {
            _logger.LogTrace("Returning saved token {Token}...", tokens.AccessToken.Substring(0, 5));
            return tokens.AccessToken;
        }

        var newTokenResult = await RefreshTokenAsync(ctx, overrideCache ? tokens.AccessToken : null);
        return newTokenResult.AccessToken;
    }

    public void Dispose()
    {
        semaphore.Dispose();
    }

    private async Task<Models.TokenCredentials> RefreshTokenAsync(CancellationToken ctx, string? rejectedAccessToken = null)
    {
        // The semaphore ensures that the code locks the refresh function in case there are multiple parallel relay connections, preventing a race condition
        // then, a recheck is done to see if another process already refreshed and wrote the new credentials to disk
        // this way only one refresh attempt is done per process
        await semaphore.WaitAsync(ctx);
        // Everything after WaitAsync sits in try so the semaphore is released even when a step
        // throws.
        try
        {
            var existingCred = await _tokenStore.GetTokensAsync(ctx);

            // Rechecked under the lock, so callers that queued behind a refresh reuse the new
            // token instead of refreshing again; a token the caller saw rejected is refreshed.
            if (!existingCred.AccessTokenExpired(_timeProvider) && existingCred.AccessToken != rejectedAccessToken)
            {
                // Another relay connection already refreshed the token
                return existingCred;
            }

            // Refreshing while the store cannot save could consume the refresh token and lose its
            // replacement, so the refresh stops here.
            var isHealthy = await _tokenStore.IsHealthyAsync(ctx);
            if (!isHealthy)
            {
                _logger.LogError("Token store is not healthy, skipping token refresh");
                throw new InvalidOperationException("Token store is not healthy, skipping token refresh");
            }

            var newToken = new TokenRequestDto
            {
                RefreshToken = existingCred.RefreshToken,
                ClientId = existingCred.ClientId,
                GrantType = RelayAuthGrantTypes.REFRESH_TOKEN,
                Scope = RelayApiScopes.CONNECTOR_ENDPOINTS,
                IncludeRefreshToken = true
            };
            // CancellationToken.None is used so the request and save are not interrupted halfway,
            // which could leave the new refresh token unsaved.
            var newTokenResult = await _authClient.GetTokenFromAuthEndpoint(newToken, CancellationToken.None);

            // A refresh response with no new refresh token is rejected so the store is never left
            // without one.
            if (newTokenResult.RefreshToken == null)
            {
                throw new InvalidOperationException("Refresh token is missing from the response");
            }

            var newCred = new Models.TokenCredentials
            {
                AccessToken = newTokenResult.AccessToken,
                RefreshToken = newTokenResult.RefreshToken,
                RefreshTokenExpiration = newTokenResult.RefreshTokenExpirationTime,
                AccessTokenExpiration = newTokenResult.ExpirationTime,
                ClientId = existingCred.ClientId
            };
            await _tokenStore.SaveTokensAsync(newCred, CancellationToken.None);
            return newCred;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Returns the remaining access-token lifetime, refreshing first when it is zero or negative.
    /// </summary>
    public async Task<TimeSpan> RefreshTokenIfExpiredAsync(CancellationToken cancellationToken)
    {
        var existingCred = await _tokenStore.GetTokensAsync(cancellationToken);
        var expiration = existingCred.GetAccessTokenExpiration(_timeProvider);
        if (expiration > TimeSpan.Zero)
        {
            return expiration;
        }

        existingCred = await RefreshTokenAsync(cancellationToken);
        return existingCred.GetAccessTokenExpiration(_timeProvider);
    }
}
