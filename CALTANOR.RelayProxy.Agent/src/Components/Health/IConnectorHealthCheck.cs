/*
 * Adds a health check for one connector configuration, taking a refresh flag and returning a
 * status with a message text.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public interface IConnectorHealthCheck : IHealthCheck
{
    Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(ConnectorConfig config, bool forceRefresh, CancellationToken cancellationToken = default);
}
