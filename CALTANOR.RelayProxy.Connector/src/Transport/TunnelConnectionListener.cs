/*
 * Supplies connections to ASP.NET Core by dialing out over WebSockets to the endpoint named in the
 * discovery document, rather than accepting inbound sockets. A semaphore sized from the remote
 * configuration caps how many tunnels are open at once. AcceptAsync takes a permit before
 * connecting, and a background tracker returns it when that connection finishes, so each permit
 * follows one live connection. Failed attempts are retried after a random delay from local
 * configuration while the shared status context shows the error, and a success switches the status
 * back to running. UnbindAsync and DisposeAsync end pending accepts through the shared close
 * token.
 */
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Connector.Exceptions;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Connector.Options;
using CALTANOR.RelayProxy.Shared.DTO;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;
using System.Net;

namespace CALTANOR.RelayProxy.Connector.Transport;

internal partial class TunnelConnectionListener : IConnectionListener
{
    /// <summary>
    /// Cancelled by UnbindAsync and linked into every AcceptAsync token, so an unbind stops the
    /// waits, retries and delays already in progress.
    /// </summary>
    private readonly CancellationTokenSource closeCts = new();
    private readonly SemaphoreSlim connectionLock;
    private readonly ITunnelConnectionRepository connectionRepository;
    private readonly IDiscoveryProvider discoveryProvider;
    private readonly ILocalConnectorConfigProvider localConnectorConfigProvider;
    private readonly ILogger logger;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly ConnectorStatusContext statusContext;
    private readonly RunningStatus runningStatus;

    public TunnelConnectionListener(ILocalConnectorConfigProvider localConnectorConfigProvider,
        UriEndPoint endpoint, IDiscoveryProvider discoveryProvider, IAccessTokenProvider tokenProvider,
        RemoteConnectorConfigurationDto remoteConfig, ITunnelConnectionRepository connectionRepository,
        ConnectorStatusContext statusContext,
        ILogger<TunnelConnectionListener> logger)
    {
        this.localConnectorConfigProvider = localConnectorConfigProvider;
        this.discoveryProvider = discoveryProvider;
        this.tokenProvider = tokenProvider;
        this.connectionRepository = connectionRepository;
        this.logger = logger;
        // The number of permits equals the remote WebSocketConnections value: with 4, four
        // accepted connections may be open, and a fifth AcceptAsync waits until one of them
        // closes.
        connectionLock = new SemaphoreSlim(remoteConfig.WebSocketConnections);
        EndPoint = endpoint;
        this.statusContext = statusContext;
        // RunningStatus gets the repository's count method rather than a number, so it can read
        // how many connections are open at the time it asks.
        this.runningStatus = new RunningStatus(this.connectionRepository.GetConnectionCount);
    }

    public EndPoint EndPoint { get; }

    /// <summary>
    /// The dialer used by AcceptAsync, settable within the assembly so another connect routine can
    /// replace the WebSocket one.
    /// </summary>
    internal ConnectAsyncDelegate ConnectAsync { get; set; } = WebSocketConnectionContext.ConnectAsync;

    public async ValueTask<ConnectionContext?> AcceptAsync(CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            // Either the caller's token or the close token cancels this linked token, and the
            // source is disposed when AcceptAsync returns.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(closeCts.Token, cancellationToken);
            cancellationToken = linkedTokenSource.Token;

            // The permit taken here is given back only by TrackConnectionAsync, once this
            // attempt's connection has closed.
            await connectionLock.WaitAsync(cancellationToken);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var document = await discoveryProvider.GetDiscoveryDocumentAsync(cancellationToken);
                    // The cached token is used here (overrideCache is false).
                    var accessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken, overrideCache: false);
                        
                    Log.EstablishingNewWebSocketConnection(logger, document.WebSocketEndpointV1.ToString());

                    var webSocketConnection = await ConnectAsync(
                        document.WebSocketEndpointV1,
                        accessToken,
                        localConnectorConfigProvider,
                        cancellationToken
                    );

                    // The wrapper exposes ExecutionTask, which TrackConnectionAsync awaits; the
                    // connection is added before tracking starts, so its removal always comes
                    // after the add.
                    var connection = new TrackLifetimeConnectionContext(webSocketConnection);
                    connectionRepository.AddConnection(connection);
                    _ = Task.Run(() => TrackConnectionAsync(connection), cancellationToken);

                    Log.WebSocketConnectionEstablished(logger);
                    // Replaces any ErrorStatus left by earlier failed attempts.
                    statusContext.CurrentStatus = runningStatus;
                    return connection;
                }
                catch (RelayApiException ex)
                {
                    // Both an API error and any other failure wait a freshly drawn random delay,
                    // then loop to fetch the discovery document and the token again.
                    var delay = await GetDelay(cancellationToken);
                    Log.UnableToGetConnectionInformation(logger, ex, delay);
                    statusContext.CurrentStatus = new ErrorStatus
                    {
                        Title = "API Error",
                        Description = ex.Message,
                        Exception = ex
                    };
                    await Task.Delay(delay, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Cancellation during an attempt lands here first; the status is set to an
                    // error, then Task.Delay with the cancelled token throws
                    // OperationCanceledException to the outer handler.
                    var delay = await GetDelay(cancellationToken);
                    statusContext.CurrentStatus = new ErrorStatus
                    {
                        Title = "Connection Error",
                        Description = ex.Message,
                        Exception = ex
                    };
                    Log.WebsocketConnectionFailed(logger, ex, delay);
                    await Task.Delay(delay, cancellationToken);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }

        // Reached after cancellation or disposal; returning null tells the caller that this
        // listener will produce no further connections.
        Log.CreationCancelled(logger);
        return null;
    }

    public ValueTask UnbindAsync(CancellationToken cancellationToken = new CancellationToken())
    {
        // Once the close token is cancelled, pending AcceptAsync calls and any later ones return
        // null.
        closeCts.Cancel();
        return default;
    }

    public async ValueTask DisposeAsync()
    {
        // After this, an AcceptAsync that reads the disposed close token or semaphore gets
        // ObjectDisposedException, and the filter above turns that into a null result.
        await TryDispose(closeCts);
        await TryDispose(connectionLock);
    }

    private async Task TrackConnectionAsync(TrackLifetimeConnectionContext connection)
    {
        // Timing starts when tracking starts, just after connecting; a tunnel that closes 90
        // seconds later logs a duration of about 00:01:30.
        var start = DateTimeOffset.UtcNow;
        await connection.ExecutionTask;
        // The connection is removed before the permit is released, so the count has already
        // dropped when a replacement connection is accepted.
        connectionRepository.RemoveConnection(connection);
        var end = DateTimeOffset.UtcNow;
        var duration = end - start;
        Log.WebSocketConnectionClosed(logger, duration);   
        connectionLock.Release();
    }

    private async ValueTask<TimeSpan> GetDelay(CancellationToken cancellationToken)
    {
        var config = await localConnectorConfigProvider.GetConfigAsync(cancellationToken);
        return config.GetRandomDelay();
    }
    
    internal static async ValueTask TryDispose(IDisposable resource)
    {
        if (resource is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            resource.Dispose();
        }
    }

    public static partial class Log
    {
        /// <summary>
        /// These are source-generated log methods: an Exception parameter is attached as the
        /// entry's exception, and the other parameters fill the matching placeholders.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Starting to establish new WebSocket connection to {WebSocketEndpoint}")]
        public static partial void EstablishingNewWebSocketConnection(ILogger logger, string webSocketEndpoint);

        [LoggerMessage(Level = LogLevel.Information, Message = "Creation of new WebSocket connection has been cancelled, stopping websocket listener")]
        public static partial void CreationCancelled(ILogger logger);

        [LoggerMessage(Level = LogLevel.Information, Message = "WebSocket connection established")]
        public static partial void WebSocketConnectionEstablished(ILogger logger);
        
        [LoggerMessage(Level = LogLevel.Error, Message = "Websocket connection failed. Retrying in {Delay}")]
        public static partial void WebsocketConnectionFailed(ILogger logger, Exception inner, TimeSpan delay);
        
        [LoggerMessage(Level = LogLevel.Error, Message = "Unable to get connection information form Server. Retrying in {Delay}")]
        public static partial void UnableToGetConnectionInformation(ILogger logger, Exception inner, TimeSpan delay);
        
        [LoggerMessage(Level = LogLevel.Information, Message = "WebSocket Connection has been closed after {duration}")]
        public static partial void WebSocketConnectionClosed(ILogger logger, TimeSpan duration);
    }
}
