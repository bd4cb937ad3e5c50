/*
 * Defines job statuses and the context interfaces that callers use to read the status and last
 * error, wake the job early, await the end of a cycle and reach shared state.
 */
using System.Diagnostics.CodeAnalysis;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

public enum RelayJobStatus
{
    PENDING_FIRST_RUN,
    RUNNING,
    SUCCESS,
    FAILED,
    CANCELLED
}

public interface IRelayJobContext<TJob> where TJob : class
{
    RelayJobStatus Status { get; }
    void TriggerContinuation();
    ValueTask<object> JobCompletedTask { get; }
    bool TryGetLastError([NotNullWhen(true)] out Exception? ex);
}

public interface IRelayJobContext<TJob, TState> : IRelayJobContext<TJob> where TJob : class where TState : class, new()
{
    TState State { get; }
}
