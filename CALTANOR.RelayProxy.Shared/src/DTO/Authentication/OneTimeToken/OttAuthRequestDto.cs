using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

/// <summary>
///     One-time token (OTT) authentication request data transfer object.
/// </summary>
public class OttAuthRequestDto
{
    /// <summary>
    ///     One-time token to authenticate.
    /// </summary>
    [Required]
    public required string OneTimeToken { get; init; }
}
