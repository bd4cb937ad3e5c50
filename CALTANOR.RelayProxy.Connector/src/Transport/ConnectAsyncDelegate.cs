/*
 * Signature for opening a WebSocket connection to a URI, given an access token and the connector
 * config provider.
 */
using CALTANOR.RelayProxy.Connector.Interfaces;
using Microsoft.AspNetCore.Connections;

namespace CALTANOR.RelayProxy.Connector.Transport;

internal delegate ValueTask<WebSocketConnectionContext> ConnectAsyncDelegate(Uri uri, string accessToken, ILocalConnectorConfigProvider configProvider, CancellationToken cancellationToken);
