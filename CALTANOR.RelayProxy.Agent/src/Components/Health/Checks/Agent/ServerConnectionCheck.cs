/*
 * Probes the relay server at the configured base URL with a GET to the agent ping endpoint. It
 * reports Critical unless the server answers with a success status and a body of exactly pong.
 * Transport failures and HTTP timeouts are also Critical, while other exceptions, including
 * cancellation through the token, propagate to the caller.
 */
using CALTANOR.RelayProxy.Agent.Options;
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;

public class ServerConnectionCheck(
    IHttpClientFactory httpClientFactory,
    IOptionsMonitor<AgentOptions> agentOptionsMonitor)
    : IAgentHealthCheck
{
    public TimeSpan Interval { get; } = TimeSpan.FromMinutes(30);

    public string JobTitle => "Relay Server Connection";

    public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        var relayUrl = agentOptionsMonitor.CurrentValue.RelayBaseUrl;
        try
        {
            var client = httpClientFactory.CreateClient();
            // BaseAddress is set so that the relative ping path resolves against the configured
            // relay URL.
            client.BaseAddress = new Uri(relayUrl);
            var response = await client.GetAsync("/api/v1/agent/ping", cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                return (HealthCheckStatusDto.CRITICAL, $"Relay server responded with an error status code: {response.StatusCode}");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            // string.Equals with no comparison argument is ordinal and case-sensitive, so a body
            // of Pong, or of pong followed by a trailing newline, still counts as unexpected.
            if (!string.Equals(content, "pong"))
            {
                    return (
                        HealthCheckStatusDto.CRITICAL,
                        $"Unexpected response body from Relay server. Expected 'pong', got: {content}. Make sure no proxy is interfering with the request.");
            }

            return (HealthCheckStatusDto.HEALTHY, "Relay server is reachable.");
        }
        catch (Exception ex) when (ex is RelayApiException or HttpRequestException or TaskCanceledException { InnerException: TimeoutException })
        {
            return (
                HealthCheckStatusDto.CRITICAL,
                $"RelayProxy Server responded with an error: {ex.Message}. Please check your Firewall and ensure the Agent can connect to {relayUrl}.");
        }
    }
}
