/*
 * Port settings for the web interface: a port mode that defaults to DYNAMIC, an override port and
 * the current dynamic port.
 */
namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models;

public record WebInterface
{
    public int OverridePort { get; set; }
    public int CurrentDynamicPort { get; set; }
    public WebInterfacePortMode PortMode { get; set; } = WebInterfacePortMode.DYNAMIC;
}
