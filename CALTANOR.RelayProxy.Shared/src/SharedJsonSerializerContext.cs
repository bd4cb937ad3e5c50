/*
 * Holds compile-time generated System.Text.Json metadata for the relay proxy's shared DTOs, so
 * callers can serialize and deserialize them through this context without runtime reflection. The
 * serializer source generator builds the partial class from the attributes below. Each root type
 * and each collection shape that is passed to or returned from the serializer needs its own
 * registration. A type missing from the list has no metadata in this context.
 */
using CALTANOR.RelayProxy.Shared.DTO;
using CALTANOR.RelayProxy.Shared.DTO.Agent;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry;
using CALTANOR.RelayProxy.Shared.DTO.Agent.Update;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;
using CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange;
using CALTANOR.RelayProxy.Shared.DTO.DevTunnel;
using CALTANOR.RelayProxy.Shared.DTO.Tenant;
using CALTANOR.RelayProxy.Shared.Models;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared;

// Property names are written in camel case, so a property named TenantId becomes "tenantId" in
// JSON. This policy does not rename dictionary keys, so the string keys of the registered
// read-only dictionary keep their original casing.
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
