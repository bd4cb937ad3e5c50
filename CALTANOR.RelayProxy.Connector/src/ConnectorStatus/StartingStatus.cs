/*
 * Fixed title and description reported while the connector is starting up.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

public class StartingStatus : IConnectorStatus
{
    public string Title => "Starting";
    public string Description => "The connector is starting up and initializing connections.";
}
