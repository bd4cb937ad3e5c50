using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication;

/// <summary>
///     Token response data transfer object.
/// </summary>
public class TokenResponseDto
{
    /// <summary>
    ///     Identity server managed date and time of token expiration in UTC.
    /// </summary>
    [Required]
    [JsonPropertyName("expiration_time")]
    public required DateTime ExpirationTime { get; init; }

    /// <summary>
    ///     JWT access token for authentication and authorization.
    /// </summary>
    [Required]
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }

    /// <summary>
    ///     Identity server managed expiration time in seconds since Unix epoch (UTC).
    ///     Time will be always set to the nearest second. Actual time of expiration has to be determined through
    ///     <see cref="ExpirationTime" />.
    /// </summary>
    [Required]
    [JsonPropertyName("expiration_time_unix_seconds")]
    public required long ExpirationTimeUnixSeconds { get; init; }

    /// <summary>
    ///     Client identifier.
    /// </summary>
    [Required]
    [JsonPropertyName("client_id")]
    public required string ClientId { get; init; }

    /// <summary>
    ///     Scope of the access token.
    /// </summary>
    [Required]
    [JsonPropertyName("scope")]
    public required string Scope { get; init; }

    /// <summary>
    ///     Time in seconds until the token expires.
    /// </summary>
    [Required]
    [JsonPropertyName("expires_in")]
    public required double ExpirationTimeSeconds { get; init; }

    /// <summary>
    ///     Refresh token for obtaining new access tokens. Optional.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>
    ///     Identity server managed date and time of refresh token expiration in UTC.
    /// </summary>
    [JsonPropertyName("refresh_token_expiration_time")]
    public DateTime RefreshTokenExpirationTime { get; set; }
}
