/*
 * Pairs a stored connector config with its live host, if there is one, and its reported status and
 * connection count.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector;

public class ConnectorContext
{
    public required ConnectorConfig Config { get; init; }
    public ConnectorHost? Host { get; init; }
    public required ConnectorInfo Info { get; init; }
}
