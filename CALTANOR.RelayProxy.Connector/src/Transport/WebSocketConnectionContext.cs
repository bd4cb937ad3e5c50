/*
 * Bridges a client WebSocket and two in-memory pipes: a receive loop copies the socket's bytes
 * into the input pipe that Kestrel reads, and a send loop copies what Kestrel writes into the
 * output pipe onto the socket. Both loops start in the constructor, so the connection is live as
 * soon as it exists. The end of the receive loop completes the input and fires ConnectionClosed.
 * Disposal completes the output, waits for the send loop and then closes the socket.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared.Extensions;
using CALTANOR.RelayProxy.Shared.Models;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http.Features;
using System.IO.Pipelines;
using System.Net.WebSockets;

namespace CALTANOR.RelayProxy.Connector.Transport;

/// <summary>
/// A tunnel connection: the bytes of a client WebSocket to the relay, exposed as the connection's
/// transport so that Kestrel serves HTTP/2 on it. The socket closing ends the connection.
/// </summary>
internal sealed class WebSocketConnectionContext : ConnectionContext
{
    private readonly WebSocket webSocket;
    private readonly Pipe input = new();
    private readonly Pipe output = new();
    private readonly CancellationTokenSource closedCts = new();
    private readonly Task sendTask;

    internal WebSocketConnectionContext(WebSocket webSocket)
    {
        this.webSocket = webSocket;
        // Kestrel gets only the input reader and the output writer; the other two ends belong to
        // the receive and send loops.
        Transport = new DuplexPipe(input.Reader, output.Writer);
        var stream = WebSocketStream.Create(webSocket, WebSocketMessageType.Binary);
        // The receive task is not kept because its end is reported through closedCts, while the
        // send task is kept because DisposeAsync must wait for it.
        _ = ReceiveAsync(stream);
        sendTask = SendAsync(stream);
    }

    /// <summary>
    /// Two targets with the same name make ToDictionary throw before any connection is tried. If
    /// the handshake fails, the socket is disposed and the original exception propagates.
    /// </summary>
    public static async ValueTask<WebSocketConnectionContext> ConnectAsync(Uri uri, string accessToken,
        ILocalConnectorConfigProvider configProvider, CancellationToken cancellationToken)
    {
        var config = await configProvider.GetConfigAsync(cancellationToken);
        var webSocket = new ClientWebSocket();
        webSocket.Options.SetRequestHeader("Authorization", $"Bearer {accessToken}");
        webSocket.Options.AddConnectorInformationHeaders(
            config.Targets.ToDictionary(t => t.Name, t => new ListeningTargetInfo { Type = t.Type }), config.AgentId);
        try
        {
            await webSocket.ConnectAsync(uri, cancellationToken);
        }
        catch
        {
            webSocket.Dispose();
            throw;
        }

        return new WebSocketConnectionContext(webSocket);
    }

    public override string ConnectionId { get; set; } = Guid.NewGuid().ToString("N");

    public override IFeatureCollection Features { get; } = new FeatureCollection();

    public override IDictionary<object, object?> Items { get; set; } = new Dictionary<object, object?>();

    public override IDuplexPipe Transport { get; set; }

    public override CancellationToken ConnectionClosed => closedCts.Token;

    public override void Abort(ConnectionAbortedException abortReason)
    {
        // Aborting the socket ends the copy loops, and cancelling the pending read also wakes a
        // send loop that is waiting for Kestrel to write something.
        webSocket.Abort();
        output.Reader.CancelPendingRead();
    }

    public override async ValueTask DisposeAsync()
    {
        // Whatever Kestrel wrote is sent before the socket is closed.
        await output.Writer.CompleteAsync();
        await sendTask;
        try
        {
            // The close frame is sent only in states that still allow sending, and a failing close
            // is swallowed so that Dispose is still reached.
            if (webSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }

        webSocket.Dispose();
    }

    private async Task ReceiveAsync(Stream stream)
    {
        try
        {
            await stream.CopyToAsync(input.Writer);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }

        // This runs both on a normal end of the stream and after a caught error, so Kestrel always
        // learns that no more bytes will come.
        await input.Writer.CompleteAsync();
        closedCts.Cancel();
    }

    private async Task SendAsync(Stream stream)
    {
        try
        {
            await output.Reader.CopyToAsync(stream);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }

        await output.Reader.CompleteAsync();
    }

    private sealed class DuplexPipe(PipeReader input, PipeWriter output) : IDuplexPipe
    {
        public PipeReader Input { get; } = input;
        public PipeWriter Output { get; } = output;
    }
}
