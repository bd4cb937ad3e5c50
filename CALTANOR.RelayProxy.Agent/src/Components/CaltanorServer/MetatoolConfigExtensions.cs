/*
 * Turns parsed metatool port settings into URI strings for each server endpoint, and picks the two
 * Owin endpoints as named connector targets.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Connector.Options;

// ReSharper disable once CheckNamespace
namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public static class MetatoolConfigExtensions
{
    public static CaltanorServerTarget ToCaltanorServerTarget(this MetatoolPortConfig portConfig)
    {
        var caltanorServerTarget = new CaltanorServerTarget
        {
            ObjectLoaderUri = ComposeUriFromEndpoint(portConfig.ObjectLoaderEndpoint),
            OwinPrivateUri = ComposeUriFromEndpoint(portConfig.OwinPrivateEndpoint),
            OwinPublicUri = ComposeUriFromEndpoint(portConfig.OwinPublicEndpoint),
            WebConsoleUri = ComposeUriFromEndpoint(portConfig.WebConsoleEndpoint)
        };

        return caltanorServerTarget;
    }

    /// <summary>
    /// Only the private and public Owin URIs become targets; the object loader and web console URIs
    /// are left out.
    /// </summary>
    public static Target[] ToConnectorTargets(this CaltanorServerTarget serverTarget)
    {
        return
        [
            new Target
            {
                Name = "webapiprivate",
                Url = serverTarget.OwinPrivateUri
            },
            new Target()
            {
                Name = "webapipublic",
                Url = serverTarget.OwinPublicUri
            }
        ];
    }

    private static string ComposeUriFromEndpoint(MetatoolEndpoint endpoint)
    {
        string protocol = endpoint.UseHttps
            ? "https"
            : "http";

        return $"{protocol}://{endpoint.Hostname}:{endpoint.Port}";
    }
}
