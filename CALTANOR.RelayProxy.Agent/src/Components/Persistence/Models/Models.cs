/*
 * Defines connector log levels from most to least severe, and whether the web interface port is
 * set manually or dynamically.
 */
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Agent.Components.Persistence.Models
{
    public enum ConnectorLogLevel
    {
        /// <summary>
        /// Underlying values run from 0 for CRITICAL to 5 for TRACE, so lower numbers are more
        /// severe.
        /// </summary>
        [Display(Name = "Critical")]
        CRITICAL,
        [Display(Name = "Error")]
        ERROR,
        [Display(Name = "Warning")]
        WARNING,
        [Display(Name = "Information")]
        INFORMATION,
        [Display(Name = "Debug")]
        DEBUG,
        [Display(Name = "Trace")]
        TRACE
    }

    public enum WebInterfacePortMode
    {
        MANUAL,
        DYNAMIC
    }
}
