using CALTANOR.RelayProxy.Agent.Components.Health;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Telemetry;

/// <summary>
/// State for the agent telemetry job to persist its state across individual executions.
/// </summary>
public class AgentTelemetryJobState
{
  /// <summary>
  /// Mutated in place by the job. Only the list's contents change, never the list itself.
  /// </summary>
  public List<TelemetryLogMessage> AgentLogs { get; init; } = [];
  /// <summary>
  /// The last health check results handed to a send, restored after a failed send.
  /// </summary>
  public IReadOnlyList<HealthCheckResult> PreviousHealthChecks { get; set; } = [];
}
