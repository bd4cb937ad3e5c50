/*
 * Reports the health of one connector from the status of its host, which is looked up by the
 * config's tenant ID. The checks run in order: a disabled connector or a missing host is Skipped,
 * an ErrorStatus is Critical, a StartingStatus is Skipped, and any other status is Healthy with
 * its description as the message. All the work is synchronous, and the method returns completed
 * tasks.
 */
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Connector;

public class ConnectorHealthCheck(
    IConnectorHostRepository<ConnectorConfig, ConnectorHost> hostRepository)
    : IConnectorHealthCheck
{
    public TimeSpan Interval => TimeSpan.FromSeconds(10);

    public string JobTitle => "Connector Health Check";

    public Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        ConnectorConfig config,
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        // Checked first, so a disabled connector is Skipped even when no host exists for its
        // tenant.
        if (!config.Enabled)
        {
            return Task.FromResult<(HealthCheckStatusDto HealthCheckStatus, string Message)>(
            (HealthCheckStatusDto.SKIPPED, "Connector is disabled, skipping check."));
        }

        var host = hostRepository.GetHost(config.TenantId);
        if (host == null)
        {
            return Task.FromResult<(HealthCheckStatusDto HealthCheckStatus, string Message)>(
            (HealthCheckStatusDto.SKIPPED, "Connector host not found, skipping check."));
        }

        var status = host.GetConnectorStatus();
        if (status is ErrorStatus)
        {
            return Task.FromResult<(HealthCheckStatusDto HealthCheckStatus, string Message)>(
            (HealthCheckStatusDto.CRITICAL, $"Connector is in error state: {status.Description}"));
        }

        if (status is StartingStatus)
        {
            return Task.FromResult<(HealthCheckStatusDto HealthCheckStatus, string Message)>(
                (HealthCheckStatusDto.SKIPPED, "Connector is starting, skipping check."));
        }

        // Every status other than an error or starting status ends here, and its description
        // becomes the message.
        return Task.FromResult<(HealthCheckStatusDto HealthCheckStatus, string Message)>((
            HealthCheckStatusDto.HEALTHY,
            status.Description));
    }
}
