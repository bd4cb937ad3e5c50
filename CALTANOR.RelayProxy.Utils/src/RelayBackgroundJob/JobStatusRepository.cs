/*
 * Keeps the latest status for each job name in a concurrent map and publishes it as an observable
 * gauge. The gauge reports one measurement per job, tagged with the job's name, each time the
 * meter is collected.
 */
using System.Diagnostics.Metrics;
using System.Collections.Concurrent;

namespace CALTANOR.RelayProxy.Utils.RelayBackgroundJob;

internal class JobStatusRepository {
    private readonly ConcurrentDictionary<string, RelayJobStatus> jobs = new ConcurrentDictionary<string, RelayJobStatus>();

    public JobStatusRepository() {
        UtilsInstrumentation.Meter.CreateObservableGauge(
            "CALTANOR_RelayProxy_Background_Job_Status",
            GetMeasurements,
            description: "The current status of the background job (0=NA, 1=Running, 2=Success, 3=Failed, 4=Cancelled)");
    }

    internal void AddOrUpdate(string jobName, RelayJobStatus status) {
        // The last write wins. Nothing in this class removes entries, so a job's final status
        // keeps being reported.
        jobs[jobName] = status;
    }

    private IEnumerable<Measurement<int>> GetMeasurements() {
        foreach (var (jobName, status) in jobs) {
            yield return new Measurement<int>((int)status, new KeyValuePair<string, object?>("CALTANOR_RelayProxy_BackgroundJob_Name", jobName));
        }
    }
}
