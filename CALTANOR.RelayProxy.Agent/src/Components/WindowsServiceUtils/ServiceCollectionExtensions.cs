/*
 * Registers WindowsServiceCredValidator as the singleton ICredentialsValidator for ServiceUser
 * messages, so every resolution shares one instance, and returns the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public static class ServiceCollectionExtensions
{
    
    public static IServiceCollection AddWindowsServiceUtils(this IServiceCollection services)
    {
        return services.AddSingleton<Interfaces.ICredentialsValidator<ConnectionExchange.Proto.ServiceUser>, Supervisor.WindowsServiceCredValidator>();
    }
}
