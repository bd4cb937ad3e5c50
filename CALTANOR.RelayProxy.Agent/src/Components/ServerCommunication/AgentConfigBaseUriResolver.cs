/*
 * Resolves the relay's agent endpoint from the RelayBaseUrl option, which is read afresh on every
 * call.
 */
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Interfaces;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

/// <summary>
/// <see cref="IRelayBaseUriResolver"/> implementation that extracts the base URI from the agent configuration
/// </summary>
public class AgentConfigBaseUriResolver : IRelayBaseUriResolver
{
    private readonly IOptionsMonitor<AgentOptions> optionsMonitor;

    public AgentConfigBaseUriResolver(IOptionsMonitor<AgentOptions> optionsMonitor)
    {
        this.optionsMonitor = optionsMonitor;
    }
    
    public Task<Uri?> GetRelayBaseUriAsync(CancellationToken cancellationToken = default)
    {
        var baseUri = new Uri(optionsMonitor.CurrentValue.RelayBaseUrl);
        // The leading slash makes /agent/ replace any path in the base URL, so a base with path
        // /tenant/ still resolves to /agent/ on the same host.
        var resolvedUri = new Uri(baseUri, "/agent/");
        return Task.FromResult<Uri?>(resolvedUri);
    }
}
