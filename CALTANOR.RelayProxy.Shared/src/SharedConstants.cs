namespace CALTANOR.RelayProxy.Shared;

/// <summary>
///     Constants shared across clients.
/// </summary>
public static class SharedConstants
{
    /// <summary>
    ///     Connector discovery endpoint.
    /// </summary>
    public const string DISCOVERY_ENDPOINT = ".well-known/connector-configuration";

    /// <summary>
    ///     Postfix for the newly created relay tenant domains.
    /// </summary>
    public const string RELAY_TARGET_TENANT_DOMAIN_POSTFIX = ".relay.app";

    /// <summary>
    ///     Connector health check endpoint.
    /// </summary>
    public const string CONNECTOR_HEALTH_CHECK_ENDPOINT = "/health";

    /// <summary>
    ///     Agent telemetry endpoint.
    /// </summary>
    public const string AGENT_TELEMETRY_ENDPOINT = "agent/telemetry";

    /// <summary>
    ///     Agent info endpoint.
    /// </summary>
    public const string AGENT_INFO_ENDPOINT = "agent/info";

    /// <summary>
    ///     Agent update endpoint.
    /// </summary>
    public const string AGENT_UPDATE_ENDPOINT = "agent/update";

    /// <summary>
    ///     Agent latest installer endpoint.
    /// </summary>
    public const string AGENT_LATEST_INSTALLER_ENDPOINT = "agent/installer/latest";

    /// <summary>
    ///     Agent latest version endpoint.
    /// </summary>
    public const string AGENT_LATEST_VERSION_ENDPOINT = "agent/version/latest";

    /// <summary>
    ///     Agent ping endpoint.
    /// </summary>
    public const string AGENT_PING_ENDPOINT = "agent/ping";

    /// <summary>
    ///     Request relay endpoint.
    /// </summary>
    public const string REQUEST_RELAY_ENDPOINT = "relay";

    /// <summary>
    ///     Prefix for the custom metrics recorded by the Relay proxy.
    /// </summary>
    public const string RELAY_CUSTOM_METRICS_PREFIX = "CALTANOR_RelayProxy_";

    /// <summary>
    ///     HTTP status code for retryable errors (502 Bad Gateway).
    ///     This code indicates that the relay proxy encountered an issue with the upstream connector, and the client can retry
    ///     the request. The YARP ReverseProxy passes the incoming "502" errors from the upstream connector to a proxied client
    ///     unchanged. But when YARP cannot proxy a request to the upstream connector, it generates a "502" error itself.
    /// </summary>
    public const int RETRYABLE_STATUS_CODE = 502;
}
