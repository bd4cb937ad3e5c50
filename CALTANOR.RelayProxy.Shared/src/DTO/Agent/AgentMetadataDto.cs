using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent;

/// <summary>
///     Detailed information about an agent and its host environment.
/// </summary>
public class AgentMetadataDto
{
    /// <summary>
    ///     Operating system name and version.
    /// </summary>
    [Required]
    public required string OperatingSystem { get; init; }

    /// <summary>
    ///     CPU architecture of the host machine.
    /// </summary>
    [Required]
    public required string CpuArchitecture { get; init; }

    /// <summary>
    ///     Version of the .NET runtime.
    /// </summary>
    [Required]
    public required string DotNetVersion { get; init; }

    /// <summary>
    ///     Version of the agent.
    /// </summary>
    [Required]
    public required string CurrentVersion { get; init; }

    /// <summary>
    ///     Agent host name.
    /// </summary>
    [Required]
    public required string Hostname { get; init; }
}
