/*
 * Binds a required service name to a ServiceController that may be attached or replaced later.
 */
using System.ServiceProcess;

namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public class WindowsService
{
    public required string Name { get; init; }
    public ServiceController? ServiceController { get; set; }
}
