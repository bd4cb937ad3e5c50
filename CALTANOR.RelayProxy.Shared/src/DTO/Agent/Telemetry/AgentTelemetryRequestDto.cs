using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

/// <summary>
///     Represents a telemetry report request sent by an Agent.
/// </summary>
public class AgentTelemetryRequestDto
{
    /// <summary>
    ///     Operating system name and version of the agent host.
    /// </summary>
    [Required]
    public required string OperatingSystem { get; init; }

    /// <summary>
    ///     CPU architecture of the agent host.
    /// </summary>
    [Required]
    public required string CpuArchitecture { get; init; }

    /// <summary>
    ///     Version of the .NET runtime on the agent host.
    /// </summary>
    [Required]
    public required string DotNetVersion { get; init; }

    /// <summary>
    ///     Version of the relay connector instance.
    /// </summary>
    [Required]
    public required string ConnectorVersion { get; init; }

    /// <summary>
    ///     Host name of the agent machine.
    /// </summary>
    [Required]
    public required string Hostname { get; init; }

    /// <summary>
    ///     Health check results for the agent.
    /// </summary>
    public IReadOnlyCollection<HealthCheckResultDto>? AgentHealthChecks { get; set; }

    /// <summary>
    ///     Connector telemetry information.
    /// </summary>
    [ValidateEnumeratedItems]
    public List<ConnectorProcessTelemetryDto> ConnectorProcesses { get; init; } = [];

    /// <summary>
    ///     Log messages from the agent.
    /// </summary>
    public TelemetryLogMessage[] Logs { get; init; } = [];
}

/// <summary>
///     Telemetry information of a connector process.
/// </summary>
public class ConnectorProcessTelemetryDto
{
    /// <summary>
    ///     The unique identifier of the tenant this connector belongs to.
    /// </summary>
    [Required]
    public required string TenantId { get; init; }

    /// <summary>
    ///     Whether the connector process is currently running.
    /// </summary>
    public bool IsRunning { get; init; }

    /// <summary>
    ///     CALTANOR server telemetry information.
    /// </summary>
    public CaltanorServerTelemetryDto? CaltanorServerTelemetry { get; set; }

    /// <summary>
    ///     Log messages from the connector process.
    /// </summary>
    public TelemetryLogMessage[] Logs { get; init; } = [];
}

/// <summary>
///     CALTANOR server information.
/// </summary>
public class CaltanorServerInfoDto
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
}

/// <summary>
///     Represents the telemetry data of an CALTANOR Server.
/// </summary>
public class CaltanorServerTelemetryDto
{
    /// <summary>
    ///     Additional information about the CALTANOR server, such as its version and start time (UTC).
    /// </summary>
    public CaltanorServerInfoDto? ServerInfo { get; set; }

    /// <summary>
    ///     Current status of the CALTANOR server.
    /// </summary>
    [Required]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<CaltanorServerStatusDto>))]
    public required CaltanorServerStatusDto ServerStatus { get; set; }
}

/// <summary>
///     A single log message with log level, value and timestamp.
/// </summary>
public class TelemetryLogMessage
{
    /// <summary>
    ///     Log message value.
    /// </summary>
    [Required]
    public required string Message { get; init; }

    /// <summary>
    ///     Type of the log message.
    /// </summary>
    [Required]
    public required Microsoft.Extensions.Logging.LogLevel Level { get; init; }

    /// <summary>
    ///     Timestamp of the log message.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
