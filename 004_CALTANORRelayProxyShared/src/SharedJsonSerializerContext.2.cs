using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;
using CALTANOR.RelayProxy.Shared.DTO.DevTunnel;
using CALTANOR.RelayProxy.Shared.DTO.Tenant;
using CALTANOR.RelayProxy.Shared.Models;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared;

// Source-generated metadata exists only for the types listed here; serializing or deserializing an
// unlisted type through this context fails at runtime, so each new DTO, and each collection shape
// of one, needs its own attribute. IEnumerable<T> is registered separately from T because the
// generator treats the collection as a distinct type. The camel-case policy below applies to every
// listed type, so renaming a C# property changes its JSON name unless the property overrides it.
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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class SharedJsonSerializerContext : JsonSerializerContext;
