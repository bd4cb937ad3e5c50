/*
 * Port and port mode of the web interface. Range keeps the port between 1024 and 65535, so 80
 * fails validation.
 */
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Pages.Models;

public class AgentWebInterfaceModel
{
    [Range(1024, 65535)]
    public required int Port
    {
        get; set;
    }

    public required WebInterfacePortMode PortMode { get; set; }

}
