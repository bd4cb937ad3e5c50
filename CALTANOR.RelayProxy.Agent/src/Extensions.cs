/*
 * Registers the agent's components in dependency injection and adds helpers that read settings
 * without the container. AddAgentServices calls each component's registration, the supervisor gRPC
 * client and the validated AgentOptions. GetAgentDataService builds the agent data storage
 * straight from configuration. ConfigureDefaultProxy applies a stored outbound proxy to the whole
 * process through HttpClient.DefaultProxy.
 */
using System.Net;
using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Health;
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Components.Telemetry;
using CALTANOR.RelayProxy.Agent.Components.Update;
using CALTANOR.RelayProxy.Agent.Components.Webinterface;
using CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Agent.Supervisor;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent;

public static class Extensions
{
    public static IServiceCollection AddAgentServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Setup timeprovider
        services.TryAddSingleton(TimeProvider.System);

        // Setup all components
        services.AddCaltanorServerServices();
        services.AddAgentHealthServices();

        // Setup multitenant
        services.AddConnectorMultitenancy();

        // Setup persistence
        services.AddAgentPersistence();

        services.AddAgentRelayServerCommunication();
        services.AddAgentUpdateServices();
        services.AddWebinterfaceServices();
        services.AddAgentTelemetryServices();

        // Setup windows utils
        services.AddWindowsServiceUtils();

        // The client needs the configuration because its pipe name is read from Agent:Environment
        // when the handler is built. If that key is absent, the failure appears at that point
        // rather than here.
        services.AddAgentSupervisorClient(configuration);

        // Setup options
        services.AddAgentOptions();

        return services;
    }

    public static IServiceCollection AddAgentOptions(this IServiceCollection services)
    {
        // Registering the validator as IValidateOptions lets ValidateOnStart run it together with
        // the bound section, so bad settings stop the host at startup instead of on first use.
        services.AddSingleton<IValidateOptions<AgentOptions>, AgentOptionsValidator>();

        services.AddOptions<AgentOptions>()
            .BindConfiguration(AgentOptions.SECTION_NAME)
            .ValidateOnStart();

        return services;
    }

    public static IDataRepository<AgentData> GetAgentDataService(this IConfiguration configuration)
    {
        // The path is read directly from configuration, bypassing options binding and validation.
        // An absent key falls back to AgentOptions.DefaultDataDirectory.
        var dataDirectory = configuration.GetSection("Agent:ConnectorDataPath").Get<string>() ??
                            AgentOptions.DefaultDataDirectory;
        return new AgentDataStorage(dataDirectory);
    }

    /// <summary>
    /// Sets the proxy configuration from a <see cref="AgentData"/> in HttpClient.DefaultProxy
    /// </summary>
    /// <param name="agentData"></param>
    public static void ConfigureDefaultProxy(this AgentData agentData)
    {
        var proxyConfiguration = agentData.AgentSettings.OutboundProxy;
        // With no outbound proxy stored, any existing HttpClient.DefaultProxy is left unchanged.
        if (proxyConfiguration == null)
            return;

        HttpClient.DefaultProxy = new WebProxy()
        {
            Address = proxyConfiguration.ProxyUrl,
            UseDefaultCredentials = proxyConfiguration.UseDefaultCredentials,
        };

        // Explicit credentials are set only when default credentials are off and at least one of
        // user name or password is non-blank. If both are blank, the proxy is used without
        // credentials.
        if (!proxyConfiguration.UseDefaultCredentials)
        {
            if (!string.IsNullOrWhiteSpace(proxyConfiguration.Username) || !string.IsNullOrWhiteSpace(proxyConfiguration.Password))
                HttpClient.DefaultProxy.Credentials = new NetworkCredential(proxyConfiguration.Username, proxyConfiguration.Password);
        }
    }
}
