/*
 * Status for a failure, with required title and description and an optional exception.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

public class ErrorStatus : IConnectorStatus
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public Exception? Exception { get; init; }
}
