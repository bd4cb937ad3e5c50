using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

/// <summary>
///     Represents a single health check result.
/// </summary>
public record HealthCheckResultDto
{
    /// <summary>
    ///     Name or title of the health check.
    /// </summary>
    [Required]
    public required string Title { get; init; }

    /// <summary>
    ///     Message describing the result.
    /// </summary>
    [Required]
    public required string Message { get; init; }

    /// <summary>
    ///     Outcome of the health check.
    /// </summary>
    [Required]
    public required HealthCheckStatusDto StatusDto { get; init; }
}
