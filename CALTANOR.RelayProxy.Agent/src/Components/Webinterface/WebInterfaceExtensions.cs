/*
 * Chooses the TCP port the web interface listens on. Manual mode requires a configured port that
 * is currently free. Dynamic mode reuses the last dynamic port while it is free and otherwise asks
 * the OS for an ephemeral one. Availability is tested by briefly binding a listener on loopback.
 */
using System.Net;
using System.Net.Sockets;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

namespace CALTANOR.RelayProxy.Agent.Components.Webinterface;

public static class WebInterfaceExtensions
{
    private static readonly IPAddress listenAddress = IPAddress.Loopback;
    public static int GetBindingPort(this WebInterface webInterface)
    {
        switch (webInterface.PortMode)
        {
            case WebInterfacePortMode.MANUAL:
                if(webInterface.OverridePort == 0)
                    throw new ArgumentException("The manual port mode is enabled but no port was specified");
                if(!IsPortAvailable(webInterface.OverridePort))
                    throw new SocketException((int)SocketError.AddressAlreadyInUse);
                return webInterface.OverridePort;
            case WebInterfacePortMode.DYNAMIC:
                // Example: a CurrentDynamicPort of 0, or one that is taken, yields a fresh
                // OS-chosen port; a free 5123 is returned unchanged.
                if (webInterface.CurrentDynamicPort == 0)
                    return GetFreeTcpPort();
                if(!IsPortAvailable(webInterface.CurrentDynamicPort))
                    return GetFreeTcpPort();
                return webInterface.CurrentDynamicPort;
            default:
                throw new ArgumentOutOfRangeException(nameof(webInterface.PortMode));
        }
    }
    
    private static bool IsPortAvailable(int port)
    {
        try
        {
            using var listener = new TcpListener(listenAddress, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static int GetFreeTcpPort()
    {
        // Port 0 lets the OS pick a free port, which is read back from the bound endpoint before
        // the listener is released.
        using var listener = new TcpListener(listenAddress, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
