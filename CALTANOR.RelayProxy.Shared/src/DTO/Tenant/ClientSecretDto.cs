using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared.DTO.Tenant;

/// <summary>
/// Used both as secret input and as response, so most members are optional.
/// </summary>
public class ClientSecretDto
{
    // Always set on responses to identify the specific secret
    public required Guid Id { get; set; }

    // Provided on input; nullable on responses for security
    [MinLength(30)]
    [MaxLength(150)]
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
    public string? PlainTextValue { get; set; }

    // Optional input SHA512 hash if client already hashed it
    [RegularExpression("^[a-fA-F0-9]{128}$")]
    public string? SecretSha512 { get; set; }

    // Helper property to validate the either one of the plain text or hash value is provided
    [Required]
    [Range(typeof(bool), "true", "true", ErrorMessage = "Exactly one of the properties 'PlainTextValue, SecretSha512' must be provided.")]
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
    public bool IsSecretProvided
    {
        get
        {
            // Invalid if no value or both values are provided
            if (string.IsNullOrEmpty(PlainTextValue) && string.IsNullOrEmpty(SecretSha512))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(PlainTextValue) && !string.IsNullOrEmpty(SecretSha512))
            {
                return false;
            }

            // Exactly one value is provided
            return true;
        }
    }

    /// <summary>
    /// A null expiration means the secret does not expire.
    /// </summary>
    public DateTime? Expiration { get; set; } // Can be null to signal indefinite

    // Set on responses only
    public DateTime? Created { get; init; }
}
