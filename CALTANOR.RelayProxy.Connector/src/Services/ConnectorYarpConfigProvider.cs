/*
 * Builds the reverse-proxy configuration from the local connector targets: each target becomes one
 * route and one single-destination cluster, both named after the target. Every route stamps the
 * connector's file version on forwarded requests as a header.
 */
using System.Reflection;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.Interfaces;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;
using Yarp.ReverseProxy.Configuration;

namespace CALTANOR.RelayProxy.Connector.Services;

internal partial class ConnectorYarpConfigProvider : IYarpConfigProvider
{
    private readonly ILogger<ConnectorYarpConfigProvider> logger;
    private readonly ILocalConnectorConfigProvider configProvider;
    /// <summary>
    /// Read once when the type initializes; a missing file-version attribute throws there and
    /// surfaces as a type-initialization failure on first use of the class.
    /// </summary>
    public static readonly string ConnectorVersion = Assembly.GetAssembly(typeof(ConnectorYarpConfigProvider)) 
                                                             ?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? throw new InvalidOperationException("App version is null");

    public ConnectorYarpConfigProvider(
        ILogger<ConnectorYarpConfigProvider> logger,
        ILocalConnectorConfigProvider configProvider
    )
    {
        this.logger = logger;
        this.configProvider = configProvider;
    }
    
    public async Task<(List<RouteConfig>, List<ClusterConfig>)> GetConfigAsync(CancellationToken token = default)
    {
        var config = await this.configProvider.GetConfigAsync(token);
        List<RouteConfig> routes = new(config.Targets.Count);
        List<ClusterConfig> clusters = new(config.Targets.Count);
        
        foreach (var target in config.Targets)
        {
            // Cancellation is checked per target, so a cancelled call throws instead of returning
            // a partial list.
            token.ThrowIfCancellationRequested();
            Log.AddingRuleToForwardRequests(this.logger, target.Name, target.Url);
            
            // Sets, rather than appends, the version header, so any incoming value is overwritten.
            List<Dictionary<string, string>> transforms = new(1)
            {
                new Dictionary<string, string>
                {
                    {"RequestHeader", RelayHeaders.RELAY_PROXY_CONNECTOR_VERSION_HEADER},
                    {"Set", ConnectorVersion}
                }
            };
            
            // Route and cluster IDs are both the target name, so two targets with the same name
            // yield duplicate IDs.
            var route = new RouteConfig()
            {
                ClusterId = target.Name,
                RouteId = target.Name,
                Match = new RouteMatch() { Path = $"/{target.Name}/{{**catch-all}}"},
                Transforms = transforms
            };
            routes.Add(route);

            // The destination key is also the target name, and its address is the target URL
            // unchanged.
            var destinations = new Dictionary<string, DestinationConfig> { { target.Name, new DestinationConfig() { Address = target.Url } } };
            var cluster = new ClusterConfig()
            {
                ClusterId = target.Name,
                Destinations = destinations,
            };
            
            clusters.Add(cluster);
        }
        
        Log.GeneratedProxyRules(this.logger, routes.Count);
        
        return (routes, clusters);
    }
    
    public static partial class Log
    {
        [LoggerMessage(
            Level = LogLevel.Debug,
            Message = "Adding rule to forward requests for /{Path} to {Target}")]
        public static partial void AddingRuleToForwardRequests(
            ILogger logger, 
            string path, 
            string target);
        
        [LoggerMessage(
            Level = LogLevel.Information,
            Message = "Generated {Count} proxy rules")]
        public static partial void GeneratedProxyRules(
            ILogger logger, 
            int count);
    }
}
