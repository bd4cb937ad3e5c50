namespace CALTANOR.RelayProxy.Shared;

/// <summary>
///     Definition of API scopes used in the Relay API.
/// </summary>
public static class RelayApiScopes
{
    /// <summary>
    ///     Scope required to access connector endpoints.
    /// </summary>
    public const string CONNECTOR_ENDPOINTS = "connector";

    /// <summary>
    ///     Scope required to access agent endpoints.
    /// </summary>
    public const string AGENT_ENDPOINTS = "agent";
}
