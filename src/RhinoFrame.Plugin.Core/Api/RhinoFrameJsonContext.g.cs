#nullable enable
namespace RhinoFrame.Plugin.Core
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.ProvidersResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.CreateUploadRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.CreateUploadResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.CreateRenderJobRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.CreateRenderJobResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.RenderJobResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.RenderJobResultResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.LayerMaskRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.LayerMaskResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RhinoFrame.Plugin.Core.RhinoLayersResponse))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "7.0.10.26716")]
    internal partial class RhinoFrameJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Type>? _Type;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities>? _ProviderCapabilities;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>? _Decimal;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor>? _ProviderModelDescriptor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor>>? _IReadOnlyListProviderModelDescriptor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderDescriptor>? _ProviderDescriptor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RhinoFrame.Plugin.Core.ProviderDescriptor>>? _IReadOnlyListProviderDescriptor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProvidersResponse>? _ProvidersResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.CreateUploadRequest>? _CreateUploadRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.CreateUploadResponse>? _CreateUploadResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.RenderJobInputBundle>? _RenderJobInputBundle;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.CreateRenderJobRequest>? _CreateRenderJobRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.CreateRenderJobResponse>? _CreateRenderJobResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?>? _NullableDecimal;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.RenderJobResponse>? _RenderJobResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.RenderJobResultResponse>? _RenderJobResultResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.LayerMaskRequest>? _LayerMaskRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.LayerMaskItem>? _LayerMaskItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RhinoFrame.Plugin.Core.LayerMaskItem>>? _IReadOnlyListLayerMaskItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.LayerMaskResponse>? _LayerMaskResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.RhinoLayerInfo>? _RhinoLayerInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RhinoFrame.Plugin.Core.RhinoLayerInfo>>? _IReadOnlyListRhinoLayerInfo;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.RhinoLayersResponse>? _RhinoLayersResponse;

        private static global::RhinoFrame.Plugin.Core.RhinoFrameJsonContext? s_defaultContext;

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.Type type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Type> Type => (_Type ??= Create_Type(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Type> Create_Type(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Type> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(global::System.Type)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Type>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Type>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetUnsupportedTypeConverter<global::System.Type>());
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.String type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String => (_String ??= Create_String(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(string)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.Boolean type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => (_Boolean ??= Create_Boolean(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(bool)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.Int32 type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => (_Int32 ??= Create_Int32(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(int)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.Nullable{System.Int32} type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32 => (_NullableInt32 ??= Create_NullableInt32(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(int?)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options));
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the RhinoFrame.Plugin.Core.ProviderCapabilities type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities> ProviderCapabilities => (_ProviderCapabilities ??= Create_ProviderCapabilities(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities> Create_ProviderCapabilities(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities>(options, customConverter);
            }
            else
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RhinoFrame.Plugin.Core.ProviderCapabilities>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RhinoFrame.Plugin.Core.ProviderCapabilities((bool)args[0], (bool)args[1], (int?)args[2], (bool)args[3], (bool)args[4]),
                    PropertyMetadataInitializer = _ => ProviderCapabilitiesPropInit(options),
                    ConstructorParameterMetadataInitializer = ProviderCapabilitiesCtorParamInit,
                    NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict,
                    SerializeHandler = ProviderCapabilitiesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RhinoFrame.Plugin.Core.ProviderCapabilities>(options, objectInfo);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProviderCapabilitiesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Type>
            {
                IsProperty = true,
                IsPublic = false,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EqualityContract",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = static obj => ((global::RhinoFrame.Plugin.Core.ProviderCapabilities)obj).TextToImage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Deserialization of init-only properties is currently not supported in source generation mode.") /* init-only property */,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TextToImage",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = static obj => ((global::RhinoFrame.Plugin.Core.ProviderCapabilities)obj).ImageToImage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Deserialization of init-only properties is currently not supported in source generation mode.") /* init-only property */,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ImageToImage",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = static obj => ((global::RhinoFrame.Plugin.Core.ProviderCapabilities)obj).MaxInputImages,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Deserialization of init-only properties is currently not supported in source generation mode.") /* init-only property */,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MaxInputImages",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = static obj => ((global::RhinoFrame.Plugin.Core.ProviderCapabilities)obj).Masks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Deserialization of init-only properties is currently not supported in source generation mode.") /* init-only property */,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Masks",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RhinoFrame.Plugin.Core.ProviderCapabilities),
                Converter = null,
                Getter = static obj => ((global::RhinoFrame.Plugin.Core.ProviderCapabilities)obj).DepthControl,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Deserialization of init-only properties is currently not supported in source generation mode.") /* init-only property */,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DepthControl",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void ProviderCapabilitiesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RhinoFrame.Plugin.Core.ProviderCapabilities? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_TextToImage, value.TextToImage);
            writer.WriteBoolean(PropName_ImageToImage, value.ImageToImage);
            writer.WritePropertyName(PropName_MaxInputImages);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MaxInputImages, Default.NullableInt32);
            writer.WriteBoolean(PropName_Masks, value.Masks);
            writer.WriteBoolean(PropName_DepthControl, value.DepthControl);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProviderCapabilitiesCtorParamInit()
        {
            var parameters = new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "TextToImage",
                    ParameterType = typeof(bool),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default(bool)!
                },
                new()
                {
                    Name = "ImageToImage",
                    ParameterType = typeof(bool),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default(bool)!
                },
                new()
                {
                    Name = "MaxInputImages",
                    ParameterType = typeof(int?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default(int?)!
                },
                new()
                {
                    Name = "Masks",
                    ParameterType = typeof(bool),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default(bool)!
                },
                new()
                {
                    Name = "DepthControl",
                    ParameterType = typeof(bool),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default(bool)!
                },
            };

            return parameters;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the System.Decimal type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Decimal => (_Decimal ??= Create_Decimal(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Create_Decimal(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(decimal)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal>(options, customConverter);
            }
            else
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the default JsonTypeInfo for the RhinoFrame.Plugin.Core.ProviderModelDescriptor type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor> ProviderModelDescriptor => (_ProviderModelDescriptor ??= Create_ProviderModelDescriptor(Options, makeReadOnly: true))!;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor> Create_ProviderModelDescriptor(global::System.Text.Json.JsonSerializerOptions options, bool makeReadOnly)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor> jsonTypeInfo;

            if (options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(options, typeof(global::RhinoFrame.Plugin.Core.ProviderModelDescriptor)) is { } customConverter)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor>(options, customConverter);
            }
            else
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RhinoFrame.Plugin.Core.ProviderModelDescriptor((string)args[0], (string)args[1], (bool)args[2], (decimal)args[3], (global::RhinoFrame.Plugin.Core.ProviderCapabilities)args[4]),
                    PropertyMetadataInitializer = _ => ProviderModelDescriptorPropInit(options),
                    ConstructorParameterMetadataInitializer = ProviderModelDescriptorCtorParamInit,
                    NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict,
                    SerializeHandler = ProviderModelDescriptorSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RhinoFrame.Plugin.Core.ProviderModelDescriptor>(options, objectInfo);
            }

            if (makeReadOnly)
            {
                jsonTypeInfo.MakeReadOnly();
            }

            return jsonTypeInfo;
        }
    }
}
#nullable restore
