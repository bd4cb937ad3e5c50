/*
 * Lists the three states a connector can be in, each with a display name.
 */
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Components.MultitenantConnector
{
    public enum ConnectorStatus
    {
        [Display(Name = "Running")]
        RUNNING,
        [Display(Name = "Stopped")]
        STOPPED,
        [Display(Name = "Disconnected")]
        DISCONNECTED
    }
}
