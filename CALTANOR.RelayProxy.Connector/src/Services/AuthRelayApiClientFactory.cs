/*
 * Creates the named authorized HTTP client and sets its base address to the version-one
 * authorization endpoint listed in the discovery document.
 */
using System.Net.Http;

namespace CALTANOR.RelayProxy.Connector.Services;

using CALTANOR.RelayProxy.Connector.Interfaces;

internal class AuthRelayApiClientFactory
{
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IDiscoveryProvider discoveryProvider;

    public AuthRelayApiClientFactory(
        IHttpClientFactory httpClientFactory,
        IDiscoveryProvider discoveryProvider)
    {
        this.httpClientFactory = httpClientFactory;
        this.discoveryProvider = discoveryProvider;
    }

    public async Task<HttpClient> CreateClient()
    {
        var httpClient = this.httpClientFactory.CreateClient(Constants.AUTHORIZED_RELAY_API_CLIENT_NAME);

        // The discovery document is requested on every CreateClient call, and the returned client
        // is bound to whatever endpoint it reports at that moment.
        var discoveryDocument = await this.discoveryProvider.GetDiscoveryDocumentAsync();
        httpClient.BaseAddress = discoveryDocument.AuthorizationEndpointV1;

        return httpClient;
    }
}
