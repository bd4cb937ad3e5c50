/*
 * Binds the web interface to the loopback address on the port chosen from the stored agent
 * settings. In dynamic mode a newly chosen port is saved, so the next start tries to reuse it.
 */
using System.Net;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Interfaces;
using Microsoft.AspNetCore.Builder;

namespace CALTANOR.RelayProxy.Agent.Components.Webinterface;

public static class WebHostExtensions
{
    public static async Task ConfigureAgentWebinterfacePortBindingAsync(this ConfigureWebHostBuilder host, IDataRepository<AgentData> agentDataService)
    {
        var data = await agentDataService.GetDataAsync();
        // This throws when a manual port is unset or in use, and Kestrel is then left
        // unconfigured.
        var bindingPort = data.AgentSettings.WebInterface.GetBindingPort();
        host.ConfigureKestrel(((_, options) => {
            options.Listen(IPAddress.Loopback, bindingPort);
        }));
        if(data.AgentSettings.WebInterface.PortMode == WebInterfacePortMode.DYNAMIC && data.AgentSettings.WebInterface.CurrentDynamicPort != bindingPort)
        {
            data.AgentSettings.WebInterface.CurrentDynamicPort = bindingPort;
            await agentDataService.SaveChangesAsync();
        }
    }
}
