using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent;

/// <summary>
///     Basic information about an Agent.
/// </summary>
public class AgentDto
{
    /// <summary>
    ///     Unique identifier of the agent.
    /// </summary>
    [Required]
    public required Guid Id { get; init; }

    /// <summary>
    ///     Timestamp of the last seen event in UTC.
    /// </summary>
    public DateTime? LastSeenUtc { get; init; }

    /// <summary>
    ///     Indicates whether the agent is currently online.
    /// </summary>
    [Required]
    public required bool IsOnline { get; set; }

    /// <summary>
    ///     Metadata about the agent.
    /// </summary>
    public AgentMetadataDto? Info { get; set; }

    /// <summary>
    ///     List of managed connectors.
    /// </summary>
    [ValidateEnumeratedItems]
    public List<AgentManagedConnectorDto> ManagedConnectors { get; init; } = [];

    /// <summary>
    ///     The configured update channel of the agent.
    /// </summary>
    [Required]
    public required AgentUpdateChannelDto UpdateChannel { get; init; }

    /// <summary>
    ///     Whether the agent uses the default update channel.
    /// </summary>
    [Required]
    public required bool UsesDefaultUpdateChannel { get; init; }
    
    /// <summary>
    ///     Whether the agent is configured with the latest available version.
    /// </summary>
    public bool UpdateChannelSatisfied { get; set; } = true;

    /// <summary>
    ///     Health status of the agent.
    /// </summary>
    public HealthCheckStatusDto HealthStatus { get; set; }

    /// <summary>
    ///     Detailed health check results.
    /// </summary>
    public IReadOnlyCollection<HealthCheckResultDto> AgentHealthChecks { get; set; } = [];
}
