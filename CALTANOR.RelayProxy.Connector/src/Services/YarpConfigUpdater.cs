/*
 * Fetches fresh routes and clusters, pushes them into the in-memory proxy configuration, and tears
 * down all tunnel connections when the set of cluster IDs differs from the previous one. The
 * baseline starts from the in-memory config present at construction.
 */
using CALTANOR.RelayProxy.Connector.Transport;
using CALTANOR.RelayProxy.Shared.Interfaces;
using Yarp.ReverseProxy.Configuration;

namespace CALTANOR.RelayProxy.Connector.Services;

internal class YarpConfigUpdater
{
    private readonly IYarpConfigProvider provider;
    private readonly InMemoryConfigProvider inMemoryConfig;
    private readonly ITunnelConnectionRepository connectionRepository;
    private List<ClusterConfig> lastClusterConfig;
    
    public YarpConfigUpdater(
        IYarpConfigProvider provider, 
        InMemoryConfigProvider inMemoryConfig,
        ITunnelConnectionRepository connectionRepository)
    {
        this.provider = provider;
        this.inMemoryConfig = inMemoryConfig;
        this.connectionRepository = connectionRepository;
        
        this.lastClusterConfig = this.inMemoryConfig.GetConfig().Clusters.ToList();
        
    }
    
    public async Task UpdateConfigAsync(CancellationToken token = default)
    {
        var (routes, cluster) = await this.provider.GetConfigAsync(token);
        
        // The new config is applied on every call, whether or not the targets changed.
        this.inMemoryConfig.Update(routes, cluster);

        if (!TargetsHaveChanged(cluster))
        {
            this.lastClusterConfig = cluster;
            return;
        }

        this.lastClusterConfig = cluster;
        await this.connectionRepository.DisposeAllConnectionsAsync();
    }

    private bool TargetsHaveChanged(List<ClusterConfig> newClusterConfig)
    {
        // Only counts and cluster IDs are compared. A target whose URL changes under the same name
        // is not a change, and new IDs a,a against old a,b also count as unchanged.
        if (newClusterConfig.Count != this.lastClusterConfig.Count)
            return true;

        foreach (var newConfig in newClusterConfig)
        {
            var lastConfig = this.lastClusterConfig.FirstOrDefault(c => c.ClusterId == newConfig.ClusterId);
            if (lastConfig is null) return true;
        }

        return false;
    }
}
