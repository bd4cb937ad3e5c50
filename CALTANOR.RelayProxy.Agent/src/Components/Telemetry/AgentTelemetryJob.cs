/*
 * Periodically gathers host details, buffered agent logs, changed health-check results and
 * per-connector status, then posts them as one JSON request to the relay server's telemetry
 * endpoint. Each cycle drains TelemetryLogStore into the job state, so logs carry over between
 * cycles until a send succeeds. The last health checks sent are also kept in that state so repeats
 * are not sent. Collection runs before sending, and server telemetry for connectors with a server
 * target is gathered concurrently. Disposal flushes pending logs with one final, time-limited
 * cycle.
 */
using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Health;
using CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CALTANOR.RelayProxy.Agent.Components.Telemetry;

public class AgentTelemetryJob : IRelayBackgroundJob<AgentTelemetryJob>, IAsyncDisposable
{
  /// <summary>
  /// Cap on logs buffered in the job state; when sends keep failing and more pile up, the oldest
  /// are dropped first.
  /// </summary>
  private const int MAX_LOGS_COUNT = 300;

  private readonly IOptionsMonitor<AgentOptions> optionsMonitor;
  private readonly ConnectorController connectorController;
  private readonly IDataRepository<AgentData> agentDataStore;
  private readonly TelemetryLogStore telemetryLogStore;
  private readonly HealthContext healthContext;
  private readonly ILogger<AgentTelemetryJob> logger;
  /// <summary>
  /// Holds the AgentTelemetryJobState shared by every cycle: unsent logs and the health checks last
  /// put into a request.
  /// </summary>
  private readonly IRelayJobContext<AgentTelemetryJob, AgentTelemetryJobState> relayJobContext;
  private readonly AgentAuthClientFactory clientFactory;
  private readonly IServiceProvider serviceProvider;

  public AgentTelemetryJob(
    IOptionsMonitor<AgentOptions> optionsMonitor,
    ConnectorController connectorController,
    IDataRepository<AgentData> agentDataStore,
    TelemetryLogStore telemetryLogStore,
    HealthContext healthContext,
    ILogger<AgentTelemetryJob> logger,
    IRelayJobContext<AgentTelemetryJob, AgentTelemetryJobState> relayJobContext,
    AgentAuthClientFactory clientFactory,
    IServiceProvider serviceProvider)
  {
    this.optionsMonitor = optionsMonitor;
    this.connectorController = connectorController;
    this.agentDataStore = agentDataStore;
    this.telemetryLogStore = telemetryLogStore;
    this.healthContext = healthContext;
    this.logger = logger;
    this.relayJobContext = relayJobContext;
    this.clientFactory = clientFactory;
    this.serviceProvider = serviceProvider;
  }

  /// <summary>
  /// Returns the current options value at each read instead of a value captured at construction.
  /// </summary>
  public TimeSpan Delay => optionsMonitor.CurrentValue.TelemetrySendInterval;

  public async ValueTask DisposeAsync()
  {
    // Send the latest logs on dispose to avoid missing very recent logs which
    // may be helpful to troubleshoot unexpected shutdowns
    var logs = telemetryLogStore.TakeLogs();

    if (logs.Length > 0)
    {
      relayJobContext.State.AgentLogs.AddRange(logs);
    }

    // Nothing is sent when no logs are pending, even if health checks changed; otherwise a single
    // cycle runs in a scope of its own.
    if (relayJobContext.State.AgentLogs.Count == 0)
    {
      return;
    }

    using var scope = serviceProvider.CreateScope();
    // The final cycle's awaited calls are cancelled after five seconds, which bounds how long
    // disposal waits on the server.
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    await RunCycleAsync(scope, cts.Token);
  }

  public async Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken)
  {
    // Drains the shared store so logs written since the last cycle join any that are still unsent.
    relayJobContext.State.AgentLogs.AddRange(telemetryLogStore.TakeLogs());

    if (relayJobContext.State.AgentLogs.Count > MAX_LOGS_COUNT)
    {
      // Removes from the front, which holds the oldest entries: with 350 buffered and a cap of
      // 300, the first 50 are removed.
      relayJobContext.State.AgentLogs.RemoveRange(0, relayJobContext.State.AgentLogs.Count - MAX_LOGS_COUNT);
    }

    var data = await agentDataStore.GetDataAsync(cancellationToken);

    // Without credentials the cycle stops before collecting, but the drained logs stay in the
    // state for a later cycle.
    if (data.AgentCredentials == null)
    {
      logger.LogTrace("Agent is currently not authenticated, skipping telemetry collection cycle");
      return;
    }

    // Captured before collection because CollectTelemetryAsync may replace PreviousHealthChecks
    // with the current results.
    var sentHealthChecks = relayJobContext.State.PreviousHealthChecks;
    var telemetryRequestData = await CollectTelemetryAsync(cancellationToken);

    try
    {
      // A non-success status also lands in the catch below, because SendTelemetryAsync calls
      // EnsureSuccessStatusCode, which throws HttpRequestException.
      await SendTelemetryAsync(telemetryRequestData, cancellationToken);
    }
    catch (HttpRequestException httpex)
    {
      logger.LogWarning(httpex, "Unable to send telemetry to the relay server, check your network connection or firewall settings");
      // Kept for the next cycle: the logs and the health checks that did not reach the server.
      relayJobContext.State.PreviousHealthChecks = sentHealthChecks;
      return;
    }

    // Cleared only after the server accepted the request; messages added to the store in the
    // meantime are still there for the next cycle.
    relayJobContext.State.AgentLogs.Clear();
  }

  /// <summary>
  /// Collects various telemetry data about the agent and the connectors
  /// </summary>
  /// <returns>Telemetry information about the agent</returns>
  private async Task<AgentTelemetryRequestDto> CollectTelemetryAsync(CancellationToken cancellationToken)
  {
    var connectors = await connectorController.GetAllConnectorsAsync(cancellationToken);

    // Logs is a snapshot copy of the buffered list, which RunCycleAsync clears only after a
    // successful send.
    var telemetryRequestData = new AgentTelemetryRequestDto
    {
      OperatingSystem = RuntimeInformation.OSDescription,
      CpuArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
      DotNetVersion = Environment.Version.ToString(),
      ConnectorVersion = Assembly.GetAssembly(typeof(AgentTelemetryJob))?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown",
      Hostname = Environment.MachineName,
      Logs = relayJobContext.State.AgentLogs.ToArray()
    };

    // Health checks are attached only when some exist and they differ, element by element through
    // SequenceEqual, from the last set recorded; otherwise the request field is left unset.
    if (healthContext.AgentHealthCheckResults.Count > 0 &&
       !relayJobContext.State.PreviousHealthChecks.SequenceEqual(healthContext.AgentHealthCheckResults))
    {
      // Save the health checks to job context to avoid sending duplicate health check data; a
      // failed send restores the previous ones
      relayJobContext.State.PreviousHealthChecks = healthContext.AgentHealthCheckResults;
      telemetryRequestData.AgentHealthChecks = relayJobContext.State.PreviousHealthChecks;
    }

    var tasks = new List<Task>();

    foreach (var connector in connectors)
    {
      // One entry per connector, marked running only when its status is RUNNING, whether or not it
      // has a server target.
      var connectorInfo = new ConnectorProcessTelemetryDto()
      {
        TenantId = connector.Config.TenantId,
        IsRunning = connector.Info.Status == ConnectorStatus.RUNNING
      };

      telemetryRequestData.ConnectorProcesses.Add(connectorInfo);

      if (connector.Config.CaltanorServerTarget != null)
      {
        // Started without awaiting, so server telemetry for all targets is collected concurrently,
        // each task filling its own connectorInfo.
        tasks.Add(CollectCaltanorServerTelemetryAsync(connectorInfo, connector.Config, cancellationToken));
      }
    }

    // Errors raised inside the try of CollectCaltanorServerTelemetryAsync are logged and swallowed
    // there, so one unreachable server only leaves its own entry without server telemetry.
    await Task.WhenAll(tasks);

    return telemetryRequestData;
  }

  private async Task SendTelemetryAsync(AgentTelemetryRequestDto telemetryRequestData, CancellationToken cancellationToken)
  {
    logger.LogDebug("Sending telemetry to Server");
    // The authenticated client is only requested here after RunCycleAsync has confirmed that
    // credentials exist.
    var client = await clientFactory.CreateClientAsync(cancellationToken);
    var response = await client.PostAsJsonAsync("/api/v1/agent/telemetry", telemetryRequestData, cancellationToken);
    response.EnsureSuccessStatusCode();
  }

  /// <summary>
  /// Fills CaltanorServerTelemetry for one connector; on an error it logs and returns, leaving that
  /// property unchanged.
  /// </summary>
  private async Task CollectCaltanorServerTelemetryAsync(ConnectorProcessTelemetryDto connectorTelemetry, ConnectorConfig config, CancellationToken cancellationToken)
  {
    // Repeats the caller's null check so the target can be dereferenced below.
    if (config.CaltanorServerTarget == null)
    {
      return;
    }

    logger.LogDebug("Collecting information about CALTANOR Server target {CaltanorServerTarget} from {WebConsoleUri}", config.TenantId, config.CaltanorServerTarget.WebConsoleUri);
    // The server client is resolved within this scope, which is disposed when the method returns.
    using var scope = serviceProvider.CreateScope();

    var serverClient = scope.ServiceProvider.GetRequiredService<ICaltanorServerClient>();

    try
    {
      // A malformed WebConsoleUri makes the Uri constructor throw inside the try, so it is logged
      // like any other collection failure.
      connectorTelemetry.CaltanorServerTelemetry = await serverClient.CollectServerTelemetry(new Uri(config.CaltanorServerTarget.WebConsoleUri), false, cancellationToken);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Unexpected error while collecting CALTANOR Server telemetry for Connector {Connector} from {WebConsole}", config.TenantId, config.CaltanorServerTarget.WebConsoleUri);
    }
  }
}
