/*
 * Holds a client id and secret, both required at construction.
 */
namespace CALTANOR.RelayProxy.Connector.Models;

public class ClientCredentials
{
    public required string ClientId { get; set; }

    public required string ClientSecret { get; set; }
}
