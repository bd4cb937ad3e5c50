/*
 * Registers the agent's relay communication services as singletons, so the token store, client
 * factory and one-time-token client are each shared process-wide. Also adds the named anonymous
 * HttpClient.
 */
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

public static class ServiceCollectionExtensions
{
	public static IServiceCollection AddAgentRelayServerCommunication(this IServiceCollection services)
	{
		services.AddSingleton<OneTimeTokenClient>();
		services.AddSingleton<ITokenStore, AgentTokenStore>();
		services.AddSingleton<AgentAuthClientFactory>();
		services.AddSingleton<IRelayBaseUriResolver, AgentConfigBaseUriResolver>();
		services.AddRelayDiscoveryService();
		// Anonymous client used for session start
		services.AddHttpClient(Constants.RELAY_UNAUTHORIZED_CLIENT_NAME, (sp, client) =>
		{
			// Read inside the configure callback, which runs for each created client, so the base
			// address follows option reloads.
			var optionsMonitor = sp.GetRequiredService<IOptionsMonitor<AgentOptions>>();
			client.BaseAddress = new Uri(optionsMonitor.CurrentValue.RelayBaseUrl);
		});
		return services;
	}
}
