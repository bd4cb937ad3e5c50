using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Data transfer object for agent version status enumeration.
/// </summary>
public enum AgentVersionStatusDto
{
    /// <summary>
    ///     Agent version is available.
    /// </summary>
    [Display(Name = "Available")]
    AVAILABLE = 1,

    /// <summary>
    ///     Agent version is unavailable in source.
    /// </summary>
    [Display(Name = "Unavailable in source")]
    UNAVAILABLE_IN_SOURCE = 2
}
