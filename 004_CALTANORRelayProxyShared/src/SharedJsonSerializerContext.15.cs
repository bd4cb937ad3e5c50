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

// Source-generated System.Text.Json context: only the types listed here get serialization
// metadata, so a DTO exchanged between the service's parts must be added as its own attribute, and
// a collection shape must be listed too, as IEnumerable is for several types. The shared
// camel-case policy fixes property names on both ends, so renaming a C# property changes the JSON
// field name and breaks peers still using the old name.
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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class SharedJsonSerializerContext : JsonSerializerContext;
