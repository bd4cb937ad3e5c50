/*
 * Pairs a required tenant with its agents. Agents defaults to an empty sequence when it is not
 * set.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CALTANOR.RelayProxy.Shared.DTO.Agent;

namespace CALTANOR.RelayProxy.Shared.DTO.Tenant;

public class TenantAgentsDto
{
	[Required]
	public required TenantDto Tenant { get; init; }
	public IEnumerable<AgentDto> Agents { get; init; } = [];
}
