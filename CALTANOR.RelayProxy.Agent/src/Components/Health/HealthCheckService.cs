/*
 * Keeps one state entry for each agent check and, for each configured connector, one entry for
 * each connector check. It runs the checks that are due and publishes their latest results into
 * the shared HealthContext. RefreshHealthAsync allows one refresh at a time through a semaphore.
 * It rebuilds the state map from the persisted connector configs under a lock, runs the pending
 * checks concurrently outside the lock, then rebuilds the context under the lock again.
 * RemoveStateForConnector drops a tenant's entries, and GetNextJobDelay computes how long until
 * the earliest check is due.
 */
using System.Collections.Immutable;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health;

public sealed class HealthCheckService : IDisposable
{
  private HealthContext _healthContext;
  private IEnumerable<IHealthCheck> _checks;
  private IDataRepository<AgentData> _agentData;

  /// <summary>
  /// Agent checks are keyed by type name and connector checks by "tenantId:typeName", and the map
  /// is guarded by lockObj.
  /// </summary>
  private readonly Dictionary<string, HealthCheckState> checksState;
  private readonly object lockObj;
  /// <summary>
  /// Allows one RefreshHealthAsync at a time, so two refreshes cannot run the same entry
  /// concurrently or interleave their state rebuilds.
  /// </summary>
  private readonly SemaphoreSlim semaphore;

  public HealthCheckService(HealthContext healthContext, IEnumerable<IHealthCheck> checks,
    IDataRepository<AgentData> agentData)
  {
    this._healthContext = healthContext;
    this._checks = checks;
    this._agentData = agentData;
    this.checksState = new Dictionary<string, HealthCheckState>();
    this.lockObj = new object();
    this.semaphore = new SemaphoreSlim(1, 1);
  }

  public void Dispose()
  {
    semaphore.Dispose();
  }

  public async Task RefreshHealthAsync(bool forceRefresh, CancellationToken cancellationToken = default)
  {
    // If cancellation fires while waiting, the exception is thrown before the try, so no release
    // happens for a wait that never succeeded.
    await semaphore.WaitAsync(cancellationToken);
    try
    {
      var agentData = await _agentData.GetDataAsync(cancellationToken);

      var activeConnectorConfigs = agentData.ConnectorConfigs.ToImmutableList();

      HealthCheckState[] pendingChecks;
      lock (lockObj)
      {
        // Rebuilds and reads the state map under the lock so RemoveStateForConnector cannot change
        // it mid-update.
        RefreshCheckStates(activeConnectorConfigs);

        pendingChecks = checksState
          .Where(kvp => IsCheckPending(forceRefresh, kvp.Value))
          .Select(kvp => kvp.Value)
          .ToArray();
      }

      // When nothing is due, the context keeps its previous results unchanged.
      if (pendingChecks.Length == 0)
      {
        return;
      }

      // Runs outside the lock because checks await I/O; each task writes only to its own state
      // object.
      await RunChecksAsync(pendingChecks, forceRefresh, cancellationToken);
      lock (lockObj)
      {
        UpdateHealthContext();
      }
    }
    finally
    {
      semaphore.Release();
    }
  }

  /// <summary>
  /// For a non-null tenantId, only connector entries whose config carries that tenant are removed,
  /// and agent entries, whose ConnectorConfig is null, are left alone.
  /// </summary>
  public void RemoveStateForConnector(string tenantId)
  {
    lock (lockObj)
    {
      // ToArray copies the matches first so the dictionary is not modified while it is being
      // enumerated.
      foreach (var removedCheck in checksState.Where(kvp => kvp.Value.ConnectorConfig?.TenantId == tenantId).ToArray())
      {
        var (key, _) = removedCheck;
        checksState.Remove(key);
      }
    }
  }

  /// <summary>
  /// Called with lockObj held. Connector results are grouped by tenant, so the entries
  /// "t1:CaltanorServerHealthCheck" and "t1:ConnectorHealthCheck" become one list under the key
  /// "t1".
  /// </summary>
  private void UpdateHealthContext()
  {
    var agentHealthCheckResults =
      checksState
        .Where(kvp => kvp.Value.HealthCheck is IAgentHealthCheck)
        .Select(kvp => kvp.Value.Result)
        .ToList();
    // Assigning a new list, instead of editing the old one, leaves unchanged any list a reader
    // already holds.
    _healthContext.AgentHealthCheckResults = agentHealthCheckResults;

    var connectorHealthCheckResults = new Dictionary<string, List<HealthCheckResult>>();
    foreach (var (_, state) in
             checksState.Where(kvp => kvp.Value.HealthCheck is IConnectorHealthCheck))
    {
      if (state.ConnectorConfig?.TenantId != null &&
          connectorHealthCheckResults.TryGetValue(state.ConnectorConfig.TenantId, out var existingResults))
      {
        existingResults.Add(state.Result);
      }
      else
      {
        connectorHealthCheckResults.Add(state.ConnectorConfig.TenantId, [state.Result]);
      }
    }

    _healthContext.ConnectorHealthCheckResults = connectorHealthCheckResults.ToDictionary(
      kvp => kvp.Key,
      kvp => (IReadOnlyList<HealthCheckResult>)kvp.Value);
  }

  /// <summary>
  /// Reconciles the map with the registered checks and the current connector configs: it creates
  /// missing entries, updates the config on existing connector entries, and deletes entries whose
  /// key is no longer produced, such as those of a removed connector. Existing entries keep their
  /// LastCheck and Result, so a rebuild does not by itself force a rerun.
  /// </summary>
  private void RefreshCheckStates(ImmutableList<ConnectorConfig> connectorConfigs)
  {
    var presentCheckKeys = new HashSet<string>();

    foreach (var check in _checks)
    {
      var checkName = check.GetType().Name;
      switch (check)
      {
        case IAgentHealthCheck:
          presentCheckKeys.Add(checkName);
          if (!checksState.ContainsKey(checkName))
          {
            checksState[checkName] = new HealthCheckState
            {
              HealthCheck = check
            };
          }

          break;
        case IConnectorHealthCheck:
        {
          foreach (var connectorConfig in connectorConfigs)
          {
            var checkKey = GetConnectorCheckKey(connectorConfig.TenantId, checkName);
            presentCheckKeys.Add(checkKey);
            if (checksState.TryGetValue(checkKey, out var state))
            {
              // Swapping in the current config lets changes such as Enabled reach the next run
              // without resetting the entry's timing.
              state.ConnectorConfig = connectorConfig;
            }
            else
            {
              checksState.Add(checkKey, new HealthCheckState
              {
                HealthCheck = check,
                ConnectorConfig = connectorConfig
              });
            }
          }

          break;
        }
        // A check that implements neither interface aborts the refresh; the exception leaves
        // RefreshHealthAsync after the semaphore is released.
        default:
          throw new InvalidOperationException("Unsupported health check type: " + check.GetType().Name);
      }
    }

    // Keys are copied before removal because the dictionary cannot change during enumeration.
    foreach (var key in checksState.Keys.Where(key => !presentCheckKeys.Contains(key)).ToArray())
    {
      checksState.Remove(key);
    }
  }

  /// <summary>
  /// Gets the earliest time a check is due to fire
  /// </summary>
  public TimeSpan GetNextJobDelay()
  {
    TimeSpan? next = null;
    DateTime now = DateTime.UtcNow;
    // Any entry that has never run, such as a newly created one, means a check is due immediately;
    // an empty map skips this and the loop, and ends up at zero as well.
    if (checksState.Any(c => c.Value.LastCheck == null))
    {
      //At least one check has not fired yet, so fire now
      return TimeSpan.Zero;
    }

    foreach (var (_, state) in checksState)
    {
      // Example: last run at 12:00:00 with a one-minute interval and now 12:00:40 gives a
      // 20-second wait, and the smallest wait across all entries wins.
      var nextFire = state.LastCheck + state.HealthCheck.Interval;
      var toWait = nextFire - now;
      if (next == null || toWait < next)
      {
        next = toWait;
      }
    }

    if (next == null)
    {
      return TimeSpan.Zero;
    }

    // Overdue entries produce negative waits, which are clamped to zero.
    if (next < TimeSpan.Zero)
    {
      return TimeSpan.Zero;
    }

    return next.Value;
  }

  /// <summary>
  /// A check is due when forced, when it has never run, or when strictly more than its Interval has
  /// passed; at exactly the interval it is not yet due.
  /// </summary>
  private static bool IsCheckPending(bool forceRefresh, HealthCheckState state)
  {
    if (forceRefresh)
    {
      return true;
    }

    if (state.LastCheck == null)
    {
      return true;
    }

    TimeSpan? timespanSinceLastCheck = state.LastCheck == null ? null : DateTime.UtcNow - state.LastCheck;

    var checkInterval = state.HealthCheck.Interval;
    if (timespanSinceLastCheck > checkInterval)
    {
      // The check is expired.
      return true;
    }

    return false;
  }

  /// <summary>
  /// Starts every pending check at once and waits for all of them; RunCheckAsync catches its own
  /// exceptions, so one failure does not affect the other results.
  /// </summary>
  private static async Task RunChecksAsync(HealthCheckState[] pendingChecks, bool forceRefresh,
    CancellationToken cancellationToken)
  {
    var tasks = pendingChecks.Select(c => RunCheckAsync(c, forceRefresh, cancellationToken));
    await Task.WhenAll(tasks);
  }

  /// <summary>
  /// Always leaves a result on the state: either the check's own status and message, or a CRITICAL
  /// result carrying the exception message.
  /// </summary>
  private static async Task RunCheckAsync(HealthCheckState state, bool forceRefresh,
    CancellationToken cancellationToken)
  {
    try
    {
      switch (state.HealthCheck)
      {
        case IAgentHealthCheck agentHealthCheck:
        {
          var (status, msg) = await agentHealthCheck.CheckHealthAsync(forceRefresh, cancellationToken);
          state.Result = new HealthCheckResult
          {
            StatusDto = status,
            Title = state.HealthCheck.JobTitle,
            Message = msg,
            HealthCheckType = state.HealthCheck.GetType()
          };
          break;
        }
        case IConnectorHealthCheck connectorHealthCheck:
        {
          if (state.ConnectorConfig == null)
          {
            throw new InvalidOperationException("ConnectorConfig is required for IConnectorHealthCheck.");
          }

          var (status, msg) =
            await connectorHealthCheck.CheckHealthAsync(state.ConnectorConfig, forceRefresh, cancellationToken);
          state.Result = new HealthCheckResult
          {
            StatusDto = status,
            Title = state.HealthCheck.JobTitle,
            Message = msg,
            HealthCheckType = state.HealthCheck.GetType()
          };
          break;
        }
        default:
          throw new InvalidOperationException("Unsupported health check type: " + state.HealthCheck.GetType().Name);
      }
    }
    catch (Exception e)
    {
      state.Result = new HealthCheckResult
      {
        StatusDto = HealthCheckStatusDto.CRITICAL,
        Title = state.HealthCheck.JobTitle,
        Message = "Unhandled error in health check: " + e.Message,
        HealthCheckType = state.HealthCheck.GetType()
      };
    }
    finally
    {
      // LastCheck is stamped even after a failure, so a failing check waits a full interval before
      // its next unforced run.
      state.LastCheck = DateTime.UtcNow;
    }
  }

  /// <summary>
  /// For example, tenant "t1" and check "CaltanorServerHealthCheck" give
  /// "t1:CaltanorServerHealthCheck".
  /// </summary>
  private static string GetConnectorCheckKey(string tenantId, string checkName)
  {
    return tenantId + ":" + checkName;
  }
}
