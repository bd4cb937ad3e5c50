/*
 * Supplies System.Text.Json metadata and direct write paths for three agent-update DTOs as part of
 * the SharedJsonSerializerContext partial class. Each Create_ method first lets a converter found
 * at runtime take over the type. Otherwise it assembles object metadata from four pieces: a
 * parameterized creator delegate, a property initializer, a constructor-parameter list whose
 * positions must line up with the creator's argument indexes, and a serialize handler that writes
 * JSON directly. The channel-list handler calls the single-channel handler itself, so the layout
 * of one channel appears in both places. Public JsonTypeInfo properties resolve once through
 * Options.GetTypeInfo and keep the result in a backing field.
 */
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8597 // Thrown value may be null.

namespace CALTANOR.RelayProxy.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public partial class SharedJsonSerializerContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns type metadata for AgentUpdateChannelDto bound to the given options. The metadata
        /// either comes from a runtime custom converter or is assembled from the object description
        /// below, and in both cases it is stamped with this context as its resolver.
        /// </summary>
        private JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto> Create_AgentUpdateChannelDto(JsonSerializerOptions options)
        {
            // When the options supply a converter for this type, that converter's type info is
            // used as is. None of the creator, property or handler wiring below then applies, so
            // edits there have no effect in that setup.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>(options, out JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>? jsonTypeInfo))
            {
                JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto> objectInfo = new JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate(object[] args) 
                    {
                        // The object can only be built through this delegate because Name and Id
                        // are init-only and their setters throw. Arguments arrive in the order set
                        // by AgentUpdateChannelDtoCtorParamInit, so args[0] is Name and args[1] is
                        // Id. TargetVersion is not set here; it is assigned through its ordinary
                        // setter once the object exists.
                        CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto obj = new CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto
                        {
                            Name = (string)args[0],
                            Id = (Guid)args[1]
                        };
                        return obj;
                    }
,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => AgentUpdateChannelDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentUpdateChannelDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = AgentUpdateChannelDtoSerializeHandler
                };
                // Combines the options with the description above into the type info that both
                // reading and writing of this DTO use.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>(options, objectInfo);
                // Null leaves number handling to whatever the options specify, so this type
                // follows the global setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even a type info coming from a custom converter reports
            // this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the three serialized members in the order Name, Id, TargetVersion. The options
        /// are captured by the PropertyMetadataInitializer lambda, not taken from its context
        /// argument.
        /// </summary>
        private static JsonPropertyInfo[] AgentUpdateChannelDtoPropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of members filled below, because an unfilled
            // slot would stay null.
            JsonPropertyInfo[] array = new JsonPropertyInfo[3];
            JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto),
                Converter = null,
                Getter = (object obj) => ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto)obj).Name,
                Setter = delegate(object obj, string value)
                {
                    // Reached only if something tries to set Name after construction; during
                    // deserialization Name goes through the parameterized creator instead.
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto).GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
            };
            // JsonPropertyName is null, so the JSON name starts from PropertyName and a naming
            // policy in the options can still change it.
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            // Required, so a JSON object without a Name member fails to deserialize instead of
            // yielding an object with no name.
            array[0].IsRequired = true;
            // Name is declared non-nullable for both reading and writing, which lets a JSON null
            // for Name be rejected when the options enforce nullable annotations.
            array[0].IsGetNullable = false;
            array[0].IsSetNullable = false;
            // Id is a Guid, a value type, so unlike Name it gets no nullability flags below, only
            // the required flag.
            JsonPropertyInfoValues<Guid> info2 = new JsonPropertyInfoValues<Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto),
                Converter = null,
                Getter = (object obj) => ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto)obj).Id,
                Setter = delegate(object obj, Guid value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto).GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(Guid), Array.Empty<Type>(), null)
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // An Id member absent from the JSON makes deserialization fail.
            array[1].IsRequired = true;
            // TargetVersion is optional, carries no nullability flags, and is the only member of
            // this type whose setter actually assigns.
            JsonPropertyInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto> info3 = new JsonPropertyInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto),
                Converter = null,
                Getter = (object obj) => ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto)obj).TargetVersion,
                Setter = delegate(object obj, CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto value)
                {
                    ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto)obj).TargetVersion = value;
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto).GetProperty("TargetVersion", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto), Array.Empty<Type>(), null)
            };
            array[2] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // The order of entries here matches the order in which the serialize handler writes
            // the members.
            return array;
        }

        /// <summary>
        /// Writes the object directly, using the fixed names held in the PropName_ fields rather
        /// than walking the property metadata.
        /// </summary>
        private void AgentUpdateChannelDtoSerializeHandler(Utf8JsonWriter writer, CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto? value)
        {
            // A null DTO becomes the JSON literal null. This also covers a null DefaultChannel
            // when AgentUpdateChannelsDtoSerializeHandler calls this method.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Members are written as Name, Id, TargetVersion, the same order as in
            // AgentUpdateChannelDtoPropInit.
            writer.WriteString(PropName_name, value.Name);
            // The Guid overload writes the Id as a JSON string in its standard hyphenated text
            // form.
            writer.WriteString(PropName_id, value.Id);
            writer.WritePropertyName(PropName_targetVersion);
            // The nested version is written through the AgentVersionDto type info, so its layout
            // and its null handling are decided there rather than here.
            JsonSerializer.Serialize(writer, value.TargetVersion, AgentVersionDto);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the creator arguments. Position values must match the indexes read in the
        /// ObjectWithParameterizedConstructorCreator delegate, and Name values must match the
        /// property names so that incoming members land in the right slot.
        /// </summary>
        private static JsonParameterInfoValues[] AgentUpdateChannelDtoCtorParamInit()
        {
            return new JsonParameterInfoValues[2]
            {
                new JsonParameterInfoValues
                {
                    // IsMemberInitializer marks these as init-only members passed to an object
                    // initializer, not real constructor parameters. That is why
                    // ConstructorAttributeProviderFactory searches for a constructor with no
                    // parameters.
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(Guid),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
        }

        /// <summary>
        /// The first read resolves metadata through Options.GetTypeInfo and stores it in
        /// _AgentUpdateChannelsDto; later reads return the stored value. The cast requires the
        /// resolved info to be for exactly this type.
        /// </summary>
        public JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto> AgentUpdateChannelsDto => _AgentUpdateChannelsDto ?? (_AgentUpdateChannelsDto = (JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto>)Options.GetTypeInfo(typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto)));

        /// <summary>
        /// Follows the same steps as Create_AgentUpdateChannelDto, here for the container that
        /// holds every channel plus the default one.
        /// </summary>
        private JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto> Create_AgentUpdateChannelsDto(JsonSerializerOptions options)
        {
            // A runtime converter for AgentUpdateChannelsDto again bypasses everything inside this
            // block.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto>(options, out JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto>? jsonTypeInfo))
            {
                JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto> objectInfo = new JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate(object[] args) 
                    {
                        // Both members are init-only, so this is the only place they get values:
                        // args[0] is the channel sequence and args[1] is the default channel, as
                        // positioned in AgentUpdateChannelsDtoCtorParamInit.
                        CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto obj = new CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto
                        {
                            Channels = (IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>)args[0],
                            DefaultChannel = (CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto)args[1]
                        };
                        return obj;
                    }
,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => AgentUpdateChannelsDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentUpdateChannelsDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = AgentUpdateChannelsDtoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto>(options, objectInfo);
                // Number handling is inherited from the options, as for the single channel.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks the result as coming from this context, whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds two descriptors, Channels and then DefaultChannel. Both are init-only, so their
        /// setters only throw.
        /// </summary>
        private static JsonPropertyInfo[] AgentUpdateChannelsDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] array = new JsonPropertyInfo[2];
            // Channels is declared as an IEnumerable of AgentUpdateChannelDto, and the creator
            // receives whatever collection the deserializer builds for that declared type.
            JsonPropertyInfoValues<IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>> info = new JsonPropertyInfoValues<IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto),
                Converter = null,
                Getter = (object obj) => ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto)obj).Channels,
                Setter = delegate(object obj, IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto> value)
                {
                    // Reached only if Channels is set after construction, never during normal
                    // deserialization through the creator.
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Channels",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto).GetProperty("Channels", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>), Array.Empty<Type>(), null)
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            // Channels is non-nullable but, unlike DefaultChannel, not marked required, so
            // omitting Channels does not by itself fail deserialization.
            array[0].IsGetNullable = false;
            array[0].IsSetNullable = false;
            JsonPropertyInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto> info2 = new JsonPropertyInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto),
                Converter = null,
                Getter = (object obj) => ((CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto)obj).DefaultChannel,
                Setter = delegate(object obj, CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto value)
                {
                    throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
                },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DefaultChannel",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto).GetProperty("DefaultChannel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto), Array.Empty<Type>(), null)
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // DefaultChannel must be present in the JSON object.
            array[1].IsRequired = true;
            // DefaultChannel is also declared non-null in both directions, so a JSON null can be
            // rejected when the options enforce nullable annotations.
            array[1].IsGetNullable = false;
            array[1].IsSetNullable = false;
            return array;
        }

        /// <summary>
        /// Writes Channels and then DefaultChannel, calling the collection handler and the
        /// single-channel handler directly rather than going back through JsonSerializer.
        /// </summary>
        private void AgentUpdateChannelsDtoSerializeHandler(Utf8JsonWriter writer, CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelsDto? value)
        {
            // A null container becomes JSON null and nothing else is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_channels);
            // IEnumerableAgentUpdateChannelDtoSerializeHandler decides how the sequence, each
            // channel in it and a null sequence are written.
            IEnumerableAgentUpdateChannelDtoSerializeHandler(writer, value.Channels);
            writer.WritePropertyName(PropName_defaultChannel);
            // Calling the single-channel handler directly means the default channel is written
            // with the same fixed member names as the listed channels, and a null value becomes
            // JSON null.
            AgentUpdateChannelDtoSerializeHandler(writer, value.DefaultChannel);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position 0 and 1 here correspond to args[0] and args[1] in the creator for
        /// AgentUpdateChannelsDto.
        /// </summary>
        private static JsonParameterInfoValues[] AgentUpdateChannelsDtoCtorParamInit()
        {
            return new JsonParameterInfoValues[2]
            {
                new JsonParameterInfoValues
                {
                    Name = "Channels",
                    ParameterType = typeof(IEnumerable<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto>),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true
                },
                new JsonParameterInfoValues
                {
                    Name = "DefaultChannel",
                    ParameterType = typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateChannelDto),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true
                }
            };
        }

        /// <summary>
        /// Cached like AgentUpdateChannelsDto: the first read resolves through Options.GetTypeInfo
        /// and stores the cast result in _AgentUpdateResponseDto.
        /// </summary>
        public JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto> AgentUpdateResponseDto => _AgentUpdateResponseDto ?? (_AgentUpdateResponseDto = (JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto>)Options.GetTypeInfo(typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto)));

        /// <summary>
        /// Builds metadata for the update response. Its member list, parameter list and writer come
        /// from AgentUpdateResponseDtoPropInit, AgentUpdateResponseDtoCtorParamInit and
        /// AgentUpdateResponseDtoSerializeHandler.
        /// </summary>
        private JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto> Create_AgentUpdateResponseDto(JsonSerializerOptions options)
        {
            // As with the other DTOs, a converter found in the options replaces the object
            // description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto>(options, out JsonTypeInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto>? jsonTypeInfo))
            {
                JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto> objectInfo = new JsonObjectInfoValues<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = delegate(object[] args) 
                    {
                        // Casting args[0] to bool unboxes it, so that slot must always hold a
                        // boxed bool. args[1] is a reference cast to AgentVersionDto and accepts
                        // null.
                        CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto obj = new CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto
                        {
                            UpdateRequired = (bool)args[0],
                            TargetVersion = (CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentVersionDto)args[1]
                        };
                        return obj;
                    }
,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => AgentUpdateResponseDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentUpdateResponseDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                    SerializeHandler = AgentUpdateResponseDtoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<CALTANOR.RelayProxy.Shared.DTO.Agent.Update.AgentUpdateResponseDto>(options, objectInfo);
                // Number handling for the response, including its bool flag, is left to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamped with this context on both branches, matching the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
