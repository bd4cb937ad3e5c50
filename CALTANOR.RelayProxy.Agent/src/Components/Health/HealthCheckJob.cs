using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Components.Health
{

    /// <summary>
    /// Background job to run health checks periodically and report to the server
    /// </summary>
    public class HealthCheckJob : IRelayBackgroundJob<HealthCheckJob>
    {
        private HealthCheckService svc;

        readonly TimeSpan minRunDelay;

        public HealthCheckJob(HealthCheckService service)
        {
            svc = service;

            minRunDelay = TimeSpan.FromSeconds(5);
        }


        /// <summary>
        /// Takes the time until the next check is due, with a 5 second minimum. A zero or negative
        /// value from the service becomes 5 seconds.
        /// </summary>
        public TimeSpan Delay
        {
            get
            {
                // wait until the next health check is due, but at least a minimum delay (to avoid tight loops in case of errors)
                var delay = svc.GetNextJobDelay();
                if(delay < minRunDelay)
                {
                    delay = minRunDelay;
                }
                return delay;
            }
        }


        public async Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken)
        {
            // Uses cached check results where they are still valid; forceRefresh is false.
            await svc.RefreshHealthAsync(forceRefresh: false, cancellationToken);
        }


    }
}
