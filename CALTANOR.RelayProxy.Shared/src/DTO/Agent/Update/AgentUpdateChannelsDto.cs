using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Data transfer object for agent update channel information.
/// </summary>
public class AgentUpdateChannelsDto
{
    /// <summary>
    ///     Default update channel.
    /// </summary>
    [Required]
    public required AgentUpdateChannelDto DefaultChannel { get; init; }

    /// <summary>
    ///     List of all update channels.
    /// </summary>
    [Required]
    public IEnumerable<AgentUpdateChannelDto> Channels { get; init; } = [];
}
