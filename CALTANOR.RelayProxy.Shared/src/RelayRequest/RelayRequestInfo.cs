/*
 * Sealed record naming a relayed request's tenant, target and path base, all required at
 * initialization.
 */
namespace CALTANOR.RelayProxy.Shared.RelayRequest;

public sealed record RelayRequestInfo
{
	public required string TenantId { get; init; }
	public required string TargetId { get; init; }
	public required string PathBase { get; init; }
}
