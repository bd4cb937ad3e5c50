/*
 * Describes one established connection: its id, when it was set up in UTC, the instance IP and
 * hostname that hold it, its listening targets keyed by string, and an optional agent id.
 */
using CALTANOR.RelayProxy.Shared.Models;
using System;
using System.Collections.Generic;

namespace CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;

public class ConnectionInformationDto
{
	public required string ConnectionId { get; init; }
	public required DateTime EstablishedAtUtc { get; init; }
	public required string InstanceIp { get; init; }
	public required string InstanceHostname { get; init; }

	public Dictionary<string, ListeningTargetInfoDto> Targets { get; init; } = [];

	public string? AgentId { get; init; }
}
