using System.Collections.Generic;
using System.Text.Json.Serialization;

using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;
using CALTANOR.RelayProxy.Shared.DTO.DevTunnel;
using CALTANOR.RelayProxy.Shared.DTO.Tenant;
using CALTANOR.RelayProxy.Shared.Models;

namespace CALTANOR.RelayProxy.Shared;
/// <summary>
/// Source-generated AOT serialization context for all RelayProxy-related types.
/// </summary>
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
