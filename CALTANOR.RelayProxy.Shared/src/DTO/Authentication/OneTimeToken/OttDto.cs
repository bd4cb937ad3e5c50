using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

/// <summary>
///     One-time token (OTT) data transfer object.
/// </summary>
public class OttDto
{
    /// <summary>
    ///     One-time token (OTT) value.
    /// </summary>
    [Required]
    public required string Token { get; init; }

    /// <summary>
    ///     Expiration date and time of the OTT in UTC.
    /// </summary>
    [Required]
    public required DateTime Expiration { get; init; }

    /// <summary>
    ///     Target tenant the OTT was issued for.
    /// </summary>
    [Required]
    public required string TenantId { get; init; }

    /// <summary>
    ///     Fingerprint of the token.
    /// </summary>
    [Required]
    public required Guid Id { get; init; }
}
