/*
 * Keeps the list of open tunnel connections shared by the listener and its running status, and
 * takes one lock for every read and change. DisposeAllConnectionsAsync, which DisposeAsync also
 * runs, takes a snapshot of the list and empties it under the lock. It then disposes the snapshot
 * concurrently outside the lock, so no disposal runs while the lock is held.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Connections;
using System.Linq;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Connector.Transport;

internal sealed class TunnelConnectionRepository: IAsyncDisposable, ITunnelConnectionRepository
{
    private readonly List<ConnectionContext> connections = [];
    private readonly object lockObject = new();
    
    public async ValueTask DisposeAsync() 
    {
        await DisposeAllConnectionsAsync();
    }

    public void AddConnection(ConnectionContext connection)
    {
        lock (lockObject) {
            connections.Add(connection);
        }
    }
    
    public void RemoveConnection(ConnectionContext connection)
    {
        lock (lockObject) {
            // Removing a connection that is not in the list does nothing.
            connections.Remove(connection);
        }
    }
    
    public int GetConnectionCount()
    {
        lock (lockObject) {
            return connections.Count;
        }
    }
    
    public async ValueTask DisposeAllConnectionsAsync() {
        var disposeTasks = new List<Task>();
        
        List<ConnectionContext> connectionsToDispose;
        lock (lockObject) {
            connectionsToDispose = connections.ToList();
            connections.Clear();  // Clear connections to avoid double disposal.
        }
        
        foreach (var connection in connectionsToDispose) {
            disposeTasks.Add(connection.DisposeAsync().AsTask());
        }
        
        await Task.WhenAll(disposeTasks);
    }
}
