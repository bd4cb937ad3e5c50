/*
 * Page-side shape of agent settings, converted from and to the persisted settings by ToPageModel
 * and FromPageModel.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class AgentSettingsModel
{
    public required AgentWebInterfaceModel WebInterface { get; set; }

    public required OutboundProxyModel OutboundProxy { get; set; }

    public AgentUpdateSettings UpdateSettings { get; set; } = new();
}
