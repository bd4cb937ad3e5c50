/*
 * Holds the identifying and descriptive fields of a tenant, and each one must be set at
 * construction.
 */
namespace CALTANOR.RelayProxy.Shared.DTO.DevTunnel;

public class DevTunnelTenantInfoDto
{
	public required string Id { get; init; }
	public required string AzureAdUpn { get; init; }
	public required string FullName { get; init; }
	public required string Description { get; init; }
}
