/*
 * Obtains a token by posting the form-encoded request to the authorization endpoint named in the
 * discovery document, then reading the JSON reply into a TokenResponseDto. The discovery document
 * is requested from its provider on every call, and a fresh HttpClient comes from the factory each
 * time. A non-success status or an unparseable body is logged and raised as RelayApiException. The
 * nested Log class holds the source-generated logging methods.
 */
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.Extensions;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace CALTANOR.RelayProxy.Connector.Clients;

public partial class BaseAuthClient : IAuthClient
{
    private readonly IDiscoveryProvider _discoveryProvider;
    private readonly IHttpClientFactory _clientFactory;
    private readonly ILogger<BaseAuthClient> _logger;

    public BaseAuthClient(IDiscoveryProvider discoveryProvider, IHttpClientFactory clientFactory, ILogger<BaseAuthClient> logger)
    {
        _discoveryProvider = discoveryProvider;
        _clientFactory = clientFactory;
        _logger = logger;
    }

    public async Task<TokenResponseDto> GetTokenFromAuthEndpoint(TokenRequestDto tokenRequest, CancellationToken ctx)
    {
        // Disposed at the end of the call; the factory hands out a new client on each call.
        using var client = _clientFactory.CreateClient();

        var discoveryDocument = await _discoveryProvider.GetDiscoveryDocumentAsync(ctx);
        Log.RequestingNewToken(_logger, discoveryDocument.AuthorizationEndpointV1);
        // The request DTO is turned into form content by an extension method before posting.
        var result = await client.PostAsync(discoveryDocument.AuthorizationEndpointV1, tokenRequest.ToFormContent(), ctx);
        if (!result.IsSuccessStatusCode)
        {
            Log.FailedToGetToken(_logger, discoveryDocument.AuthorizationEndpointV1, (int)result.StatusCode);
            throw new RelayApiException($"Failed to get token from token endpoint. Response status code was {result.StatusCode}");
        }
        // Deserializes through the shared source-generated JSON context; a null result is turned
        // into an exception rather than returned.
        var tokenResponse = await result.Content.ReadFromJsonAsync(SharedJsonSerializerContext.Default.TokenResponseDto, ctx) ?? throw new RelayApiException("Unable to parse token response.");

        // Only the first five characters of the access token are logged.
        Log.GotNewToken(_logger, tokenResponse.AccessToken.Substring(0, 5));
        return tokenResponse;
    }

    public static partial class Log
    {
        [LoggerMessage(Level = LogLevel.Trace, Message = "Returning cached token {token}...")]
        public static partial void ReturningCachedToken(ILogger logger, string token);

        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to get token from token endpoint {TokenEndpoint}. Server returned status code {StatusCode}")]
        public static partial void FailedToGetToken(ILogger logger, Uri tokenEndpoint, int statusCode);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Got new token {Token}...")]
        public static partial void GotNewToken(ILogger logger, string token);

        [LoggerMessage(Level = LogLevel.Debug, Message = "Requesting new token from {TokenEndpoint}")]
        public static partial void RequestingNewToken(ILogger logger, Uri tokenEndpoint);
    }
}
