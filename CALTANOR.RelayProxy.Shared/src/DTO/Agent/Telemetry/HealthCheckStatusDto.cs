using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

/// <summary>
///     Represents the outcome of a health check.
/// </summary>
public enum HealthCheckStatusDto
{
    /// <summary>
    ///     Health check was skipped.
    /// </summary>
    [Display(Name = "Skipped")]
    SKIPPED = 0,

    /// <summary>
    ///     Component is healthy.
    /// </summary>
    [Display(Name = "Healthy")]
    HEALTHY = 1,

    /// <summary>
    ///     Component is experiencing degraded performance or reliability.
    /// </summary>
    [Display(Name = "Degraded")]
    DEGRADED = 2,

    /// <summary>
    ///     Component is in a non-functional or critical state.
    /// </summary>
    [Display(Name = "Critical")]
    CRITICAL = 3
}
