/*
 * Holds a tenant's WebSocket connection count, which can be set only at initialization.
 */
namespace CALTANOR.RelayProxy.Shared.DTO.Tenant;

public class TenantConfigDto
{
	public int WebSocketConnections { get; init; }
}
