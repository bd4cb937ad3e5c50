/*
 * Registers the listen-address update job as a hosted service and returns the collection for
 * chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Agent.Components.Webinterface;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddWebinterfaceServices(this IServiceCollection services)
    {
        services.AddHostedService<ListenAddressUpdateJob>();
        return services;
    }
}
