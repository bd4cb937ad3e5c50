using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Features;
using System.IO.Pipelines;
using System.Net;

namespace CALTANOR.RelayProxy.Connector.Transport;

/// <summary>
/// Decorator over a <see cref="ConnectionContext"/> that exposes a Task
/// completing once the connection is disposed, so the caller can wait for
/// the end of the connection's lifetime.
/// </summary>
internal class TrackLifetimeConnectionContext : ConnectionContext
{
    private ConnectionContext innerConnection;
    private readonly TaskCompletionSource executionTcs;

    public TrackLifetimeConnectionContext(ConnectionContext connection)
    {
        innerConnection = connection;
        // Awaiters of ExecutionTask resume asynchronously rather than inline on the thread calling
        // DisposeAsync, before the inner disposal has started.
        executionTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Completes when the connection is disposed through <see cref="DisposeAsync"/>.
    /// </summary>
    public Task ExecutionTask => executionTcs.Task;

    public override string ConnectionId { get => innerConnection.ConnectionId; set => innerConnection.ConnectionId = value; }

    public override IFeatureCollection Features => innerConnection.Features;

    public override IDictionary<object, object?> Items { get => innerConnection.Items; set => innerConnection.Items = value; }

    public override IDuplexPipe Transport { get => innerConnection.Transport; set => innerConnection.Transport = value; }

    public override EndPoint? LocalEndPoint { get => innerConnection.LocalEndPoint; set => innerConnection.LocalEndPoint = value; }

    public override EndPoint? RemoteEndPoint { get => innerConnection.RemoteEndPoint; set => innerConnection.RemoteEndPoint = value; }

    public override CancellationToken ConnectionClosed => innerConnection.ConnectionClosed;

    /// <summary>
    /// Aborting only forwards the call. ExecutionTask stays pending until DisposeAsync runs.
    /// </summary>
    public override void Abort() => innerConnection.Abort();

    public override void Abort(ConnectionAbortedException abortReason) => innerConnection.Abort(abortReason);

    public override ValueTask DisposeAsync()
    {
        // Completed before the inner connection is disposed, so waiters are released even if that
        // disposal throws. TrySetResult lets a repeated DisposeAsync call pass without throwing.
        executionTcs.TrySetResult();

        return innerConnection.DisposeAsync();
    }
}
