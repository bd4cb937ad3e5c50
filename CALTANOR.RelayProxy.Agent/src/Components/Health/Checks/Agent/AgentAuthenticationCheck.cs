/*
 * Reports whether the agent holds a usable authentication to the relay server, in two stages: a
 * check on the stored agent data, then a token validation that uses the auth client factory. No
 * stored authentication gives Skipped, a validated token gives Healthy, an unreachable server
 * gives Skipped, and any other outcome gives Degraded.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;

public class AgentAuthenticationCheck(
    IDataRepository<AgentData> agentData,
    AgentAuthClientFactory clientFactory,
    TimeProvider timeProvider)
    : IAgentHealthCheck
{
    public TimeSpan Interval { get; } = TimeSpan.FromHours(2);

    public string JobTitle => "Agent Authentication Check";

    public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        var currentData = await agentData.GetDataAsync(cancellationToken);
        // This check runs without the client factory, so an agent that was never set up reports
        // Skipped before any remote validation is tried.
        if (!currentData.IsAgentAuthenticated(timeProvider))
        {
            return (
                HealthCheckStatusDto.SKIPPED,
                "Agent is currently not authenticated. Please add your first connector to authenticate the agent.");
        }

        try
        {
            if (await currentData.IsAgentTokenValidAsync(clientFactory, timeProvider, cancellationToken))
            {
                return (
                    HealthCheckStatusDto.HEALTHY,
                    "Agent is authenticated and token is valid.");
            }
        }
        catch (HttpRequestException)
        {
            return (
                HealthCheckStatusDto.SKIPPED,
                "This check has been skipped because the Relay Server is unreachable. Please check your network connection and try again.");
        }

        // Reached when the validation returns false, so a token the server rejects is Degraded
        // rather than Skipped.
        return (
            HealthCheckStatusDto.DEGRADED,
            "Agent token is invalid. Please re-add a connector with a One-Time-Token to re-authenticate the agent.");
    }
}
