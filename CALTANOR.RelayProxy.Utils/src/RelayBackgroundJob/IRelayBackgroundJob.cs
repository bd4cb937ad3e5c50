/*
 * Contract for a repeating background job: the delay between cycles, an optional error delay and
 * activity flag, and the work done in each cycle.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

public interface IRelayBackgroundJob<TJob> where TJob : class {

    TimeSpan Delay { get; }

    public bool StartActivity => true;

    public TimeSpan DelayOnError => Delay;

    Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken);
}
