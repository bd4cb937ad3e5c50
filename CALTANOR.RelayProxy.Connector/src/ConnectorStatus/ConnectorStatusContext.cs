/*
 * Holds the connector's mutable current status, which begins as StartingStatus.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

internal class ConnectorStatusContext : IConnectorStatusContext
{
    public IConnectorStatus CurrentStatus { get; set; } = new StartingStatus();
}
