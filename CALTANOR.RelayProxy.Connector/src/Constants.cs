/*
 * String constants naming the relay API clients and the key for the relay auth provider, shared
 * across the connector.
 */
namespace CALTANOR.RelayProxy.Connector;
internal static class Constants
{
    public const string UNAUTHORIZED_TENANTED_RELAY_API_CLIENT_NAME = "UnauthorizedTenantedRelayClient";
    public const string AUTHORIZED_RELAY_API_CLIENT_NAME = "RelayApiClientCredentialsAuthorizedClient";
    public const string RELAY_AUTH_PROVIDER_KEY = "RelayAuthProvider";
}
