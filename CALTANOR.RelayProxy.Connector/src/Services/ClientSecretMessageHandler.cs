using System.Net.Http.Headers;
using CALTANOR.RelayProxy.Connector.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class ClientSecretMessageHandler(
    [FromKeyedServices("RelayAuthProvider")] IAccessTokenProvider tokenProvider) 
    : DelegatingHandler
{
    private readonly IAccessTokenProvider tokenProvider = tokenProvider;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        var accessToken = await this.tokenProvider.GetAccessTokenAsync(cancellationToken);

        // The token becomes the whole header value and no scheme is added here. A token is
        // requested for every request that passes through.
        request.Headers.Add("Authorization", $"{accessToken}");

        return await base.SendAsync(request, cancellationToken);
    }
}
