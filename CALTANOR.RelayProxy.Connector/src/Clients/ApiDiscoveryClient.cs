/*
 * Fetches the relay's connector discovery document through an unauthenticated named HTTP client
 * and keeps it in the memory cache under one fixed key. GetDiscoveryDocumentAsync is the public
 * entry point. On a cache miss it runs RefreshDiscoveryDocumentAsync, which issues the GET and
 * returns the parsed DTO. That method logs and throws RelayApiException on a non-success status or
 * an empty body. The source-generated Log class supplies the error, debug and trace messages, and
 * the trace message writes out the document's properties.
 */
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO;
using Microsoft.Extensions.Caching.Memory;

namespace CALTANOR.RelayProxy.Connector.Clients;

internal partial class ApiDiscoveryClient : IDiscoveryProvider
{
    private readonly ILogger<ApiDiscoveryClient> logger;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IMemoryCache cache;
    /// <summary>
    /// Upper bound on how long one fetched document is reused before the server is asked again.
    /// </summary>
    private static readonly TimeSpan discoveryDocumentCacheDuration = TimeSpan.FromMinutes(30);

    public ApiDiscoveryClient(ILogger<ApiDiscoveryClient> logger, IHttpClientFactory httpClientFactory, IMemoryCache cache)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.cache = cache;
    }

    public async Task<DiscoveryDocumentDto> GetDiscoveryDocumentAsync(CancellationToken token = default)
    {
        var dto = await cache.GetOrCreateAsync("discovery_document", async (entry) =>
        {
            // Set cache options at creation time
            entry.AbsoluteExpirationRelativeToNow = discoveryDocumentCacheDuration;
            // The entry also lapses after one minute without a read, so it lives at most 30
            // minutes and less when idle.
            entry.SlidingExpiration = TimeSpan.FromMinutes(1);
            // Counts as one unit toward the cache's size limit; a size-limited cache rejects
            // entries that leave Size unset.
            entry.Size = 1; 

            // The token of whichever caller triggers creation is the one used for the fetch, and
            // any exception it throws reaches that caller.
            return await RefreshDiscoveryDocumentAsync(token);
        });

        return dto ?? throw new RelayApiException("Failed to get discovery document.");
    }


    private async Task<DiscoveryDocumentDto> RefreshDiscoveryDocumentAsync(CancellationToken token)
    {
        var httpClient = httpClientFactory.CreateClient(Constants.UNAUTHORIZED_TENANTED_RELAY_API_CLIENT_NAME);

        var response = await httpClient.GetAsync("api/v1/.well-known/connector-configuration", token);

        if (!response.IsSuccessStatusCode)
        {
            Log.FailedToGetDiscoveryMetadata(logger, (int)response.StatusCode);
            throw new RelayApiException($"Failed to get discovery metadata from server. Response status code was {response.StatusCode}");
        }

        var discoveryDoc = await response.Content.ReadFromJsonAsync(SharedJsonSerializerContext.Default.DiscoveryDocumentDto, token);

        var parsedDoc = discoveryDoc ?? throw new RelayApiException("Failed to parse discovery document.");

        Log.GotDiscoveryDocument(logger);
        Log.GotDiscoveryDocumentContent(logger, parsedDoc);
        return parsedDoc;
    }

    public static partial class Log
    {
        [LoggerMessage(LogLevel.Error, "Failed to get discovery metadata from server. Response status code was {StatusCode}" )]
        public static partial void FailedToGetDiscoveryMetadata(ILogger logger, int statusCode);

        [LoggerMessage(LogLevel.Debug, "Got discovery document from server.")]
        public static partial void GotDiscoveryDocument(ILogger logger);

        [LoggerMessage(LogLevel.Trace, "Got discovery document with the following content:")]
        public static partial void GotDiscoveryDocumentContent(ILogger logger, [LogProperties] DiscoveryDocumentDto documentDto);
    }
}
