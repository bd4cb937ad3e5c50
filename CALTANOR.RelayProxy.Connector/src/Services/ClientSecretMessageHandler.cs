/*
 * Adds an access token from the keyed relay auth provider to every outgoing request passing
 * through this handler.
 */
using System.Net.Http.Headers;
using CALTANOR.RelayProxy.Connector.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class ClientSecretMessageHandler(
    [FromKeyedServices(Constants.RELAY_AUTH_PROVIDER_KEY)] IAccessTokenProvider tokenProvider) 
    : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        var accessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken);

        // The token string is sent as the whole header value, and no scheme such as Bearer is
        // prepended here.
        request.Headers.Add("Authorization", accessToken);

        return await base.SendAsync(request, cancellationToken);
    }
}
