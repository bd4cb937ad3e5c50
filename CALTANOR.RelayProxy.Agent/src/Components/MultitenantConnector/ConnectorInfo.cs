/*
 * Pairs a connector's tunnel connection count with its required status.
 */
namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public class ConnectorInfo
    {
        public int ConnectionCount { get; init; }

        public required ConnectorStatus Status { get; init; }
    }
}
