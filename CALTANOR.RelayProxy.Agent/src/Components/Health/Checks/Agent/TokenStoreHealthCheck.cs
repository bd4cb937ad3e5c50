/*
 * Turns the token store's own health verdict into a status once a minute, with Healthy when
 * IsHealthyAsync returns true and Critical otherwise.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.Health.Checks.Agent;

/// <summary>
/// Depends only on the store's own health verdict. Anything other than true is reported Unhealthy.
/// </summary>
public class TokenStoreHealthCheck(ITokenStore tokenStore) : IAgentHealthCheck
{
    public TimeSpan Interval { get; } = TimeSpan.FromMinutes(1);

    public string JobTitle => "Token Store Health";

    public async Task<(HealthCheckStatusDto HealthCheckStatus, string Message)> CheckHealthAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        // An exception thrown by the store is not caught here, so it reaches the caller of this
        // check instead of becoming a Critical result.
        if (await tokenStore.IsHealthyAsync(cancellationToken))
        {
            return (HealthCheckStatusDto.HEALTHY, "Token store is healthy.");
        }

        return (HealthCheckStatusDto.CRITICAL, "Token store is not healthy. An unhealthy token store can result in the agent no longer being able to connect to the relay server. Please check the logs for errors.");

    }
}
