using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Basic information about a agent update channel.
/// </summary>
public class AgentUpdateChannelDto
{
    /// <summary>
    ///     Update channel name.
    /// </summary>
    [Required]
    public required string Name { get; init; }

    /// <summary>
    ///     Unique identifier of the update channel.
    /// </summary>
    [Required]
    public required Guid Id { get; init; }

    /// <summary>
    ///     Target version of the update channel.
    ///     If empty, the latest version will be used.
    /// </summary>
    public AgentVersionDto? TargetVersion { get; set; }
}
