/*
 * Groups the connector's dependency-injection setup into extension methods: the YARP proxy with a
 * starting catch-all route, bound and validated options, HTTP clients for the relay API, one of
 * two token auth schemes, and discovery. Most registrations use TryAdd, so whichever method
 * registers a service first keeps it. For example, both AddRelayOptionsConfigProvider and
 * AddRelayClientCredentialsAuth register IClientCredentialsSource, and calling both still leaves a
 * single registration. The keyed IAccessTokenProvider likewise goes to whichever auth method runs
 * first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using CALTANOR.RelayProxy.Connector.Clients;
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Models;
using CALTANOR.RelayProxy.Connector.Options;
using CALTANOR.RelayProxy.Connector.Services;
using CALTANOR.RelayProxy.Connector.Transport;
using CALTANOR.RelayProxy.Shared.Interfaces;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Yarp.ReverseProxy.Configuration;

namespace CALTANOR.RelayProxy.Connector.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Creates a minimal YARP proxy config. This is temporary and will be replaced
    /// with a dynamic config when learning the proxy config from CALTANOR.
    /// Since the config is already determined at startup in memory WebApplicationBuilder order is irrelevan.
    /// <see cref="IReverseProxyBuilder.AddConfigFilter"/>
    /// </summary>
    internal static (RouteConfig[] routes, ClusterConfig[] clusters) GetInitialYarpConfig()
    {
        // A single route matches every path and sends it to the "initial" cluster.
        var routes = new[]
        {
            new RouteConfig
            {
                RouteId = "initial",
                ClusterId = "initial",
                Match = new RouteMatch { Path = "/{**catch-all}" },
            }
        };

        // No destinations are set on this cluster.
        var clusters = new[]
        {
            new ClusterConfig
            {
                // The route's cluster.
                ClusterId = "initial",
            }
        };

        return (routes, clusters);
    }

    public static IServiceCollection AddRelayYarpServices(this IServiceCollection services)
    {
        var (initRoutes, initClusters) = GetInitialYarpConfig();

        // These arrays become the proxy's in-memory configuration at startup.
        services.AddReverseProxy()
            .LoadFromMemory(initRoutes, initClusters);

        services.TryAddSingleton<IYarpConfigProvider, ConnectorYarpConfigProvider>();
        services.TryAddSingleton<ITunnelConnectionRepository, TunnelConnectionRepository>();
        services.TryAddSingleton<ConnectorStatusContext>();
        // Forwards the interface to the concrete singleton, so both resolve to one shared status
        // object.
        services.TryAddSingleton<IConnectorStatusContext>(sp => sp.GetRequiredService<ConnectorStatusContext>());
        services.TryAddSingleton<YarpConfigUpdater>();
        // Sets the forwarded-headers middleware to process every forwarded header kind. This only
        // takes effect where that middleware is in the pipeline.
        services.Configure<ForwardedHeadersOptions>(options =>
            options.ForwardedHeaders = ForwardedHeaders.All);
        
        return services;
    }

    public static IServiceCollection AddRelayOptionsConfigProvider(this IServiceCollection services)
    {
        // Both validators use AddSingleton rather than TryAdd, so both run. ValidateOnStart makes
        // a failure stop host startup.
        services.AddSingleton<IValidateOptions<ConnectorOptions>, ValidateConnectorOptions>();
        services.AddSingleton<IValidateOptions<ConnectorOptions>, ValidateConnectorTargetKeys>();
        services.AddOptions<ConnectorOptions>()
            .BindConfiguration(ConnectorOptions.SECTION_NAME)
            .ValidateOnStart();
        services.AddSingleton<IValidateOptions<ConnectorAuthOptions>, ValidateConnectorAuthOptions>();
        // ConnectorAuthOptions binds to the same configuration section as ConnectorOptions, so the
        // two classes read keys from one section.
        services.AddOptions<ConnectorAuthOptions>()
            .BindConfiguration(ConnectorOptions.SECTION_NAME)
            .ValidateOnStart();

        services.TryAddSingleton<IClientCredentialsSource, OptionsClientCredSource>();
        services.TryAddSingleton<ILocalConnectorConfigProvider, OptionsLocalConnectorConfigProvider>();
        return services;
    }
    
    public static IServiceCollection AddRelayServerApiClients(this IServiceCollection services)
    {
        services.TryAddSingleton<IRemoteConnectorConfigProvider, ApiRemoteConnectorConfigClient>();
        // Transient because the HTTP client factory needs a fresh handler instance each time it
        // builds a handler chain.
        services.TryAddTransient<ClientSecretMessageHandler>();
        services.TryAddSingleton<AuthRelayApiClientFactory>();

        // Requests from this named client pass through ClientSecretMessageHandler.
        services.AddHttpClient(Constants.AUTHORIZED_RELAY_API_CLIENT_NAME)
            .AddHttpMessageHandler<ClientSecretMessageHandler>();
        
        return services;
    }
    
    public static IServiceCollection AddRelayClientCredentialsAuth(this IServiceCollection services)
    {
        // Keyed registration. If AddRelayRefreshTokenAuth ran first, its provider is kept instead.
        services.TryAddKeyedSingleton<IAccessTokenProvider, ClientCredentialsTokenClient>(Constants.RELAY_AUTH_PROVIDER_KEY);
        services.TryAddSingleton<IAuthClient, BaseAuthClient>();
        services.TryAddSingleton<IClientCredentialsSource, OptionsClientCredSource>();
        
        return services;
    }

    /// <summary>
    /// The attribute preserves TStore's public constructors for trimming, since the container
    /// creates TStore by reflection. RefreshTokenClient is one singleton, and the keyed
    /// IAccessTokenProvider returns that same instance, so the RefreshTokenService background job
    /// and token consumers share its state.
    /// </summary>
    public static IServiceCollection AddRelayRefreshTokenAuth<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TStore>(this IServiceCollection services) where TStore : class, ITokenStore
    {   
        // Registers the system clock unless another TimeProvider, such as a test fake, was added
        // first.
        services.TryAddSingleton(TimeProvider.System);
        
        // IAccessTokenProvider background job
        services.AddSingleton<RefreshTokenClient>()
            .AddRelayBackgroundJob<RefreshTokenService>();

        // IAccessTokenProvider clients
        services.TryAddKeyedSingleton<IAccessTokenProvider>(Constants.RELAY_AUTH_PROVIDER_KEY, (provider, _) =>
            provider.GetRequiredService<RefreshTokenClient>());
        
        // shared library components for refresh token auth
        services.TryAddSingleton<IAuthClient, BaseAuthClient>();        
        // An ITokenStore registered earlier takes precedence over TStore.
        services.TryAddSingleton<ITokenStore, TStore>();
        
        return services;
    }
    
    public static IServiceCollection AddRelayDiscoveryService(this IServiceCollection services)
    {
        services.TryAddSingleton<IDiscoveryProvider, ApiDiscoveryClient>();
        // The relay base URI comes from local configuration.
        services.TryAddSingleton<IRelayBaseUriResolver, LocalConfigBaseUriResolver>();

        services.AddHttpClient(Constants.UNAUTHORIZED_TENANTED_RELAY_API_CLIENT_NAME, (sp, client) =>
        {
            var resolver = sp.GetRequiredService<IRelayBaseUriResolver>();
            // Runs each time a client with this name is created, blocking on the async resolver.
            // An exception from the resolver propagates out of client creation.
            var relayBaseUri = resolver.GetRelayBaseUriAsync().GetAwaiter().GetResult();
            client.BaseAddress = relayBaseUri;
        });

        return services;
    }
}
