using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace vim
{
    #region JsonContext
    [GeneratedCode("System.Text.Json.SourceGeneration", "8.0.10.46610")]
    [JsonSerializable(typeof (vim.ServerInfo), GenerationMode = JsonSourceGenerationMode.Metadata)]
    public class JServerInfoContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions();

        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<List<vim.ServerInfo.Bucket>> _ListBucket;
        private JsonTypeInfo<vim.ServerInfo> _ServerInfo;
        private JsonTypeInfo<vim.ServerInfo.Bucket> _Bucket;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<string> _String;

        public JServerInfoContext()
            : base((JsonSerializerOptions) null)
        {
        }

        public JServerInfoContext(JsonSerializerOptions options)
            : base(options)
        {
        }

        public static JServerInfoContext Default { get; } = new JServerInfoContext(new JsonSerializerOptions(JServerInfoContext.s_defaultOptions));

        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = JServerInfoContext.s_defaultOptions;

        public JsonTypeInfo<bool> Boolean => this._Boolean ?? (this._Boolean = (JsonTypeInfo<bool>) this.Options.GetTypeInfo(typeof (bool)));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, (JsonConverter) JsonMetadataServices.BooleanConverter);
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<List<vim.ServerInfo.Bucket>> ListBucket => this._ListBucket ?? (this._ListBucket = (JsonTypeInfo<List<vim.ServerInfo.Bucket>>) this.Options.GetTypeInfo(typeof (List<vim.ServerInfo.Bucket>)));

        private JsonTypeInfo<List<vim.ServerInfo.Bucket>> Create_ListBucket(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<List<vim.ServerInfo.Bucket>>(options, out JsonTypeInfo<List<vim.ServerInfo.Bucket>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<vim.ServerInfo.Bucket>> collectionInfo = new JsonCollectionInfoValues<List<vim.ServerInfo.Bucket>>()
                {
                    ObjectCreator = (Func<List<vim.ServerInfo.Bucket>>) (() => new List<vim.ServerInfo.Bucket>()),
                    SerializeHandler = (Action<Utf8JsonWriter, List<vim.ServerInfo.Bucket>>) null
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<vim.ServerInfo.Bucket>, vim.ServerInfo.Bucket>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
            }
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<vim.ServerInfo> ServerInfo => this._ServerInfo ?? (this._ServerInfo = (JsonTypeInfo<vim.ServerInfo>) this.Options.GetTypeInfo(typeof (vim.ServerInfo)));

        private JsonTypeInfo<vim.ServerInfo> Create_ServerInfo(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<vim.ServerInfo>(options, out JsonTypeInfo<vim.ServerInfo> jsonTypeInfo))
            {
                JsonObjectInfoValues<vim.ServerInfo> objectInfo = new JsonObjectInfoValues<vim.ServerInfo>()
                {
                    ObjectCreator = (Func<vim.ServerInfo>) (() => new vim.ServerInfo()),
                    ObjectWithParameterizedConstructorCreator = (Func<object[], vim.ServerInfo>) null,
                    PropertyMetadataInitializer = (Func<JsonSerializerContext, JsonPropertyInfo[]>) (_ => JServerInfoContext.ServerInfoPropInit(options)),
                    ConstructorParameterMetadataInitializer = (Func<JsonParameterInfoValues[]>) null,
                    SerializeHandler = (Action<Utf8JsonWriter, vim.ServerInfo>) null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<vim.ServerInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
            }
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ServerInfoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[6];
            JsonPropertyInfoValues<string> jsonPropertyInfoValues1 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo) obj).host),
                Setter = (Action<object, string>) ((obj, value) => ((vim.ServerInfo) obj).host = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "host",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues1);
            JsonPropertyInfoValues<int> jsonPropertyInfoValues2 = new JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<int>) null,
                Getter = (Func<object, int>) (obj => ((vim.ServerInfo) obj).port),
                Setter = (Action<object, int>) ((obj, value) => ((vim.ServerInfo) obj).port = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "port",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, jsonPropertyInfoValues2);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues3 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo) obj).id),
                Setter = (Action<object, string>) ((obj, value) => ((vim.ServerInfo) obj).id = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "id",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues3);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues4 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo) obj).protocol),
                Setter = (Action<object, string>) ((obj, value) => ((vim.ServerInfo) obj).protocol = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "protocol",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues4);
            JsonPropertyInfoValues<List<vim.ServerInfo.Bucket>> jsonPropertyInfoValues5 = new JsonPropertyInfoValues<List<vim.ServerInfo.Bucket>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<List<vim.ServerInfo.Bucket>>) null,
                Getter = (Func<object, List<vim.ServerInfo.Bucket>>) (obj => ((vim.ServerInfo) obj).buckets),
                Setter = (Action<object, List<vim.ServerInfo.Bucket>>) ((obj, value) => ((vim.ServerInfo) obj).buckets = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "buckets",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[4] = JsonMetadataServices.CreatePropertyInfo<List<vim.ServerInfo.Bucket>>(options, jsonPropertyInfoValues5);
            JsonPropertyInfoValues<bool> jsonPropertyInfoValues6 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo),
                Converter = (JsonConverter<bool>) null,
                Getter = (Func<object, bool>) (obj => ((vim.ServerInfo) obj).Ready),
                Setter = (Action<object, bool>) null,
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "Ready",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues6);
            return jsonPropertyInfoArray;
        }

        public JsonTypeInfo<vim.ServerInfo.Bucket> Bucket => this._Bucket ?? (this._Bucket = (JsonTypeInfo<vim.ServerInfo.Bucket>) this.Options.GetTypeInfo(typeof (vim.ServerInfo.Bucket)));

        private JsonTypeInfo<vim.ServerInfo.Bucket> Create_Bucket(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<vim.ServerInfo.Bucket>(options, out JsonTypeInfo<vim.ServerInfo.Bucket> jsonTypeInfo))
            {
                JsonObjectInfoValues<vim.ServerInfo.Bucket> objectInfo = new JsonObjectInfoValues<vim.ServerInfo.Bucket>()
                {
                    ObjectCreator = (Func<vim.ServerInfo.Bucket>) (() => new vim.ServerInfo.Bucket()),
                    ObjectWithParameterizedConstructorCreator = (Func<object[], vim.ServerInfo.Bucket>) null,
                    PropertyMetadataInitializer = (Func<JsonSerializerContext, JsonPropertyInfo[]>) (_ => JServerInfoContext.BucketPropInit(options)),
                    ConstructorParameterMetadataInitializer = (Func<JsonParameterInfoValues[]>) null,
                    SerializeHandler = (Action<Utf8JsonWriter, vim.ServerInfo.Bucket>) null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<vim.ServerInfo.Bucket>(options, objectInfo);
                jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
            }
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] BucketPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[3];
            JsonPropertyInfoValues<string> jsonPropertyInfoValues1 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo.Bucket),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo.Bucket) obj).id),
                Setter = (Action<object, string>) ((obj, value) => ((vim.ServerInfo.Bucket) obj).id = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "id",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues1);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues2 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo.Bucket),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo.Bucket) obj).name),
                Setter = (Action<object, string>) ((obj, value) => ((vim.ServerInfo.Bucket) obj).name = value),
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "name",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues2);
            JsonPropertyInfoValues<string> jsonPropertyInfoValues3 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof (vim.ServerInfo.Bucket),
                Converter = (JsonConverter<string>) null,
                Getter = (Func<object, string>) (obj => ((vim.ServerInfo.Bucket) obj).Name),
                Setter = (Action<object, string>) null,
                IgnoreCondition = new JsonIgnoreCondition?(),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = new JsonNumberHandling?(),
                PropertyName = "Name",
                JsonPropertyName = (string) null
            };
            jsonPropertyInfoArray[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues3);
            return jsonPropertyInfoArray;
        }

        public JsonTypeInfo<int> Int32 => this._Int32 ?? (this._Int32 = (JsonTypeInfo<int>) this.Options.GetTypeInfo(typeof (int)));

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, (JsonConverter) JsonMetadataServices.Int32Converter);
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<string> String => this._String ?? (this._String = (JsonTypeInfo<string>) this.Options.GetTypeInfo(typeof (string)));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!JServerInfoContext.TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, (JsonConverter) JsonMetadataServices.StringConverter);
            jsonTypeInfo.OriginatingResolver = (IJsonTypeInfoResolver) this;
            return jsonTypeInfo;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter converter = JServerInfoContext.GetRuntimeConverterForType(typeof (TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int index = 0; index < options.Converters.Count; index++)
            {
                JsonConverter converter = options.Converters[index];
                if (converter != null && converter.CanConvert(type))
                    return JServerInfoContext.ExpandConverter(type, converter, options, false);
            }
            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter == null || converter is JsonConverterFactory)
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
            return converter;
        }

        public override JsonTypeInfo GetTypeInfo(Type type)
        {
            this.Options.TryGetTypeInfo(type, out JsonTypeInfo jsonTypeInfo);
            return jsonTypeInfo;
        }

        JsonTypeInfo IJsonTypeInfoResolver.GetTypeInfo(
          Type type,
          JsonSerializerOptions options)
        {
            if (type == typeof (bool))
                return (JsonTypeInfo) this.Create_Boolean(options);
            if (type == typeof (List<vim.ServerInfo.Bucket>))
                return (JsonTypeInfo) this.Create_ListBucket(options);
            if (type == typeof (vim.ServerInfo))
                return (JsonTypeInfo) this.Create_ServerInfo(options);
            if (type == typeof (vim.ServerInfo.Bucket))
                return (JsonTypeInfo) this.Create_Bucket(options);
            if (type == typeof (int))
                return (JsonTypeInfo) this.Create_Int32(options);
            return type == typeof (string) ? (JsonTypeInfo) this.Create_String(options) : (JsonTypeInfo) null;
        }
    }
    #endregion
}
