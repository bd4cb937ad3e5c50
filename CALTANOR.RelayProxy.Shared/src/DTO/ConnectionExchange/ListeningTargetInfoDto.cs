/*
 * Carries only a listening target's type, which is required both at construction and by
 * validation.
 */
using CALTANOR.RelayProxy.Shared.DTO;
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;

public class ListeningTargetInfoDto
{
	[Required]
	public required ConnectorTargetType Type { get; set; }
}
