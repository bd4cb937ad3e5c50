using System.ComponentModel.DataAnnotations;
using CALTANOR.RelayProxy.Shared.Attributes;

namespace CALTANOR.RelayProxy.Shared;

/// <summary>
///     Connector target type enumeration.
///     Describes if the connector target is publicly accessible or only for CALTANOR Cloud Services.
/// </summary>
public enum ConnectorTargetType
{
    /// <summary>
    ///     Target which is publicly accessible.
    /// </summary>
    [Display(Name = "Public", Description = "Target which is publicly accessible")]
    PUBLIC = 0,

    /// <summary>
    ///     Target which is only accessible for CALTANOR Cloud Services.
    /// </summary>
    [Display(Name = "CALTANOR Cloud Only",
        Description = "Target which is only accessible for CALTANOR Cloud Services")]
    [RequireIpFilter("CALTANORCloudOnly")]
    CALTANOR_CLOUD_ONLY = 1
}
