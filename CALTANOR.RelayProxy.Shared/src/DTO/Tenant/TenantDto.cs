/*
 * Describes a tenant with a validated id and display name, an optional description and config, and
 * lists of contacts and client secrets that both default to empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Shared.DTO.Tenant;

public class TenantDto
{
	/// <summary>
	/// TenantId must be 2 to 100 characters and must begin with one or more lowercase letters, so
	/// "acme-01" passes while "Acme" and "1acme" fail.
	/// </summary>
	[Required]
	[MinLength(2)]
	[MaxLength(100)]
	[RegularExpression("^[a-z]+[a-z0-9\\\\-]*$")]
	[UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
	public required string TenantId { get; set; }

	[Required]
	public required string DisplayName { get; set; }

	public string? Description { get; set; }

	public TenantConfigDto? Config { get; init; }

	[ValidateEnumeratedItems]
	public List<TenantContactDto> Contacts { get; init; } = new();

	public List<ClientSecretDto> ClientSecrets { get; init; } = new();
}
