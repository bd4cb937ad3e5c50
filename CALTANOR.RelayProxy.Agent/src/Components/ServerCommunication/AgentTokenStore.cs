/*
 * Stores the agent's credentials in AgentData.AgentCredentials through the shared data repository.
 * Reads hand back the stored object, and saves replace it and persist the whole AgentData.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;

namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

public class AgentTokenStore : ITokenStore
{
    private readonly IDataRepository<AgentData> dataRepository;

    public AgentTokenStore(IDataRepository<AgentData> dataRepository)
    {
        this.dataRepository = dataRepository;
    }
    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Try to acquire lock
            await dataRepository.GetDataAsync(cancellationToken);
            await dataRepository.SaveChangesAsync(cancellationToken);
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    public async Task<TokenCredentials> GetTokensAsync(CancellationToken cancellationToken = default)
    {
        var data = await dataRepository.GetDataAsync(cancellationToken);
        if (data.AgentCredentials == null)
        {
            // Missing credentials throw rather than return null.
            throw new AgentNotAuthenticatedException("Agent is currently not authenticated");
        }
        return data.AgentCredentials;
    }

    public async Task SaveTokensAsync(TokenCredentials tokens, CancellationToken cancellationToken = default)
    {
        var data = await dataRepository.GetDataAsync(cancellationToken);
        // The previous credentials object is replaced, not modified.
        data.AgentCredentials = tokens;
        await dataRepository.SaveChangesAsync(cancellationToken);
    }
}
