/*
 * Adds a State object to the job context, created through its parameterless constructor and
 * settable only at init.
 */
namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

internal class RelayBackgroundRelayJobContext<TJob, TState> : RelayBackgroundRelayJobContext<TJob>, IRelayJobContext<TJob, TState> where TJob : class, IRelayBackgroundJob<TJob> where TState : class, new()
{
    public TState State { get; init; } = new();
}
