/*
 * Registers a background job with the host: the job as a singleton, one context singleton exposed
 * under both its concrete type and its interface, the hosted loop, and a status repository.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// DynamicallyAccessedMembers keeps the public constructors of TJob through trimming,
        /// because DI builds TJob by reflection.
        /// </summary>
        public static IServiceCollection AddRelayBackgroundJobWithState<
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]TJob, TState>(this IServiceCollection services)
            where TJob : class, IRelayBackgroundJob<TJob>
            where TState : class, new()
        {
            // The interface resolves through a factory to the concrete context, so the loop and
            // callers share one instance; TryAddSingleton lets several jobs share one repository.
            services
                .AddSingleton<IRelayBackgroundJob<TJob>, TJob>()
                .AddSingleton<RelayBackgroundRelayJobContext<TJob, TState>>()
                .AddSingleton<IRelayJobContext<TJob, TState>>(sp => sp.GetRequiredService<RelayBackgroundRelayJobContext<TJob, TState>>())
                .AddHostedService<RelayBackgroundJob<TJob, TState>>()
                .TryAddSingleton<JobStatusRepository>();

            return services;
        }

        public static IServiceCollection AddRelayBackgroundJob<
            [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]TJob>(this IServiceCollection services)
            where TJob : class, IRelayBackgroundJob<TJob>
        {
            services
                .AddSingleton<IRelayBackgroundJob<TJob>, TJob>()
                .AddSingleton<RelayBackgroundRelayJobContext<TJob>>()
                .AddSingleton<IRelayJobContext<TJob>>(sp => sp.GetRequiredService<RelayBackgroundRelayJobContext<TJob>>())
                .AddHostedService<RelayBackgroundJob<TJob>>()
                .TryAddSingleton<JobStatusRepository>();
            return services;
        }
    }
}
