namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Response containing the latest agent version.
/// </summary>
public class LatestAgentVersionResponseDto
{
    /// <summary>
    ///     The latest agent version, or null if no agent versions are available.
    /// </summary>
    public AgentVersionDto? LatestAgentVersion { get; init; }
}
