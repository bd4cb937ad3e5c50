using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

/// <summary>
///     Detailed information about a OTT.
/// </summary>
public class OttInfoDto
{
    /// <summary>
    ///     Identifier of the tenant the OTT was issued for.
    /// </summary>
    [Required]
    public required string TenantId { get; init; }

    /// <summary>
    ///     Unique identifier for the OTT.
    /// </summary>
    [Required]
    public required Guid Id { get; init; }

    /// <summary>
    ///     Expiration date and time of the OTT in UTC.
    /// </summary>
    [Required]
    public required DateTime Expiration { get; init; }

    /// <summary>
    ///     Whether the OTT was already consumed.
    /// </summary>
    [Required]
    public required bool IsConsumed { get; init; }

    /// <summary>
    ///     Whether the OTT was revoked.
    /// </summary>
    [Required]
    public required bool IsRevoked { get; init; }

    /// <summary>
    ///     Revocation user/client ID.
    /// </summary>
    public string? RevokedBy { get; set; }

    /// <summary>
    ///     Revocation time in UTC.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
}
