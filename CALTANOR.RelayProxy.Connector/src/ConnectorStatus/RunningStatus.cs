/*
 * Running status whose description calls the supplied count function on every read, so the
 * reported number of connections stays current.
 */
namespace CALTANOR.RelayProxy.Connector.ConnectorStatus;

public class RunningStatus : IConnectorStatus
{
    private readonly Func<int> getConnectionCount;

    public RunningStatus(Func<int> getConnectionCount)
    {
        this.getConnectionCount = getConnectionCount;
    }

    public string Title => "Running";
    public string Description => $"The connector is running and has established {getConnectionCount()} connections.";
}
