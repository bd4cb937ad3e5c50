/*
 * Contract for fetching a server's telemetry from its web console URI, optionally bypassing the
 * cached result.
 */
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;

namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public interface ICaltanorServerClient
{
    Task<CaltanorServerTelemetryDto> CollectServerTelemetry(
        Uri webConsole,
        bool overrideCache = false,
        CancellationToken cancellationToken = default);
}
