/*
 * Exposes the connector status that currently applies.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

public interface IConnectorStatusContext
{
    IConnectorStatus CurrentStatus { get; }
}
