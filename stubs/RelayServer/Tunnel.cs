// Stand-in for the cloud relay server (not part of this repository): one connector's WebSocket
// tunnel, on which the connector's Kestrel serves HTTP/2.
using System.Net;
using CALTANOR.RelayProxy.Shared.Models;

namespace CALTANOR.RelayProxy.Stubs.RelayServer;

public sealed class Tunnel : IDisposable
{
    private Stream? stream;

    public Tunnel(Stream stream, ConnectorInformation info)
    {
        this.stream = stream;
        Info = info;
        // The tunnel is one HTTP/2 connection: the handler opens it once, on the socket's stream,
        // and sends every request on it.
        Invoker = new HttpMessageInvoker(new SocketsHttpHandler
        {
            ConnectCallback = (_, _) => ValueTask.FromResult(Interlocked.Exchange(ref this.stream, null) ?? throw new IOException("The tunnel is closed")),
            UseProxy = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            EnableMultipleHttp2Connections = false
        });
    }

    public ConnectorInformation Info { get; }

    public HttpMessageInvoker Invoker { get; }

    public void Dispose() => Invoker.Dispose();
}
