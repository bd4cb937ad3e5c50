/*
 * Carries one tenant's connection summary (id, display name, total count, per-instance counts and
 * connector details), and every member must be set in the object initializer.
 */
using System.Collections.Generic;

namespace CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;

public class TenantConnectionDto
{
	public required string TenantId { get; init; }
	public required string DisplayName { get; init; }
	public required int ConnectionCount { get; init; }
	/// <summary>
	/// Number of connections per relay instance.
	/// </summary>
	public required IReadOnlyDictionary<string, int> ConnectionsPerInstance { get; init; }
	public required List<ConnectorInformationDto> Connectors { get; init; }
}
