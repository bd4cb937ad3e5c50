/*
 * Reports the health of the server that a connector targets by asking a scoped client for server
 * telemetry, then mapping the reported server status to a health status and a readable message.
 * Disabled connectors, and connectors without a server target, are skipped before any client is
 * resolved. Any exception becomes a CRITICAL result carrying the exception's message, including
 * one thrown for a status the switch does not list.
 */
using CALTANOR.RelayProxy.Agent.Components.CaltanorServer;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Connector;

public class CaltanorServerHealthCheck : IConnectorHealthCheck
{
  private readonly IServiceProvider _serviceProvider;

  public CaltanorServerHealthCheck(IServiceProvider serviceProvider)
  {
    this._serviceProvider = serviceProvider;
  }

  /// <summary>
  /// HealthCheckService compares this against the time since the last run to decide when the check
  /// is due again.
  /// </summary>
  public TimeSpan Interval => TimeSpan.FromMinutes(1);

  public string JobTitle => "CALTANOR Server Health Check";

  public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(ConnectorConfig config,
    bool forceRefresh,
    CancellationToken cancellationToken = default)
  {
    try
    {
      if (!config.Enabled)
      {
        return (HealthCheckStatusDto.SKIPPED, "This check has been skipped because the connector is not running");
      }

      if (config.CaltanorServerTarget == null)
      {
        return (HealthCheckStatusDto.SKIPPED, "No CALTANOR Server configured, skipping check.");
      }

      // A fresh scope lets this check obtain the client however the client is registered, and the
      // scope is disposed when the method returns.
      using var scope = _serviceProvider.CreateScope();
      var caltanorServerClient = scope.ServiceProvider.GetRequiredService<ICaltanorServerClient>();

      // new Uri throws on a malformed WebConsoleUri, and the catch below turns that into a
      // CRITICAL result.
      var telemetry = await caltanorServerClient.CollectServerTelemetry(new Uri(config.CaltanorServerTarget.WebConsoleUri),
        forceRefresh,
        cancellationToken);

      // STARTING maps to HEALTHY and WEB_CONSOLE_NOT_SUPPORTED maps to SKIPPED; any other value
      // throws and the catch reports it as CRITICAL.
      return telemetry.ServerStatus switch
      {
        CaltanorServerStatusDto.NOT_RESPONDING => (
          HealthCheckStatusDto.CRITICAL, "CALTANOR Server is not responding. Ensure the WebConsole URL " + config.CaltanorServerTarget.WebConsoleUri + " is correct and no Firewall is blocking the request."),
        CaltanorServerStatusDto.STARTING => (
          HealthCheckStatusDto.HEALTHY, "CALTANOR Server is starting up. Check again in a few minutes."),
        CaltanorServerStatusDto.UNHEALTHY => (HealthCheckStatusDto.CRITICAL,
          "CALTANOR Server is responding but is in an unhealthy state. Please check the logs of the CALTANOR Server for errors."),
        CaltanorServerStatusDto.FULLY_STARTED => (HealthCheckStatusDto.HEALTHY,
          "CALTANOR Server is fully started and healthy."),
        CaltanorServerStatusDto.WEB_CONSOLE_NOT_SUPPORTED => (
          HealthCheckStatusDto.SKIPPED, "Version of CALTANOR Server does not support telemetry collection and health checks."),
        _ => throw new ArgumentOutOfRangeException(nameof(CaltanorServerStatusDto))
      };
    }
    catch (Exception e)
    {
      return (HealthCheckStatusDto.CRITICAL, "An unexpected error occurred during this check: " + e.Message);
    }
  }
}
