/*
 * Checks that the agent can reach the download location of its latest published version. It first
 * asks the relay server at the configured base URL for the latest version record. It then sends a
 * HEAD request to that version's download URL with the same client. A failure talking to the relay
 * server, a missing record or a version not marked available each give Skipped, so only a failed
 * download probe gives Degraded.
 */
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using System.Text.Json;

using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;

public class AgentUpdateCheck(
    IHttpClientFactory httpClientFactory,
    IOptionsMonitor<AgentOptions> agentOptionsMonitor)
    : IAgentHealthCheck
{
    public TimeSpan Interval { get; } = TimeSpan.FromHours(4);

    public string JobTitle => "Agent Update-Server Check";

    public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        // CurrentValue is read on each run, so a changed relay base URL takes effect at the next
        // check.
        var relayBaseUrl = agentOptionsMonitor.CurrentValue.RelayBaseUrl;

        var client = httpClientFactory.CreateClient();

        LatestAgentVersionResponseDto? versionInfo;

        try
        {
            var baseUri = new Uri(relayBaseUrl);
            // The path starts with a slash, so it replaces any path in the base URL: a base whose
            // path is /sub/ still resolves to /api/v1/agent/version/latest on the same host.
            var latestVersionUri = new Uri(baseUri, "/api/v1/agent/version/latest");
            versionInfo = await client.GetFromJsonAsync(
                latestVersionUri,
                SharedJsonSerializerContext.Default.LatestAgentVersionResponseDto,
                cancellationToken);
        }
        catch (Exception ex) when (ex is RelayApiException or HttpRequestException or JsonException or TaskCanceledException { InnerException: TimeoutException })
        {
            // Only the filtered types reach this branch. A TaskCanceledException qualifies only
            // when it wraps a TimeoutException, which is how HttpClient reports its own timeout,
            // so cancellation through the token propagates instead.
            return (
                HealthCheckStatusDto.SKIPPED,
                $"This check has been skipped because communication with the relay server failed: {ex.Message}");
        }

        if (versionInfo?.LatestAgentVersion is null)
        {
            return (
                HealthCheckStatusDto.SKIPPED,
                "This check has been skipped because no Agent version information was found.");
        }

        if (versionInfo.LatestAgentVersion.Status != AgentVersionStatusDto.AVAILABLE)
        {
            return (
                HealthCheckStatusDto.SKIPPED,
                "This check has been skipped because the latest Agent version is currently not available.");
        }

        try
        {
            // HEAD asks only for headers, so the probe tests reachability without downloading the
            // package.
            var request = new HttpRequestMessage(HttpMethod.Head, versionInfo.LatestAgentVersion.DownloadUrl);
            var response = await client.SendAsync(request, cancellationToken);

            // A non-success status throws here, so it reaches the Degraded branch just as a
            // network failure or a timeout does.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException { InnerException: TimeoutException })
        {
            return (
                HealthCheckStatusDto.DEGRADED,
                $"The Agent is unable to reach the update-server on {versionInfo.LatestAgentVersion.DownloadUrl.Host}. Ensure the URL is reachable and not blocked by a firewall: {ex.Message} ");
        }

        return (HealthCheckStatusDto.HEALTHY, "The Agent is able to reach the update-server.");
    }
}
