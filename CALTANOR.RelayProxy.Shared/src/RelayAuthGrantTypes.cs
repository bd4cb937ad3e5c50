namespace CALTANOR.RelayProxy.Shared;

/// <summary>
///     OAuth2 grant types used in the Relay API.
/// </summary>
public static class RelayAuthGrantTypes
{
    /// <summary>
    ///     Grant type for client credentials.
    /// </summary>
    public const string CLIENT_CREDENTIALS = "client_credentials";

    /// <summary>
    ///     Grant type for refresh tokens.
    /// </summary>
    public const string REFRESH_TOKEN = "refresh_token";
}
