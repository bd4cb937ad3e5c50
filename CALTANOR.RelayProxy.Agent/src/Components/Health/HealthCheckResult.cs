/*
 * Extends the shared result record with the runtime type of the check that produced it.
 */
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public record HealthCheckResult : HealthCheckResultDto
{
    public required Type HealthCheckType { get; init; }
}
