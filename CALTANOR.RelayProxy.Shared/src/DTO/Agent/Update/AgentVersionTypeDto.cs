using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Data transfer object for agent version type enumeration.
/// </summary>
public enum AgentVersionTypeDto
{
    /// <summary>
    ///     Stable agent version.
    /// </summary>
    [Display(Name = "Stable")]
    STABLE = 0,

    /// <summary>
    ///     Pre-release agent version.
    /// </summary>
    [Display(Name = "Pre-release")]
    PRE_RELEASE = 1
}
