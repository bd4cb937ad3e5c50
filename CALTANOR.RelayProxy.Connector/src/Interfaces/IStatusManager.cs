/*
 * Reads and verifies, or updates, a connector's status; each call takes the connector's
 * registration DTO.
 */
using CALTANOR.RelayProxy.Connector.ConnectorStatus;
using CALTANOR.RelayProxy.Shared.DTO;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IStatusManager
{
    Task<IConnectorStatus> GetAndVerifyConnectorStatus(ConnectorRegistrationDto registrationDto);
    Task UpdateConnectorStatus(IConnectorStatus logEvent, ConnectorRegistrationDto registrationDto);
}
