using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Data transfer object for creating a new agent update channel.
/// </summary>
public class AgentUpdateChannelCreateDto
{
    /// <summary>
    ///     Update channel name.
    /// </summary>
    [Required]
    public required string Name { get; init; }

    /// <summary>
    ///     Update channel target version.
    /// </summary>
    public Version? TargetVersion { get; set; }
}
