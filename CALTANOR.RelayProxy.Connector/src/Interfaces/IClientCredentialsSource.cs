/*
 * Supplies the client id and secret for the client-credentials grant.
 */
using CALTANOR.RelayProxy.Connector.Models;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IClientCredentialsSource
{
    Task<ClientCredentials> GetClientCredentialsAsync();
}
