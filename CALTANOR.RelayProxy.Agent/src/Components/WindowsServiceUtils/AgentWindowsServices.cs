/*
 * Holds two WindowsServiceInfoDto descriptors, main and supervisor, both required at object
 * initialization.
 */
using System.ServiceProcess;

namespace CALTANOR.RelayProxy.Agent.Components.WindowsServiceUtils;

public class AgentWindowsServices
{
    public required WindowsServiceInfoDto MainServiceInfo { get; init; }
    public required WindowsServiceInfoDto SupervisorServiceInfo { get; init; }
}
