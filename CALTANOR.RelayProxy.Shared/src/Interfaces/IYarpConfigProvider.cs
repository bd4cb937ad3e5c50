using Yarp.ReverseProxy.Configuration;

namespace CALTANOR.RelayProxy.Shared.Interfaces;

/// <summary>
///     Configuration provider for YARP Reverse Proxy.
/// </summary>
public interface IYarpConfigProvider
{
    /// <summary>
    ///     Returns the complete YARP reverse proxy configuration.
    /// </summary>
    /// <param name="token">Task cancellation token</param>
    /// <returns>YARP reverse proxy configuration tuple</returns>
    Task<(List<RouteConfig>, List<ClusterConfig>)> GetConfigAsync(CancellationToken token = default);
}
