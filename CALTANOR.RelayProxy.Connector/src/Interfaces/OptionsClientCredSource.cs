/*
 * Builds client credentials from the current option values on every call: the client id is the
 * tenant id and the secret is the API key. Because it reads through options monitors, reloaded
 * configuration shows up on the next call.
 */
using System.Threading.Tasks;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Connector.Options;
using Microsoft.Extensions.Options;
using ClientCredentials = CALTANOR.RelayProxy.Connector.Models.ClientCredentials;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public class OptionsClientCredSource : IClientCredentialsSource
{
    private readonly IOptionsMonitor<ConnectorOptions> _connectorOptionsMonitor;
    private readonly IOptionsMonitor<ConnectorAuthOptions> _connectorAuthOptionsMonitor;
    
    public OptionsClientCredSource(IOptionsMonitor<ConnectorOptions> connectorOptionsMonitor,
        IOptionsMonitor<ConnectorAuthOptions> connectorAuthOptionsMonitor)
    {
        _connectorOptionsMonitor = connectorOptionsMonitor; 
        _connectorAuthOptionsMonitor = connectorAuthOptionsMonitor;
    }

    public Task<ClientCredentials> GetClientCredentialsAsync()
    {
        // Returns an already-completed task without doing I/O. The ! operators only silence
        // nullable warnings, and the option values are copied as they are.
        return Task.FromResult(new ClientCredentials()
        {
            ClientId = _connectorOptionsMonitor.CurrentValue.CaltanorTenantId!,
            ClientSecret = _connectorAuthOptionsMonitor.CurrentValue.ApiKey!
        });
    }
}
