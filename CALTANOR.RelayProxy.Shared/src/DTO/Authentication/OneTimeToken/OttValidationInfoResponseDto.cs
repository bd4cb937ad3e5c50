namespace CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

/// <summary>
///     OTT validation response DTO.
/// </summary>
public class OttValidationInfoResponseDto
{
    /// <summary>
    ///     Whether the token is valid or not.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    ///     Identifier of the tenant the OTT was issued for.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    ///     Unique identifier for the OTT.
    /// </summary>
    public Guid? TokenId { get; set; }

    /// <summary>
    ///     Dynamically determined errors.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
