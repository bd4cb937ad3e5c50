namespace CALTANOR.RelayProxy.Shared;

/// <summary>
///     Relay proxy specific HTTP headers.
/// </summary>
public static class RelayHeaders
{
    /// <summary>
    ///     Header name for the relay proxy tenant ID (<see cref="Guid" />).
    ///     This header is used to identify the tenant with a <see cref="Guid" /> in the request to the relay proxy.
    ///     It is used internally to route requests to the correct connector instance and to validate that the token is bound
    ///     to the tenant.
    /// </summary>
    public const string TENANT_ID_HEADER = "X-Tenant-Id";

    /// <summary>
    ///     Header name for the relay server version.
    /// </summary>
    public const string RELAY_PROXY_SERVER_VERSION_HEADER = "X-RelayProxy-Server-Version";

    /// <summary>
    ///     Header name for the relay connector version.
    /// </summary>
    public const string RELAY_PROXY_CONNECTOR_VERSION_HEADER = "X-RelayProxy-Connector-Version";
}
