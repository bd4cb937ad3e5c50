/*
 * Describes a tenant contact. The name is required and must be 5 to 300 characters, and the email
 * is required and must pass the EmailAddress format check.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace CALTANOR.RelayProxy.Shared.DTO.Tenant;

public class TenantContactDto
{
	[Required]
	[MinLength(5)]
	[MaxLength(300)]
	[UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
	public required string Name { get; set; }

	[Required]
	[EmailAddress]
	public required string Email { get; set; }

}
