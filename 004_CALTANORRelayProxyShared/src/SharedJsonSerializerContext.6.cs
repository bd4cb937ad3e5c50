using System.Collections.Generic;
using System.Text.Json.Serialization;
using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;
using CALTANOR.RelayProxy.Shared.DTO.DevTunnel;
using CALTANOR.RelayProxy.Shared.DTO.Tenant;
using CALTANOR.RelayProxy.Shared.Models;

namespace CALTANOR.RelayProxy.Shared;

// Source-generated System.Text.Json context: only the listed types get generated metadata, so
// serializing a type not listed here through this context fails at runtime instead of falling back
// to reflection. Collection shapes count separately, which is why the IEnumerable and
// IReadOnlyDictionary forms are declared alongside their element types. Property names are written
// and read in camelCase, so a DTO property named TenantId appears as "tenantId" on the wire.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TokenRequestDto))]
[JsonSerializable(typeof(TokenResponseDto))]
[JsonSerializable(typeof(DiscoveryDocumentDto))]
[JsonSerializable(typeof(TenantDto))]
[JsonSerializable(typeof(TenantConnectionDto))]
[JsonSerializable(typeof(IEnumerable<TenantConnectionDto>))]
[JsonSerializable(typeof(ClientSecretDto))]
[JsonSerializable(typeof(TenantConfigDto))]
[JsonSerializable(typeof(IEnumerable<TenantDto>))]
[JsonSerializable(typeof(RemoteConnectorConfigurationDto))]
[JsonSerializable(typeof(DevTunnelConnectionInfoResponseDto))]
[JsonSerializable(typeof(DevTunnelTenantInfoDto))]
[JsonSerializable(typeof(OttDto))]
[JsonSerializable(typeof(OttValidationInfoResponseDto))]
[JsonSerializable(typeof(OttAuthRequestDto))]
[JsonSerializable(typeof(OttInfoDto))]
[JsonSerializable(typeof(IEnumerable<OttInfoDto>))]
[JsonSerializable(typeof(AgentDto))]
[JsonSerializable(typeof(IEnumerable<AgentDto>))]
[JsonSerializable(typeof(TenantAgentsDto))]
[JsonSerializable(typeof(AgentUpdateChannelsDto))]
[JsonSerializable(typeof(AgentUpdateChannelDto))]
[JsonSerializable(typeof(AgentUpdateResponseDto))]
[JsonSerializable(typeof(AgentVersionDto))]
[JsonSerializable(typeof(IEnumerable<AgentVersionDto>))]
[JsonSerializable(typeof(AgentUpdateChannelCreateDto))]
[JsonSerializable(typeof(LatestAgentVersionResponseDto))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, ListeningTargetInfo>))]
public partial class SharedJsonSerializerContext : JsonSerializerContext
{
}
