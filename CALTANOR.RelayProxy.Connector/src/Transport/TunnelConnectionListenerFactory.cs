/*
 * Builds tunnel listeners when ASP.NET Core binds an endpoint. BindAsync accepts only URI
 * endpoints. It then keeps fetching the remote connector configuration until a fetch succeeds or
 * the token is cancelled, waiting a random delay from local configuration between tries and
 * publishing each failure as an error status. The fetched configuration sets the new listener's
 * connection limit. The listener also receives the factory's shared providers, repository and
 * status context, plus the access token provider registered under the relay auth key.
 */
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Connector.Extensions;
using CALTANOR.RelayProxy.Connector.Interfaces;
using CALTANOR.RelayProxy.Shared.DTO;
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Net;

namespace CALTANOR.RelayProxy.Connector.Transport;

internal partial class TunnelConnectionListenerFactory : IConnectionListenerFactory
{
    private readonly ILocalConnectorConfigProvider configProvider;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly IRemoteConnectorConfigProvider remoteConnectorConfigProvider;
    private readonly IServiceProvider serviceProvider;
    private readonly ITunnelConnectionRepository connectionRepository;
    private readonly IDiscoveryProvider discoveryProvider;
    private readonly ConnectorStatusContext statusContext;

    public TunnelConnectionListenerFactory(ILocalConnectorConfigProvider localConnectorConfigProvider, [FromKeyedServices(Constants.RELAY_AUTH_PROVIDER_KEY)] IAccessTokenProvider tokenProvider,
        ILogger<TunnelConnectionListenerFactory> logger, IRemoteConnectorConfigProvider remoteConnectorConfigProvider,
        IServiceProvider serviceProvider, ITunnelConnectionRepository connectionRepository, 
        IDiscoveryProvider discoveryProvider, ConnectorStatusContext statusContext)
    {
        this.configProvider = localConnectorConfigProvider;
        this.tokenProvider = tokenProvider;
        this.remoteConnectorConfigProvider = remoteConnectorConfigProvider;
        this.serviceProvider = serviceProvider;
        this.connectionRepository = connectionRepository;
        this.discoveryProvider = discoveryProvider;
        this.statusContext = statusContext;
        Logger = logger;
    }

    public ILogger<TunnelConnectionListenerFactory> Logger { get; }

    public async ValueTask<IConnectionListener> BindAsync(EndPoint endpoint, CancellationToken cancellationToken = new CancellationToken())
    {
        // Any other endpoint type, such as IPEndPoint, is refused before any remote call is made.
        if (endpoint is not UriEndPoint)
        {
            throw new NotSupportedException("UriEndPoint is required");
        }
        
        // Failures below are logged under the listener's category, which is resolved from the
        // container.
        var logger = serviceProvider.GetRequiredService<ILogger<TunnelConnectionListener>>();

        var remoteConnectorConfig = default(RemoteConnectorConfigurationDto);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                remoteConnectorConfig = await remoteConnectorConfigProvider.GetAsync(cancellationToken);
                break;
            }
            catch (Exception e)
            {
                // If reading the local config throws here, that exception leaves BindAsync and the
                // retrying stops.
                var config = await configProvider.GetConfigAsync(cancellationToken);
                var delay = config.GetRandomDelay();
                statusContext.CurrentStatus = new ErrorStatus
                {
                    Title = "Connection Error",
                    Description = $"Failed to get connector config from Server: {e.Message}",
                    Exception = e
                };
                Log.FailedToGetConnectorConfiguration(logger, e, delay);
                // Cancellation during this delay throws OperationCanceledException out of
                // BindAsync.
                await Task.Delay(delay, cancellationToken);
            }
        }
        
        // The loop ends either by the break after a successful GetAsync or by cancellation; this
        // throw handles cancellation, so the null-forgiving use below only sees a fetched
        // configuration.
        cancellationToken.ThrowIfCancellationRequested();
        return new TunnelConnectionListener(configProvider, (UriEndPoint)endpoint, discoveryProvider, 
            tokenProvider, remoteConnectorConfig!, connectionRepository, statusContext, logger);
    }
    
    public static partial class Log
    {
        [LoggerMessage(Level = LogLevel.Error, Message = "Failed to get connector configuration. Retrying in {Delay}")]
        public static partial void FailedToGetConnectorConfiguration(ILogger logger, Exception ex, TimeSpan delay);
    }
}
