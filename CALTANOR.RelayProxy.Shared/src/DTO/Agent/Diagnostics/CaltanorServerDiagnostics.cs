using System.ComponentModel.DataAnnotations;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics;

/// <summary>
///     Represents a diagnostic result of the CALTANOR server process.
/// </summary>
public class CaltanorServerDiagnostics
{
    /// <summary>
    ///     Additional information about the CALTANOR server.
    /// </summary>
    public CaltanorServerDiagnosticsInfo? ServerInfo { get; set; }

    /// <summary>
    ///     Current status of the CALTANOR server.
    /// </summary>
    [Required]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<CaltanorServerStatusDto>))]
    public required CaltanorServerStatusDto ServerStatus  { get; set; }
}

/// <summary>
///     Additional information about the CALTANOR server.
/// </summary>
public class CaltanorServerDiagnosticsInfo
{
    /// <summary>
    ///     CALTANOR Cloud Service version of the server instance.
    /// </summary>
    [Required]
    public required string ServerVersion { get; init; }

    /// <summary>
    ///     Server start date and time in UTC.
    /// </summary>
    [Required]
    public required DateTime ServerStartedUtc { get; init; }

    /// <summary>
    ///     MetaTool initialization path configured for the server instance.
    /// </summary>
    public string? MetatoolInitPath { get; init; }
    
    /// <summary>
    ///     Time of the diagnostic result in UTC.
    /// </summary>
    [Required] 
    public required DateTime LastUpdateUtc { get; init; }
}
