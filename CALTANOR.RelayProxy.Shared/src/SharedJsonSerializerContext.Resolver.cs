using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#pragma warning disable CA1810

namespace CALTANOR.RelayProxy.Shared
{
    /// <summary>
    /// Provides a generated <see cref="JsonSerializerContext">typed serialization context</see> with the metadata of the shared data transfer types.
    /// </summary>
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.TokenRequestDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.TokenResponseDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.DiscoveryDocumentDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.TenantConnectionDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.TenantConnectionDto>))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.ClientSecretDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantConfigDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantDto>))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.RemoteConnectorConfigurationDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.DevTunnel.DevTunnelConnectionInfoResponseDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.DevTunnel.DevTunnelTenantInfoDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttValidationInfoResponseDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttAuthRequestDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttInfoDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttInfoDto>))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentDto>))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantAgentsDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto>))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelCreateDto))]
    [JsonSerializable(typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.LatestAgentVersionResponseDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::CALTANOR.RelayProxy.Shared.Models.ListeningTargetInfo>))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.7603")]
    public partial class SharedJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// The default <see cref="JsonSerializerOptions"/> and rules that were used to generate this context.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
    
        /// <summary>
        /// Initializes a new instance of the <see cref="SharedJsonSerializerContext" /> class.
        /// </summary>
        public SharedJsonSerializerContext() : base(null)
        {
        }
    
        /// <summary>
        /// Initializes a new instance of the <see cref="SharedJsonSerializerContext" /> class
        /// with the specified <paramref name="options"/>.
        /// </summary>
        public SharedJsonSerializerContext(JsonSerializerOptions options) : base(options)
        {
        }
    
        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            _ = Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <inheritdoc/>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
    
            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }
    
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectorTargetType))
            {
                return Create_ConnectorTargetType(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentDto))
            {
                return Create_AgentDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentManagedConnectorDto))
            {
                return Create_AgentManagedConnectorDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentMetadataDto))
            {
                return Create_AgentMetadataDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics.CaltanorServerDiagnostics))
            {
                return Create_CaltanorServerDiagnostics(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Diagnostics.CaltanorServerDiagnosticsInfo))
            {
                return Create_CaltanorServerDiagnosticsInfo(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry.CaltanorServerStatusDto))
            {
                return Create_CaltanorServerStatusDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry.HealthCheckResultDto))
            {
                return Create_HealthCheckResultDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry.HealthCheckStatusDto))
            {
                return Create_HealthCheckStatusDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelCreateDto))
            {
                return Create_AgentUpdateChannelCreateDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto))
            {
                return Create_AgentUpdateChannelDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto))
            {
                return Create_AgentUpdateChannelsDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto))
            {
                return Create_AgentUpdateResponseDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto))
            {
                return Create_AgentVersionDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionStatusDto))
            {
                return Create_AgentVersionStatusDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionTypeDto))
            {
                return Create_AgentVersionTypeDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.LatestAgentVersionResponseDto))
            {
                return Create_LatestAgentVersionResponseDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttAuthRequestDto))
            {
                return Create_OttAuthRequestDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttDto))
            {
                return Create_OttDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttInfoDto))
            {
                return Create_OttInfoDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttValidationInfoResponseDto))
            {
                return Create_OttValidationInfoResponseDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.TokenRequestDto))
            {
                return Create_TokenRequestDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Authentication.TokenResponseDto))
            {
                return Create_TokenResponseDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ConnectionInformationDto))
            {
                return Create_ConnectionInformationDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ConnectorInformationDto))
            {
                return Create_ConnectorInformationDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ListeningTargetInfoDto))
            {
                return Create_ListeningTargetInfoDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.TenantConnectionDto))
            {
                return Create_TenantConnectionDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.DevTunnel.DevTunnelConnectionInfoResponseDto))
            {
                return Create_DevTunnelConnectionInfoResponseDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.DevTunnel.DevTunnelTenantInfoDto))
            {
                return Create_DevTunnelTenantInfoDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.DiscoveryDocumentDto))
            {
                return Create_DiscoveryDocumentDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.RemoteConnectorConfigurationDto))
            {
                return Create_RemoteConnectorConfigurationDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.ClientSecretDto))
            {
                return Create_ClientSecretDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantAgentsDto))
            {
                return Create_TenantAgentsDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantConfigDto))
            {
                return Create_TenantConfigDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantContactDto))
            {
                return Create_TenantContactDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantDto))
            {
                return Create_TenantDto(options);
            }
    
            if (type == typeof(global::CALTANOR.RelayProxy.Shared.Models.ListeningTargetInfo))
            {
                return Create_ListeningTargetInfo(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ListeningTargetInfoDto>))
            {
                return Create_DictionaryStringListeningTargetInfoDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentDto>))
            {
                return Create_IEnumerableAgentDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>))
            {
                return Create_IEnumerableAgentUpdateChannelDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto>))
            {
                return Create_IEnumerableAgentVersionDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken.OttInfoDto>))
            {
                return Create_IEnumerableOttInfoDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.TenantConnectionDto>))
            {
                return Create_IEnumerableTenantConnectionDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantDto>))
            {
                return Create_IEnumerableTenantDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IReadOnlyCollection<global::CALTANOR.RelayProxy.Shared.DTO.Agent.Telemetry.HealthCheckResultDto>))
            {
                return Create_IReadOnlyCollectionHealthCheckResultDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, global::CALTANOR.RelayProxy.Shared.Models.ListeningTargetInfo>))
            {
                return Create_IReadOnlyDictionaryStringListeningTargetInfo(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, int>))
            {
                return Create_IReadOnlyDictionaryStringInt32(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.List<global::CALTANOR.RelayProxy.Shared.DTO.Agent.AgentManagedConnectorDto>))
            {
                return Create_ListAgentManagedConnectorDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.List<global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ConnectionInformationDto>))
            {
                return Create_ListConnectionInformationDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.List<global::CALTANOR.RelayProxy.Shared.DTO.ConnectionExchange.ConnectorInformationDto>))
            {
                return Create_ListConnectorInformationDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.List<global::CALTANOR.RelayProxy.Shared.DTO.Tenant.ClientSecretDto>))
            {
                return Create_ListClientSecretDto(options);
            }
    
            if (type == typeof(global::System.Collections.Generic.List<global::CALTANOR.RelayProxy.Shared.DTO.Tenant.TenantContactDto>))
            {
                return Create_ListTenantContactDto(options);
            }
    
            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }
    
            if (type == typeof(global::System.DateTime?))
            {
                return Create_NullableDateTime(options);
            }
    
            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }
    
            if (type == typeof(global::System.Guid?))
            {
                return Create_NullableGuid(options);
            }
    
            if (type == typeof(global::System.Uri))
            {
                return Create_Uri(options);
            }
    
            if (type == typeof(global::System.Version))
            {
                return Create_Version(options);
            }
    
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
    
            if (type == typeof(long))
            {
                return Create_Int64(options);
            }
    
            if (type == typeof(string))
            {
                return Create_String(options);
            }
    
            return null;
        }

        private JsonTypeInfo<global::System.Guid?> Create_NullableGuid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid?>(options, out JsonTypeInfo<global::System.Guid?>? jsonTypeInfo))
            {
                JsonConverter<global::System.Guid?> converter = (JsonConverter<global::System.Guid?>)JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Uri> Uri
        {
            get => _Uri ?? (_Uri = (JsonTypeInfo<global::System.Uri>)Options.GetTypeInfo(typeof(global::System.Uri)));
        }

        private JsonTypeInfo<global::System.Uri> Create_Uri(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Uri>(options, out JsonTypeInfo<global::System.Uri>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Uri>(options, JsonMetadataServices.UriConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::System.Version> Version
        {
            get => _Version ?? (_Version = (JsonTypeInfo<global::System.Version>)Options.GetTypeInfo(typeof(global::System.Version)));
        }

        private JsonTypeInfo<global::System.Version> Create_Version(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Version>(options, out JsonTypeInfo<global::System.Version>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Version>(options, JsonMetadataServices.VersionConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ?? (_Int32 = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<long> Int64
        {
            get => _Int64 ?? (_Int64 = (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
        }

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ?? (_String = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string>? jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        /// <summary>
        /// Gets a <see cref="JsonConverter" /> instance corresponding to type <paramref name="type" />,
        /// or null when no runtime converter of the options can convert it.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter!, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Expands a runtime converter factory into the converter for the given type.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
#pragma warning restore CA1810
