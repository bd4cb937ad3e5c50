/*
 * Holds a single setting, the count of WebSocket connections.
 */
namespace CALTANOR.RelayProxy.Shared.DTO;
public class RemoteConnectorConfigurationDto
{
	public int WebSocketConnections { get; set; }
}
