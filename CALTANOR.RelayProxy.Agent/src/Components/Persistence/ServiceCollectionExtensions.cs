/*
 * Registers AgentDataStorage as the singleton data repository, so every consumer shares one cached
 * AgentData and one save lock.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAgentPersistence(
        this IServiceCollection services)
    {
        services.AddSingleton<IDataRepository<AgentData>, AgentDataStorage>();
        return services;
    }
}
