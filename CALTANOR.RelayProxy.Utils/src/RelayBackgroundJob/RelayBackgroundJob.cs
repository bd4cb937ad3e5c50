/*
 * Runs one job as a hosted loop: each pass marks the shared context and the status repository as
 * running, runs a cycle in a fresh DI scope, records success, failure or cancellation in both, and
 * then waits Delay, or DelayOnError after a failure. Only cancellation while the host is stopping
 * ends the loop; other exceptions are logged and the loop retries after the wait.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

internal partial class RelayBackgroundJob<TJob>(
    ILogger<RelayBackgroundJob<TJob>> logger,
    RelayBackgroundRelayJobContext<TJob> context,
    IRelayBackgroundJob<TJob> job,
    JobStatusRepository jobStatusRepository,
    IServiceScopeFactory scp) : BackgroundService
    where TJob : class, IRelayBackgroundJob<TJob>
{
    /// <summary>
    /// Type name of the job, used as the key in the status repository and in the log and activity
    /// tags.
    /// </summary>
    readonly string jobName = typeof(TJob).Name;

    readonly string activityStartName = $"Starting BackgroundJob {typeof(TJob).Name}";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Resets a completed JobCompletedTask so that awaiters taken from now on wait for this
            // cycle, which is why it has to come before the cycle runs.
            context.SetJobStarted();
            jobStatusRepository.AddOrUpdate(jobName, RelayJobStatus.RUNNING);

            // GetContinuationToken replaces a cancelled source on each pass, so one
            // TriggerContinuation ends only one delay; cancelling either token cuts short the wait
            // below.
            using var linkedCts =
                CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, context.GetContinuationToken());

            var startedAt = DateTime.UtcNow;
            using var activity = job.StartActivity
                ? UtilsInstrumentation.ActivitySource.StartActivity(activityStartName, ActivityKind.Internal)
                : null;

            activity?.SetTag("jobName", jobName);
            activity?.SetStartTime(startedAt);

            Log.LogStarting(logger, jobName);

            try
            {
                // Use a scope to resolve the job execution dependencies
                using var scope = scp.CreateScope();
                // Gets stoppingToken rather than the linked token, so TriggerContinuation never
                // aborts a running cycle and only skips or ends the delay that follows it.
                await job.RunCycleAsync(scope, stoppingToken);

                context.SetJobSuccess();
                activity?.SetStatus(ActivityStatusCode.Ok);
                activity?.Stop();

                jobStatusRepository.AddOrUpdate(jobName, RelayJobStatus.SUCCESS);

                var timespan = DateTime.UtcNow - startedAt;

                Log.LogFinished(logger, jobName, timespan);
            }
            catch (OperationCanceledException e) when (stoppingToken.IsCancellationRequested)
            {
                // Reached only while the host is stopping; an OperationCanceledException thrown at
                // any other time falls through to the failure branch and the loop continues.
                activity?.SetStatus(ActivityStatusCode.Unset);
                jobStatusRepository.AddOrUpdate(jobName, RelayJobStatus.CANCELLED);
                context.SetJobCancelled(e);
                Log.LogCancelled(logger, jobName);
                // Leaves the loop, but the finally block still runs, and because the linked token
                // is already cancelled it skips the delay.
                break;
            }
            catch (Exception e)
            {
                activity?.SetStatus(ActivityStatusCode.Error);
                jobStatusRepository.AddOrUpdate(jobName, RelayJobStatus.FAILED);
                context.SetJobFailed(e);
                Log.LogError(logger, e, jobName);
            }
            finally
            {
                if (activity is not null && !activity.IsStopped)
                {
                    activity.Stop();
                }
                try
                {
                    // The context status was just set in the try or catch, so only a failed cycle
                    // waits DelayOnError.
                    var delay = context.Status is RelayJobStatus.FAILED ? job.DelayOnError : job.Delay;
                    // Skips the wait when TriggerContinuation was called during the cycle, so the
                    // next cycle starts at once.
                    if (!linkedCts.IsCancellationRequested)
                    {
                        await Task.Delay(delay, linkedCts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Catch the exception to suppress it
                }
            }
        }
    }

    /// <summary>
    ///     contains generated loggers for this class utilising the new
    ///     [LoggerMessage] pattern
    /// </summary>
    public static partial class Log
    {
        [LoggerMessage(LogLevel.Error,
            "An error occurred during execution of the background job {JobName}")]
        public static partial void LogError(ILogger<RelayBackgroundJob<TJob>> logger, Exception exception, string jobName);

        [LoggerMessage(LogLevel.Trace,
            "Starting execution of background job {JobName}")]
        public static partial void LogStarting(ILogger<RelayBackgroundJob<TJob>> logger, string jobName);

        [LoggerMessage(LogLevel.Trace,
            "Finished execution of background job {JobName} after {Timespan}")]
        public static partial void LogFinished(ILogger<RelayBackgroundJob<TJob>> logger, string jobName, TimeSpan timespan);

        [LoggerMessage(LogLevel.Information,
            "Running Shutdown procedure for Job  {JobName}")]
        public static partial void LogShutdown(ILogger<RelayBackgroundJob<TJob>> logger, string jobName);

        [LoggerMessage(LogLevel.Debug,
            "Execution of Job {JobName} was cancelled because of shutdown")]
        public static partial void LogCancelled(ILogger<RelayBackgroundJob<TJob>> logger, string jobName);

        [LoggerMessage(LogLevel.Error,
            "Error while executing the shutdown procedure for Job  {JobName}")]
        public static partial void LogShutdownError(ILogger<RelayBackgroundJob<TJob>> logger, Exception exception,
            string jobName);
    }
}

/// <summary>
/// Only adds a constructor that asks DI for the stateful context, which the stateful registration
/// supplies, and hands it to the base loop as the plain context.
/// </summary>
internal class RelayBackgroundJob<TJob, TState>(
    ILogger<RelayBackgroundJob<TJob>> logger,
    RelayBackgroundRelayJobContext<TJob, TState> context,
    IRelayBackgroundJob<TJob> job,
    JobStatusRepository jobStatusRepository,
    IServiceScopeFactory scp) : RelayBackgroundJob<TJob>(logger, context, job, jobStatusRepository, scp)
    where TJob : class, IRelayBackgroundJob<TJob>
    where TState : class, new();
