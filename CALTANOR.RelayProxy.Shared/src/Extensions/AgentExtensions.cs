/*
 * Derives agent state two independent ways: IsConnected from the LastSeenUtc timestamp, and
 * GetStatus from the IsOnline flag.
 */
using System;
using CALTANOR.RelayProxy.Shared.DTO.Agent;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class AgentExtensions
{
	public static bool IsConnected(this AgentDto agent)
	{
		return IsAgentConnected(agent.LastSeenUtc);
	}

	public static string GetStatus(this AgentDto agent)
	{
		if (!agent.IsOnline)
		{
			return "Offline";
		}

		return "Online";
	}

	/// <summary>
	/// Null means the agent was never seen. Seen 4 minutes ago gives true, while exactly 5 or more
	/// minutes gives false.
	/// </summary>
	public static bool IsAgentConnected(DateTime? lastSeenUtc)
	{
		if (lastSeenUtc is null) return false;

		var timeSinceLastSeen = DateTime.UtcNow - lastSeenUtc;
		return timeSinceLastSeen < TimeSpan.FromMinutes(5);
	}
}
