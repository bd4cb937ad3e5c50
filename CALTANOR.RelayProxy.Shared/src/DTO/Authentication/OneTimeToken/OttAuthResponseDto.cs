using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

/// <summary>
///     One-time token (OTT) authentication response data transfer object.
/// </summary>
public class OttAuthResponseDto
{
    /// <summary>
    ///     Authentication token for the tenant.
    /// </summary>
    [Required]
    public required TokenResponseDto TenantToken { get; set; }

    /// <summary>
    ///     Authentication token for the agent.
    /// </summary>
    public TokenResponseDto? AgentToken { get; set; }
}
