/*
 * Retrieves the connector's remote configuration. It builds an authenticated client from
 * AuthRelayApiClientFactory, looks up the configuration endpoint in the discovery document, GETs
 * it and deserialises the body with the shared source-generated JSON context. A non-success status
 * or a null body becomes a RelayApiException, and errors from discovery propagate unchanged.
 */
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Connector.Services;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO;

namespace CALTANOR.RelayProxy.Connector.Clients;

internal class ApiRemoteConnectorConfigClient : IRemoteConnectorConfigProvider
{
    private readonly AuthRelayApiClientFactory clientFactory;
    private readonly IDiscoveryProvider relayDiscovery;

    public ApiRemoteConnectorConfigClient(AuthRelayApiClientFactory clientFactory, IDiscoveryProvider discoveryProvider)
    {
        this.clientFactory = clientFactory;
        this.relayDiscovery = discoveryProvider;
    }

    public async Task<RemoteConnectorConfigurationDto> GetAsync(CancellationToken token = default) 
    {
        var client = await clientFactory.CreateClient();

        // Discovery is cached by its provider, so repeated calls here usually avoid a second
        // network round trip.
        var discoveryDocument = await relayDiscovery.GetDiscoveryDocumentAsync(token);

        var response = await client.GetAsync(discoveryDocument.ConnectorConfigurationEndpointV1, token);
        if (!response.IsSuccessStatusCode)
        {
            throw new RelayApiException($"Failed to get connector configuration from remote server. Response status code was {response.StatusCode}");
        }

        var configuration = await response.Content.ReadFromJsonAsync(SharedJsonSerializerContext.Default.RemoteConnectorConfigurationDto, token);
        return configuration ?? throw new RelayApiException("Failed to parse connector configuration from response body.");
    }
}
