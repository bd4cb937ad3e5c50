using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent;

/// <summary>
///     Represents a managed connector running on an agent.
/// </summary>
public class AgentManagedConnectorDto
{
    /// <summary>
    ///     The unique identifier of the tenant this connector belongs to.
    /// </summary>
    [Required]
    public required string TenantId { get; init; }

    /// <summary>
    ///     Whether the connector process is currently running.
    /// </summary>
    public required bool IsRunning { get; init; }

    /// <summary>
    ///     Number of active connections handled by this connector.
    /// </summary>
    public required int ConnectionCount { get; init; }
    
    /// <summary>
    ///     Diagnostic information about the CALTANOR server associated with this connector.
    /// </summary>
    public CaltanorServerDiagnostics? CaltanorServerDiagnostics { get; set; }
}
