/*
 * A named target of a connector; HaveTargetsChanged matches targets by Name, ignoring case, when
 * comparing lists.
 */
using CALTANOR.RelayProxy.Shared;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

public class ConnectorTarget
{
    public required string Name { get; set; }
    public required string Url { get; set; }
    public ConnectorTargetType Type { get; set; }
}
