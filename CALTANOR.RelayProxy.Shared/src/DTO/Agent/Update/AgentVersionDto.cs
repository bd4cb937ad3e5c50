using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared.DTO.Agent.Update;

/// <summary>
///     Agent version data transfer object.
/// </summary>
public class AgentVersionDto
{
    /// <summary>
    ///     SemVer version of the distribution artifact.
    /// </summary>
    [Required]
    public required Version Version { get; init; }

    /// <summary>
    ///     Version name in the source (e.g. "v1.0.0").
    /// </summary>
    [Required]
    public required string GithubTagName { get; init; }

    /// <summary>
    ///     Download URL of the artifact.
    /// </summary>
    [Required]
    public required Uri DownloadUrl { get; init; }

    /// <summary>
    ///     Distribution artifact status.
    /// </summary>
    [Required]
    [JsonConverter(typeof(JsonStringEnumConverter<AgentVersionStatusDto>))]
    public required AgentVersionStatusDto Status { get; init; }

    /// <summary>
    ///     Distribution artifact version type.
    /// </summary>
    [Required]
    [JsonConverter(typeof(JsonStringEnumConverter<AgentVersionTypeDto>))]
    public required AgentVersionTypeDto Type { get; init; }

    /// <summary>
    ///     Timestamp when the distribution artifact was created in UTC.
    /// </summary>
    [Required]
    public required DateTime CreatedAt { get; init; }
}
