/*
 * Extension methods that decide whether the agent still holds usable credentials and whether local
 * time lies inside the configured update window. IsAgentTokenValidAsync runs the offline
 * IsAgentAuthenticated check first. Only if that passes does it make a request through
 * AgentAuthClientFactory, which may refresh and save tokens along the way. IsMaintenanceWindow is
 * a pure time comparison against the AgentUpdate settings.
 */
using System.Net;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Components.ServerCommunication;
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Extensions;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence;

public static class AgentDataExtensions
{
    /// <summary>
    /// Checks whether the agent token is potentially valid, by first checking local time against token again, and then querying the server
    /// </summary>
    public static async Task<bool> IsAgentTokenValidAsync(this AgentData agentData,
        AgentAuthClientFactory clientFactory,
        TimeProvider timeProvider, CancellationToken cancellationToken = default)
    {
        // Checked first so an agent with no stored credentials or an expired refresh token gets
        // false without any network call.
        if (!agentData.IsAgentAuthenticated(timeProvider))
            return false;
        try
        {
            var client = await clientFactory.CreateClientAsync(cancellationToken);
            var res = await client.GetAsync("/api/v1/agent/info", cancellationToken);
            // Only 401 counts as invalid; any other status code, including server errors, still
            // yields true.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                return false;
        }
        catch (RelayAuthenticationException)
        {
            // Raised by the token refresh when the token endpoint answers 401; exceptions of other
            // types propagate to the caller.
            return false;
        }

        return true;
    }

    public static bool IsAgentAuthenticated(this AgentData agentData, TimeProvider timeProvider)
    {
        if (agentData.AgentCredentials == null)
            return false;
        if (agentData.AgentCredentials.RefreshTokenExpired(timeProvider))
            return false;
        return true;
    }
    
    /// <summary>
    /// Both bounds are inclusive and taken on today's local date.
    /// </summary>
    public static bool IsMaintenanceWindow(this AgentSettings agentSettings, TimeProvider timeProvider)
    {
        var nowLocal = timeProvider.GetLocalNow();
        
        var startLocal = nowLocal.Date + agentSettings.AgentUpdate.UpdateWindowsStart.ToTimeSpan();
        var stopLocal = nowLocal.Date + agentSettings.AgentUpdate.UpdateWindowStop.ToTimeSpan();
        // A start later than the stop means the window wraps past midnight, e.g. 22:00 to 02:00:
        // at 23:30 the first test holds, at 01:00 the second does, and at 12:00 neither holds and
        // the plain range check below fails too.
        if (agentSettings.AgentUpdate.UpdateWindowsStart > agentSettings.AgentUpdate.UpdateWindowStop)
        {
            if (nowLocal.DateTime >= startLocal || nowLocal.DateTime <= stopLocal)
            {
                return true;
            }
        }

        if (nowLocal.DateTime >= startLocal && nowLocal.DateTime <= stopLocal)
        {
            return true;
        }
        
        return false;
    }
}
