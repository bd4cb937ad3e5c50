namespace CALTANOR.RelayProxy.Shared.DTO.Agent;

/// <summary>
///     Provides information related to an Agent.
///     This data can be used by an Agent to identify itself and gather necessary details to contact the Relay Proxy.
/// </summary>
public class AgentInfoResponseDto
{
    /// <summary>
    ///     The unique identifier of the agent.
    /// </summary>
    public required Guid AgentId { get; init; }
}
