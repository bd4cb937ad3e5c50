using System.Net.Http.Headers;
using System.Net.Http.Json;
using CALTANOR.RelayProxy.Agent.Components.Telemetry;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.Extensions;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

/// <summary>
/// Hands out HttpClients carrying a bearer token, refreshing the access token under a single-slot
/// semaphore so only one refresh runs at a time.
/// </summary>
public class AgentAuthClientFactory
{
    private readonly IHttpClientFactory clientFactory;
    private readonly ITokenStore tokenStore;
    private readonly IOptionsMonitor<AgentOptions> optionsMonitor;
    private readonly TelemetryLogStore telemetryLogStore;
    private readonly TimeProvider timeProvider;
    private readonly ILogger<AgentAuthClientFactory> logger;
    private readonly IDiscoveryProvider discoveryProvider;

    /// <summary>
    /// Count 1 makes refreshes mutually exclusive within this instance; it is registered as a
    /// singleton, so that covers the process.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

    public AgentAuthClientFactory(IHttpClientFactory clientFactory, ITokenStore tokenStore,
        IOptionsMonitor<AgentOptions> optionsMonitor, TelemetryLogStore telemetryLogStore,
        TimeProvider timeProvider, ILogger<AgentAuthClientFactory> logger, IDiscoveryProvider discoveryProvider)
    {
        this.clientFactory = clientFactory;
        this.tokenStore = tokenStore;
        this.optionsMonitor = optionsMonitor;
        this.telemetryLogStore = telemetryLogStore;
        this.timeProvider = timeProvider;
        this.logger = logger;
        this.discoveryProvider = discoveryProvider;
    }

    /// <summary>
    /// Creates an authenticated HTTP client for token-based requests. The returned client is shared and MUST NOT be disposed.
    /// </summary>
    public async Task<HttpClient> CreateClientAsync(CancellationToken cancellationToken = default)
    {
        // Get tokens
        TokenCredentials credentials = await tokenStore.GetTokensAsync(cancellationToken: cancellationToken);
        // Create client
        HttpClient client = clientFactory.CreateClient();

        // If token is not about to expire soon, attach cached token and use it
        if (!credentials.AccessTokenExpired(timeProvider))
        {
            logger.LogTrace("Returning cached token...");
            return ConfigureClient(client, credentials.AccessToken);
        }

        // Token is about to expire, refresh if not locked
        await semaphore.WaitAsync(cancellationToken);
        // Declared outside the try so the saved response can be used after the semaphore is
        // released.
        TokenResponseDto? tokenResponse;
        try
        {
            // Re-read and re-check credentials in case another thread already refreshed the token while we were waiting
            credentials = await tokenStore.GetTokensAsync(cancellationToken: cancellationToken);
            if (!credentials.AccessTokenExpired(timeProvider))
            {
                // Has been refreshed by others, proceed with these credentials and return
                return ConfigureClient(client, credentials.AccessToken);
            }

            // A separate client is used for the refresh POST so the returned client is not given
            // an Authorization header before a token exists.
            var refreshClient = clientFactory.CreateClient();
            tokenResponse = await RefreshTokenAsync(cancellationToken, credentials, refreshClient);

            // Update tokens with new access token and new refresh token (to avoid overwriting a valid new token, maybe provided otherwise)
            await tokenStore.SaveTokensAsync(new TokenCredentials
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ClientId = credentials.ClientId,
                RefreshTokenExpiration = tokenResponse.RefreshTokenExpirationTime,
                AccessTokenExpiration = tokenResponse.ExpirationTime
            }, cancellationToken);
        }
        finally
        {
            // Released after the tokens are saved, so a waiting caller re-reads the new
            // credentials.
            semaphore.Release();
        }

        // The client gets the freshly issued token directly rather than rereading the store.
        return ConfigureClient(client, tokenResponse.AccessToken);
    }

    /// <summary>
    /// Overwrites any Authorization header and the base address, reading RelayBaseUrl at call time
    /// so option changes take effect on the next client.
    /// </summary>
    private HttpClient ConfigureClient(HttpClient client, string accessToken)
    {
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken);   
        client.BaseAddress = new Uri(optionsMonitor.CurrentValue.RelayBaseUrl);
        return client;
    }

    /// <summary>
    /// Throws RelayAuthenticationException on 401 and RelayApiException on other failure codes;
    /// callers can tell credential loss from server errors this way.
    /// </summary>
    private async Task<TokenResponseDto> RefreshTokenAsync(CancellationToken cancellationToken,
        TokenCredentials credentials, HttpClient client)
    {
        logger.LogDebug("Agent token is expired, refreshing using refresh token...");
        // Verify TokenStore is healthy before refreshing, to avoid concurrency issues
        if (!await tokenStore.IsHealthyAsync(cancellationToken))
        {
            telemetryLogStore.Add(new TelemetryLogMessage
            {
                Message = "Token store was not healthy during token refresh", Level = LogLevel.Error
            });
            throw new InvalidOperationException("Token store is not healthy, skipping token refresh to prevent invalidated tokens");
        }

        var discoveryDoc = await discoveryProvider.GetDiscoveryDocumentAsync(cancellationToken);
        var request = new TokenRequestDto
        {
            RefreshToken = credentials.RefreshToken,
            ClientId = credentials.ClientId,
            GrantType = RelayAuthGrantTypes.REFRESH_TOKEN,
            Scope = RelayApiScopes.AGENT_ENDPOINTS,
            IncludeRefreshToken = true
        };

        // The endpoint is taken from the discovery document and assumed present; the body is
        // form-encoded, not JSON.
        var response = await client.PostAsync(discoveryDoc.AuthorizationEndpointV1!, request.ToFormContent(), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            telemetryLogStore.Add(new TelemetryLogMessage
            {
                Message = $"Failed to get token from server. Response status code was {response.StatusCode}",
                Level = LogLevel.Error
            });
            
            // Only 401 maps to the authentication exception; IsAgentTokenValidAsync catches that
            // type to report the agent as not authenticated.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                // AFAIK this means that auth info was invalid and that we possibly need to redo device flow authentication
                throw new RelayAuthenticationException(
                    $"Failed to get token from server. Response status code was {response.StatusCode}");

            throw new RelayApiException("Server returned an error status code while refreshing token");
        }

        var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponseDto>(cancellationToken);
        if (tokenResponse == null)
            throw new InvalidOperationException("Unable to parse token response");
        // A refresh token is required because the saved credentials replace the old refresh token
        // with this one.
        if (tokenResponse.RefreshToken == null)
            throw new InvalidOperationException("Expected refresh token in response");
        return tokenResponse;
    }
}
