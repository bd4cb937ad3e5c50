using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Components.Telemetry;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace CALTANOR.RelayProxy.Agent.Components.Update;
/// <summary>
/// Queries the relay server for agent releases and downloads installers into the temp folder.
/// </summary>
public class AgentReleaseService
{
  private readonly AgentAuthClientFactory agentClientFactory;
  private readonly IHttpClientFactory clientFactory;
  private readonly ILogger<AgentReleaseService> logger;
  private readonly TelemetryLogStore telemetryLogStore;

  public AgentReleaseService(AgentAuthClientFactory agentClientFactory, IHttpClientFactory clientFactory, ILogger<AgentReleaseService> logger, TelemetryLogStore telemetryLogStore)
  {
    this.agentClientFactory = agentClientFactory;
    this.clientFactory = clientFactory;
    this.logger = logger;
    this.telemetryLogStore = telemetryLogStore;
  }

  /// <summary>
  /// Request the latest available agent update from the Relay Server.
  /// This is not the actual update but the latest version that is available for the agent.
  /// The returned version can be greater than the current agent version but they can
  /// also be equal.
  /// </summary>
  public async Task<AgentUpdateResponseDto> GetLatestAgentVersionAsync(CancellationToken cancellationToken = default)
  {
    var client = await agentClientFactory.CreateClientAsync(cancellationToken);
    // Sends the running agent version with the request.
    var response = await client.GetAsync($"/api/v1/agent/update?currentVersion={Constants.CurrentAgentVersion}", cancellationToken);

    response.EnsureSuccessStatusCode();

    // An empty JSON body (null) is reported as InvalidOperationException rather than returned.
    return await response.Content.ReadFromJsonAsync(SharedJsonSerializerContext.Default.AgentUpdateResponseDto, cancellationToken) ??
      throw new InvalidOperationException();
  }
  /// <summary>
  /// Download the agent installer for the given version if that version is currently available
  /// </summary>
  /// <param name="agentVersion">Specific version to download</param>
  /// <returns>Returns null if the version is unavailable. Returns the downloaded agent installer after a successful download.</returns>
  public async Task<AgentInstaller?> GetAgentInstallerAsync(AgentVersionDto agentVersion, CancellationToken cancellationToken = default)
  {
    // Only AVAILABLE versions are downloaded. Any other status returns null without touching the
    // disk.
    if (agentVersion.Status != AgentVersionStatusDto.AVAILABLE)
    {
      logger.LogWarning("Server provided an agent update but the target version is currently unavailable");
      return null;
    }

    return await DownloadAgentVersionAsync(agentVersion, cancellationToken);
  }

  private async Task<AgentInstaller?> DownloadAgentVersionAsync(AgentVersionDto agentVersion, CancellationToken cancellationToken)
  {
    // Download configuration

    var client = clientFactory.CreateClient();
    var tempDir = Path.Combine(Path.GetTempPath(), "CALTANOR_RelayProxy_Agent_Update");
    // One file per version inside a fixed directory shared by all update attempts.
    var installerPath = Path.Combine(tempDir, $"CALTANOR.RelayProxy.Agent.Setup-{agentVersion.Version}.exe");

    if (!Directory.Exists(tempDir))
    {
      Directory.CreateDirectory(tempDir);
    }

    // Removes an installer left behind by an earlier attempt before writing a new one.
    if (File.Exists(installerPath))
    {
      logger.LogInformation("An agent update installer already exists at {InstallerPath}, deleting it", installerPath);
      File.Delete(installerPath);
    }

    logger.LogInformation("Downloading agent update installer from {DownloadUrl}", agentVersion.DownloadUrl);

    try
    {
      await using var response = await client.GetStreamAsync(agentVersion.DownloadUrl, cancellationToken);

      await using var file = File.Create(installerPath);
      await response.CopyToAsync(file, cancellationToken);
      // Returned only after the stream has been copied in full.
      return new AgentInstaller
      {
        Version = agentVersion.Version.ToString(),
        InstallerPath = installerPath
      };
    }
    catch (HttpRequestException e)
    {
      logger.LogError(e, "Error while downloading agent update installer from {DownloadUrl}", agentVersion.DownloadUrl);
      // Also queued for telemetry, so the relay server learns of the failure on the next telemetry
      // send. Other exception types propagate without this entry.
      telemetryLogStore.Add(new TelemetryLogMessage()
      {
        Message = $"Unable to download agent installer from {agentVersion.DownloadUrl}, error: {e.Message}",
        Level = LogLevel.Error
      });
      // Rethrown, so the update cycle fails instead of reporting "unavailable" (null).
      throw;
    }
  }
}
