namespace CALTANOR.RelayProxy.Shared.DTO;

/// <summary>
/// A connector registration whose status IStatusManager reads and updates.
/// </summary>
public class ConnectorRegistrationDto
{
	public required string TenantId { get; set; }
	public required string ConnectorId { get; set; }
}
