/*
 * Holds the latest published results, agent results as one list and connector results keyed by
 * tenant id, empty until a refresh.
 */
namespace CALTANOR.RelayProxy.Agent.Components.Health;

public class HealthContext
{
  public IReadOnlyList<HealthCheckResult> AgentHealthCheckResults { get; set; } = Array.Empty<HealthCheckResult>();

  public IReadOnlyDictionary<string, IReadOnlyList<HealthCheckResult>> ConnectorHealthCheckResults { get; set; }
    = new Dictionary<string, IReadOnlyList<HealthCheckResult>>();
}
