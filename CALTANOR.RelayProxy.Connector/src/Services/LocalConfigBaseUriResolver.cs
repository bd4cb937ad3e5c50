/*
 * Supplies the relay base URI by reading it from the current local connector options.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class LocalConfigBaseUriResolver : IRelayBaseUriResolver
{
    private readonly ILocalConnectorConfigProvider localConfigProvider;

    public LocalConfigBaseUriResolver(ILocalConnectorConfigProvider localConfigProvider)
    {
        this.localConfigProvider = localConfigProvider;
    }
    
    public async Task<Uri> GetRelayBaseUriAsync(CancellationToken cancellationToken = default)
    { 
        var config = await localConfigProvider.GetConfigAsync(cancellationToken);
            
        // The value comes from the options instance's cached property, computed on its first read.
        return config.BaseServerUri;
    }
}
