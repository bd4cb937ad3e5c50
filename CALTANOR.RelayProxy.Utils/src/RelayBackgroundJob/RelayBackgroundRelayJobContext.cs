/*
 * Holds the shared run state of one job: status, last exception, a reusable completion source
 * behind JobCompletedTask and a continuation token source. The loop calls SetJobStarted before
 * each cycle and then SetJobSuccess, SetJobFailed or SetJobCancelled, each of which completes the
 * source with null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks.Sources;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

internal class RelayBackgroundRelayJobContext<TJob> : IRelayJobContext<TJob>, IValueTaskSource<object>
    where TJob : class, IRelayBackgroundJob<TJob>
{
    /// <summary>
    /// Bound to the current version of the source, so a task taken after a cycle finished, but
    /// before the next reset, is already complete.
    /// </summary>
    public ValueTask<object> JobCompletedTask => new(this, tcs.Version);

    public bool TryGetLastError([NotNullWhen(true)] out Exception? ex)
    {
        // The field is set only on failure or cancellation and is never cleared by success, so
        // this reports the most recent one.
        ex = exception;
        return ex is not null;
    }

    public void TriggerContinuation()
    {
        lock (sync)
        {
            // Since the job is canceled at this point we need to reset the state early
            // to let the value task source maybe continue with the original work.
            if (GetStatus(tcs.Version) is not ValueTaskSourceStatus.Pending)
            {
                // Core has already completed -> Reset.
                tcs.Reset();
            }

            // Ends the delay the loop is waiting in; if a cycle is running instead, the loop skips
            // its next delay.
            jobContinuationTokenSource.Cancel();
        }
    }

    public void SetJobStarted()
    {
        Status = RelayJobStatus.RUNNING;

        // JobCompletedTask has been completed -> assume continuation and core task are already completed.
        // Under the same lock as TriggerContinuation, so the two never reset at once.
        lock (sync)
        {
            if (GetStatus(tcs.Version) is not ValueTaskSourceStatus.Pending)
            {
                tcs.Reset();
            }
        }
    }

    public void SetJobSuccess()
    {
        Status = RelayJobStatus.SUCCESS;
        if (GetStatus(tcs.Version) is ValueTaskSourceStatus.Pending)
        {
            tcs.SetResult(null);
        }
    }
    public void SetJobCancelled(Exception ex)
    {
        Status = RelayJobStatus.CANCELLED;
        exception = ex;
        if (GetStatus(tcs.Version) is ValueTaskSourceStatus.Pending)
        {
            tcs.SetResult(null);
        }
    }

    public void SetJobFailed(Exception ex)
    {
        exception = ex;
        Status = RelayJobStatus.FAILED;
        if (GetStatus(tcs.Version) is ValueTaskSourceStatus.Pending)
        {
            tcs.SetResult(null);
        }
    }

    private readonly object sync = new();
    private CancellationTokenSource jobContinuationTokenSource = new();
    private Exception? exception;
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiters of JobCompletedTask from running inline on the
    /// loop thread when SetResult is called.
    /// </summary>
    ManualResetValueTaskSourceCore<object?> tcs = new() { RunContinuationsAsynchronously = true };
    /// <summary>
    /// Holds PENDING_FIRST_RUN, the zero value of the enum, until the first SetJobStarted.
    /// </summary>
    public RelayJobStatus Status { get; private set; }

    public object GetResult(short token) => tcs.GetResult(token)!;

    public ValueTaskSourceStatus GetStatus(short token) => tcs.GetStatus(token);

    public void OnCompleted(Action<object?> continuation, object? state, short token,
        ValueTaskSourceOnCompletedFlags flags) =>
        tcs.OnCompleted(continuation, state, token, flags);

    public CancellationToken GetContinuationToken()
    {
        lock (sync)
        {
            // Replaces a cancelled source, under the same lock as Cancel in TriggerContinuation,
            // so that the next delay can be cut short again.
            if (jobContinuationTokenSource.IsCancellationRequested)
            {
                jobContinuationTokenSource.Dispose();
                jobContinuationTokenSource = new CancellationTokenSource();
            }
            return jobContinuationTokenSource.Token;
        }
    }
}
