/*
 * Checks on a configurable interval whether the relay server requires a newer agent and, if so,
 * downloads the installer and asks the supervisor process over IPC to install it. Each cycle stops
 * early unless the agent is authenticated and its settings report an active maintenance window, so
 * updates start only inside that window. The release service supplies the target version and the
 * local installer path. The supervisor's reply decides whether the request counts as accepted.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Options;
using static CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;
using CALTANOR.RelayProxy.Utils.RelayBackgroundJob;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.Update;

public class AgentUpdateJob : IRelayBackgroundJob<AgentUpdateJob>
{
  private readonly AgentReleaseService agentReleaseService;
  private readonly ILogger<AgentUpdateJob> logger;
  private readonly TimeProvider timeProvider;
  private readonly SupervisorIpcServiceClient supervisorClient;
  private readonly IDataRepository<AgentData> agentDataRepository;
  private readonly IOptionsMonitor<AgentOptions> optionsMonitor;

  public AgentUpdateJob(
    AgentReleaseService agentReleaseService,
    ILogger<AgentUpdateJob> logger,
    TimeProvider timeProvider,
    SupervisorIpcServiceClient supervisorClient,
    IDataRepository<AgentData> agentDataRepository,
    IOptionsMonitor<AgentOptions> optionsMonitor)
  {
    this.agentReleaseService = agentReleaseService;
    this.logger = logger;
    this.timeProvider = timeProvider;
    this.supervisorClient = supervisorClient;
    this.agentDataRepository = agentDataRepository;
    this.optionsMonitor = optionsMonitor;
  }


  /// <summary>
  /// Returns the current options value at each read, so a changed check interval is picked up
  /// without rebuilding the job.
  /// </summary>
  public TimeSpan Delay => optionsMonitor.CurrentValue.AgentUpdateCheckInterval;

  public async Task RunCycleAsync(IServiceScope sc, CancellationToken cancellationToken)
  {
    var data = await agentDataRepository.GetDataAsync(cancellationToken);

    if (!data.IsAgentAuthenticated(timeProvider))
    {
      logger.LogTrace("Agent is currently not authenticated, skipping agent update check");
      return;
    }

    if (!data.AgentSettings.IsMaintenanceWindow(timeProvider))
    {
      logger.LogTrace("Skipping agent update check since the maintenance windows is not active");
      return;
    }

    // Non-success responses throw from here and end the cycle without touching the installer.
    var response = await agentReleaseService.GetLatestAgentVersionAsync(cancellationToken);

    // The server can report the current version as the latest, in which case no update is required
    // and the cycle ends.
    if (!response.UpdateRequired)
    {
      return;
    }

    if (response.TargetVersion == null)
    {
      // An update without a target version is treated as a server fault and thrown out of the
      // cycle.
      throw new InvalidOperationException("Latest version should not be null when update is required");
    }

    var agentInstaller = await agentReleaseService.GetAgentInstallerAsync(response.TargetVersion, cancellationToken);

    // Null means the target version is not marked available; GetAgentInstallerAsync has already
    // logged a warning.
    if (agentInstaller == null)
    {
      return;
    }

    // The supervisor performs the installation; this job only passes the downloaded installer and
    // reads the reply.
    var updateResult = await supervisorClient.InstallAgentVersionAsync(agentInstaller);

    // A refused request is only logged; a later cycle inside the window repeats the check and
    // downloads the installer again.
    if (!updateResult.Success)
    {
      logger.LogError("Supervisor responded with an error to the update request: {Error}", updateResult.Error);
      return;
    }

    logger.LogInformation("Supervisor accepted the update request");
  }
}
