/*
 * Returns tenant details together with a client secret and the UTC-typed time that secret expires.
 */
using System;

namespace CALTANOR.RelayProxy.Shared.DTO.DevTunnel;

public class DevTunnelConnectionInfoResponseDto
{
	public required DevTunnelTenantInfoDto Tenant { get; init; }
	public required string ClientSecret { get; init; }
	public required DateTime ClientSecretExpiration { get; init; }
}
