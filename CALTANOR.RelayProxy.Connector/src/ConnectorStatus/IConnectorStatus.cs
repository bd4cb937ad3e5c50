/*
 * Describes a connector status as a title and a description.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

public interface IConnectorStatus
{
    string Title { get; }
    string Description { get; }
}
