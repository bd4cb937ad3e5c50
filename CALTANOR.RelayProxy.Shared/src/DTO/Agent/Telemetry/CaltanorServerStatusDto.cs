using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

/// <summary>
///     Represents the status of the CALTANOR server.
/// </summary>
public enum CaltanorServerStatusDto
{
    /// <summary>
    ///     Server is not responding to health checks.
    /// </summary>
    [Display(Name = "Not Responding")]
    NOT_RESPONDING = 0,

    /// <summary>
    ///     Server is starting up.
    /// </summary>
    [Display(Name = "Starting")]
    STARTING = 1,

    /// <summary>
    ///     Server is online but unhealthy
    /// </summary>
    [Display(Name = "Unhealthy")]
    UNHEALTHY = 2,

    /// <summary>
    ///     Server is fully started and healthy.
    /// </summary>
    [Display(Name = "Fully Started")]
    FULLY_STARTED = 3,
    
    /// <summary>
    ///     Server does not support the Web Console (no administrative requests possible).
    /// </summary>
    [Display(Name = "Web Console not supported")]
    WEB_CONSOLE_NOT_SUPPORTED = 4
}
