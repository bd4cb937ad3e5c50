using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public interface IAgentHealthCheck : IHealthCheck
{
    /// <summary>
    /// Overload that takes a refresh flag and returns the status together with a message text.
    /// </summary>
    Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(bool forceRefresh, CancellationToken cancellationToken = default);
}
