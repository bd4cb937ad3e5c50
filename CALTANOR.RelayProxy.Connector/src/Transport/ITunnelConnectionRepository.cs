/*
 * Tracks tunnel connections: adds and removes them, counts them, and disposes all of them
 * asynchronously.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Connections;

namespace CALTANOR.RelayProxy.Connector.Transport;

public interface ITunnelConnectionRepository
{
    void AddConnection(ConnectionContext connection);
    void RemoveConnection(ConnectionContext connection);
    int GetConnectionCount();
    ValueTask DisposeAllConnectionsAsync();
}
