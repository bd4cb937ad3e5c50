namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Response of checking for available agent update.
/// </summary>
public class AgentUpdateResponseDto
{
    /// <summary>
    ///     Whether an update is required.
    /// </summary>
    public required bool UpdateRequired { get; init; }

    /// <summary>
    ///     Target version of the update.
    /// </summary>
    public AgentVersionDto? TargetVersion { get; init; }
}
