/*
 * Registers CaltanorServerClient as a typed HttpClient behind ICaltanorServerClient.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Net.Http;

namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCaltanorServerServices(this IServiceCollection services)
    {
        services.AddHttpClient<ICaltanorServerClient, CaltanorServerClient>()
            .UseSocketsHttpHandler((handler, _) =>
            {
                // A WebProxy with no address bypasses every destination, so requests go straight
                // to the web console rather than through a system or environment proxy.
                handler.Proxy = new WebProxy();
            });
        
        return services;
    }
}
