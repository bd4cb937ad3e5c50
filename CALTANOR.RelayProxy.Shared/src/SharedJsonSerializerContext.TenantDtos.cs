/*
 * Builds System.Text.Json metadata for the tenant DTOs so that SharedJsonSerializerContext can
 * read and write them without reflection-based discovery. For each type, a Create_ method first
 * looks for a runtime custom converter in the options. Otherwise it assembles object metadata from
 * a property initializer, a constructor-parameter initializer, a positional object creator and a
 * direct write handler. The public TenantContactDto and TenantDto properties resolve their
 * metadata once through Options and cache it.
 */
using CALTANOR.RelayProxy.Shared.DTO.Tenant;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CALTANOR.RelayProxy.Shared
{
    public partial class SharedJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<TenantConfigDto> Create_TenantConfigDto(JsonSerializerOptions options)
        {
            JsonTypeInfo<TenantConfigDto> jsonTypeInfo;
            // A custom converter registered on the options takes precedence. In that case the
            // converter-backed info is returned and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<TenantConfigDto>(options, out jsonTypeInfo))
            {
                // ObjectCreator is null, so deserialization must go through the parameterized
                // creator. The reader collects values into args by the Position given in
                // TenantConfigDtoCtorParamInit, then builds the object with an initializer. For
                // example, {"WebSocketConnections":5} puts a boxed 5 in args[0], which is unboxed
                // with (int).
                JsonObjectInfoValues<TenantConfigDto> objectInfo = new JsonObjectInfoValues<TenantConfigDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new TenantConfigDto
                    {
                        WebSocketConnections = (int)args[0],
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => TenantConfigDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = TenantConfigDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(TenantConfigDto).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Array.Empty<System.Type>(), modifiers: null),
                    SerializeHandler = TenantConfigDtoSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<TenantConfigDto>(options, objectInfo);
                // A null NumberHandling means the number-handling setting on the options applies
                // rather than a per-type override.
                jsonTypeInfo.NumberHandling = null;
            }
            // The resolver is recorded on both the converter path and the object path, so every
            // returned info is tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The array length must equal the number of JsonPropertyInfo entries filled in; here that
        /// is the single WebSocketConnections property.
        /// </summary>
        private static JsonPropertyInfo[] TenantConfigDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] array = new JsonPropertyInfo[1];
            JsonPropertyInfoValues<int> info = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TenantConfigDto),
                Converter = null,
                Getter = (object obj) => ((TenantConfigDto)obj).WebSocketConnections,
                Setter = delegate(object obj, int value)
                {
                    // WebSocketConnections can only be given a value through the creator's args[0]
                    // during construction. Reaching this setter, for instance by populating an
                    // existing instance, fails instead of writing the value.
                    throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WebSocketConnections",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(TenantConfigDto).GetProperty("WebSocketConnections", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), System.Array.Empty<System.Type>(), modifiers: null),
            };
            // Unlike the contact properties, this property is not marked required, so JSON that
            // omits it still deserializes.
            array[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info);
            return array;
        }

        /// <summary>
        /// Fast write path that emits the object directly through the writer, bypassing the
        /// property metadata. A null instance becomes a JSON null rather than an empty object.
        /// </summary>
        private void TenantConfigDtoSerializeHandler(Utf8JsonWriter writer, TenantConfigDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_webSocketConnections, value.WebSocketConnections);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position 0 here is the index the creator reads from args. IsMemberInitializer marks the
        /// value as a property initializer rather than an actual constructor argument.
        /// </summary>
        private static JsonParameterInfoValues[] TenantConfigDtoCtorParamInit()
        {
            return new JsonParameterInfoValues[1]
            {
                new JsonParameterInfoValues
                {
                    Name = "WebSocketConnections",
                    ParameterType = typeof(int),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                }
            };
        }

        /// <summary>
        /// Lazily resolves and caches the metadata. Options.GetTypeInfo routes back through this
        /// context's resolver, and the cast holds because the info returned is for
        /// TenantContactDto. Concurrent first calls may each resolve before the field is set; the
        /// last assignment is the one kept.
        /// </summary>
        public JsonTypeInfo<TenantContactDto> TenantContactDto
        {
            get
            {
                if (_TenantContactDto != null)
                {
                    return _TenantContactDto;
                }
                return _TenantContactDto = (JsonTypeInfo<TenantContactDto>)Options.GetTypeInfo(typeof(TenantContactDto));
            }
        }

        private JsonTypeInfo<TenantContactDto> Create_TenantContactDto(JsonSerializerOptions options)
        {
            JsonTypeInfo<TenantContactDto> jsonTypeInfo;
            // Same precedence rule as for TenantConfigDto: a runtime custom converter replaces the
            // metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<TenantContactDto>(options, out jsonTypeInfo))
            {
                // Name and Email arrive as args[0] and args[1], matching Positions 0 and 1 in
                // TenantContactDtoCtorParamInit. For {"Name":"A","Email":"b@x"}, the result is new
                // TenantContactDto { Name = "A", Email = "b@x" }.
                JsonObjectInfoValues<TenantContactDto> objectInfo = new JsonObjectInfoValues<TenantContactDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new TenantContactDto
                    {
                        Name = (string)args[0],
                        Email = (string)args[1],
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => TenantContactDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = TenantContactDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(TenantContactDto).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Array.Empty<System.Type>(), modifiers: null),
                    SerializeHandler = TenantContactDtoSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<TenantContactDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] TenantContactDtoPropInit(JsonSerializerOptions options)
        {
            // Two slots, one for Name and one for Email. Both are filled below in the same order
            // the write handler emits them.
            JsonPropertyInfo[] array = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TenantContactDto),
                Converter = null,
                Getter = (object obj) => ((TenantContactDto)obj).Name,
                Setter = delegate (object obj, string value)
                {
                    ((TenantContactDto)obj).Name = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(TenantContactDto).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), System.Array.Empty<System.Type>(), modifiers: null),
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info);
            // Marking Name as required makes deserialization fail when the JSON object lacks a
            // Name key.
            array[0].IsRequired = true;
            // The two nullability flags declare Name as non-nullable in both directions for the
            // serializer's nullable-annotation checks.
            array[0].IsGetNullable = false;
            array[0].IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TenantContactDto),
                Converter = null,
                Getter = (object obj) => ((TenantContactDto)obj).Email,
                Setter = delegate (object obj, string value)
                {
                    ((TenantContactDto)obj).Email = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(TenantContactDto).GetProperty("Email", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), System.Array.Empty<System.Type>(), modifiers: null),
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Email gets the same required and non-nullable treatment as Name, so a contact needs
            // both keys present.
            array[1].IsRequired = true;
            array[1].IsGetNullable = false;
            array[1].IsSetNullable = false;
            return array;
        }

        /// <summary>
        /// Writes Name and then Email as strings under the keys held in PropName_name and
        /// PropName_email.
        /// </summary>
        private void TenantContactDtoSerializeHandler(Utf8JsonWriter writer, TenantContactDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_email, value.Email);
            writer.WriteEndObject();
        }

        /// <summary>
        /// IsNullable false matches the non-nullable flags set on both properties in
        /// TenantContactDtoPropInit. The order of entries determines which args slot each value
        /// lands in.
        /// </summary>
        private static JsonParameterInfoValues[] TenantContactDtoCtorParamInit()
        {
            return new JsonParameterInfoValues[2]
            {
                new JsonParameterInfoValues
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new JsonParameterInfoValues
                {
                    Name = "Email",
                    ParameterType = typeof(string),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                }
            };
        }

        /// <summary>
        /// Cached the same way as the TenantContactDto property: resolved once through
        /// Options.GetTypeInfo, with the same first-call race.
        /// </summary>
        public JsonTypeInfo<TenantDto> TenantDto
        {
            get
            {
                if (_TenantDto != null)
                {
                    return _TenantDto;
                }
                return _TenantDto = (JsonTypeInfo<TenantDto>)Options.GetTypeInfo(typeof(TenantDto));
            }
        }

        private JsonTypeInfo<TenantDto> Create_TenantDto(JsonSerializerOptions options)
        {
            JsonTypeInfo<TenantDto> jsonTypeInfo;
            // A registered runtime converter for TenantDto bypasses the five-slot creator below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<TenantDto>(options, out jsonTypeInfo))
            {
                // Five values are gathered into args by position. These are TenantId, DisplayName,
                // the nested TenantConfigDto, and the contact and client-secret lists. Each cast
                // assumes the parameter metadata assigns exactly these Positions 0 through 4 with
                // matching types.
                JsonObjectInfoValues<TenantDto> objectInfo = new JsonObjectInfoValues<TenantDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = (object[] args) => new TenantDto
                    {
                        TenantId = (string)args[0],
                        DisplayName = (string)args[1],
                        Config = (TenantConfigDto)args[2],
                        Contacts = (List<TenantContactDto>)args[3],
                        ClientSecrets = (List<ClientSecretDto>)args[4],
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => TenantDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = TenantDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(TenantDto).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, binder: null, System.Array.Empty<System.Type>(), modifiers: null),
                    SerializeHandler = TenantDtoSerializeHandler,
                };
                // The property, parameter and write-handler delegates are stored here and invoked
                // when the serializer first needs them, not at this call.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<TenantDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
