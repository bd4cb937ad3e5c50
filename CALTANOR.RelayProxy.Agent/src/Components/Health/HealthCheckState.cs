/*
 * Mutable map entry of HealthCheckService holding the check, its connector config, its latest
 * result and its last run time.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public class HealthCheckState
{
  public DateTime? LastCheck { get; set; }
  public HealthCheckResult Result { get; set; }

  public ConnectorConfig ConnectorConfig { get; set; }
  public required IHealthCheck HealthCheck { get; init; }
}
