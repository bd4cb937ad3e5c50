/*
 * Configures Kestrel to serve through a tunnel. It listens on a URI endpoint with HTTP/2 only,
 * lifts the request body size limit and caps concurrent streams per connection. It registers
 * TunnelConnectionListenerFactory as the connection listener factory, so Kestrel binds that
 * endpoint through it. Windows versions below 10 are rejected before anything is configured.
 */
using System.Runtime.InteropServices;
using CALTANOR.RelayProxy.Connector.Transport;

namespace CALTANOR.RelayProxy.Connector.Extensions;

public static class WebHostBuilderExtensions
{
    public static IWebHostBuilder UseTunnelTransport(this IWebHostBuilder hostBuilder, Uri uri,
        int maxActiveRequestsPerConnection = 100)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            && Environment.OSVersion.Version.Major < 10)
        {
            throw new PlatformNotSupportedException("Windows Server Versions below 2016 are not supported");
        }

        hostBuilder.ConfigureKestrel(options =>
        {
            var endpoint = new Microsoft.AspNetCore.Connections.UriEndPoint(uri);

            options.Limits.MaxRequestBodySize = null;
            options.Listen(endpoint, listenOptions =>
            {
                listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
            });

            options.ConfigureEndpointDefaults(lo =>
                lo.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2);

            // Each HTTP/2 stream carries one request, so this caps in-flight requests per tunnel
            // connection.
            options.Limits.Http2.MaxStreamsPerConnection = maxActiveRequestsPerConnection;
        });

        return hostBuilder.ConfigureServices(services =>
        {
            services.AddSingleton<Microsoft.AspNetCore.Connections.IConnectionListenerFactory,
                TunnelConnectionListenerFactory>();
        });
    }
}
