using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace amazon.lib
{
    [JsonSerializable(typeof(JProjectInfo), GenerationMode = JsonSourceGenerationMode.Metadata)]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "8.0.10.46610")]
    public class JProjectInfoContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool> _Boolean;
        private JsonTypeInfo<JProjectInfo> _JProjectInfo;
        private JsonTypeInfo<JProjectInfo.JRevision> _JRevision;
        private JsonTypeInfo<JProjectInfo.JRole> _JRole;
        private JsonTypeInfo<JProjectInfo.JUser> _JUser;
        private JsonTypeInfo<List<string>> _ListString;
        private JsonTypeInfo<DateTime> _DateTime;
        private JsonTypeInfo<int> _Int32;
        private JsonTypeInfo<string> _String;

        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<JProjectInfo> JProjectInfo => _JProjectInfo ??= (JsonTypeInfo<JProjectInfo>)Options.GetTypeInfo(typeof(JProjectInfo));

        private JsonTypeInfo<JProjectInfo> Create_JProjectInfo(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<JProjectInfo>(options, out JsonTypeInfo<JProjectInfo> jsonTypeInfo))
            {
                JsonObjectInfoValues<JProjectInfo> objectInfo = new()
                {
                    ObjectCreator = () => new JProjectInfo(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JProjectInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<JProjectInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] JProjectInfoPropInit(JsonSerializerOptions options)
        {
            var propInfo1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).id,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "id",
                JsonPropertyName = default
            };
            var propInfo2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).uuid,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).uuid = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "uuid",
                JsonPropertyName = default
            };
            var propInfo3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).title,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).title = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "title",
                JsonPropertyName = default
            };
            var propInfo4 = new JsonPropertyInfoValues<global::amazon.lib.JProjectInfo.JUser>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).owner,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).owner = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "owner",
                JsonPropertyName = default
            };
            var propInfo5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).frozen,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).frozen = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "frozen",
                JsonPropertyName = default
            };
            var propInfo6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).archived,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).archived = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "archived",
                JsonPropertyName = default
            };
            var propInfo7 = new JsonPropertyInfoValues<global::amazon.lib.JProjectInfo.JRevision>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).revision,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).revision = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "revision",
                JsonPropertyName = default
            };
            var propInfo8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).isLocal,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).isLocal = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "isLocal",
                JsonPropertyName = default
            };
            var propInfo9 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).localPath,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).localPath = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "localPath",
                JsonPropertyName = default
            };
            var propInfo10 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).license_id,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).license_id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "license_id",
                JsonPropertyName = default
            };
            var propInfo11 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).abbreviate,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).abbreviate = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "abbreviate",
                JsonPropertyName = default
            };
            var propInfo12 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).disableRegularIssueCreation,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).disableRegularIssueCreation = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "disableRegularIssueCreation",
                JsonPropertyName = default
            };
            var propInfo13 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).preview,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).preview = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "preview",
                JsonPropertyName = default
            };
            var propInfo14 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).smallPreview,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).smallPreview = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "smallPreview",
                JsonPropertyName = default
            };
            var propInfo15 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).accessLevel,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).accessLevel = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "accessLevel",
                JsonPropertyName = default
            };
            var propInfo16 = new JsonPropertyInfoValues<List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).issueTags,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).issueTags = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "issueTags",
                JsonPropertyName = default
            };
            var propInfo17 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).licenseRole,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).licenseRole = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "licenseRole",
                JsonPropertyName = default
            };
            var propInfo18 = new JsonPropertyInfoValues<global::amazon.lib.JProjectInfo.JRole>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo)obj).role,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo)obj).role = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "role",
                JsonPropertyName = default
            };

            var properties = new JsonPropertyInfo[18];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo1);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo2);
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo3);
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::amazon.lib.JProjectInfo.JUser>(options, propInfo4);
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, propInfo5);
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, propInfo6);
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::amazon.lib.JProjectInfo.JRevision>(options, propInfo7);
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, propInfo8);
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo9);
            properties[9] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo10);
            properties[10] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo11);
            properties[11] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo12);
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo13);
            properties[13] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo14);
            properties[14] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo15);
            properties[15] = JsonMetadataServices.CreatePropertyInfo<List<string>>(options, propInfo16);
            properties[16] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo17);
            properties[17] = JsonMetadataServices.CreatePropertyInfo<global::amazon.lib.JProjectInfo.JRole>(options, propInfo18);
            return properties;
        }

        public JsonTypeInfo<JProjectInfo.JRevision> JRevision => _JRevision ??= (JsonTypeInfo<JProjectInfo.JRevision>)Options.GetTypeInfo(typeof(JProjectInfo.JRevision));

        private JsonTypeInfo<JProjectInfo.JRevision> Create_JRevision(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<JProjectInfo.JRevision>(options, out JsonTypeInfo<JProjectInfo.JRevision> jsonTypeInfo))
            {
                JsonObjectInfoValues<JProjectInfo.JRevision> objectInfo = new()
                {
                    ObjectCreator = () => new JProjectInfo.JRevision(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JRevisionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<JProjectInfo.JRevision>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] JRevisionPropInit(JsonSerializerOptions options)
        {
            var propInfo1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRevision),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRevision)obj).number,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRevision)obj).number = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "number",
                JsonPropertyName = default
            };
            var propInfo2 = new JsonPropertyInfoValues<global::amazon.lib.JProjectInfo.JUser>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRevision),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRevision)obj).author,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRevision)obj).author = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "author",
                JsonPropertyName = default
            };
            var propInfo3 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRevision),
                Converter = (JsonConverter<DateTime>)ExpandConverter(typeof(DateTime), new vim.JsonConverters.CloudDateTimeConverter(), options, true),
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRevision)obj).created,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRevision)obj).created = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "created",
                JsonPropertyName = default
            };
            var propInfo4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRevision),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRevision)obj).description,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRevision)obj).description = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "description",
                JsonPropertyName = default
            };
            var propInfo5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRevision),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRevision)obj).project_version,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRevision)obj).project_version = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "project_version",
                JsonPropertyName = default
            };

            var properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo1);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::amazon.lib.JProjectInfo.JUser>(options, propInfo2);
            properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, propInfo3);
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo4);
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo5);
            return properties;
        }

        public JsonTypeInfo<JProjectInfo.JRole> JRole => _JRole ??= (JsonTypeInfo<JProjectInfo.JRole>)Options.GetTypeInfo(typeof(JProjectInfo.JRole));

        private JsonTypeInfo<JProjectInfo.JRole> Create_JRole(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<JProjectInfo.JRole>(options, out JsonTypeInfo<JProjectInfo.JRole> jsonTypeInfo))
            {
                JsonObjectInfoValues<JProjectInfo.JRole> objectInfo = new()
                {
                    ObjectCreator = () => new JProjectInfo.JRole(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JRolePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<JProjectInfo.JRole>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] JRolePropInit(JsonSerializerOptions options)
        {
            var propInfo1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JRole),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JRole)obj).Class,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JRole)obj).Class = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Class",
                JsonPropertyName = @"class"
            };

            var properties = new JsonPropertyInfo[1];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo1);
            return properties;
        }

        public JsonTypeInfo<JProjectInfo.JUser> JUser => _JUser ??= (JsonTypeInfo<JProjectInfo.JUser>)Options.GetTypeInfo(typeof(JProjectInfo.JUser));

        private JsonTypeInfo<JProjectInfo.JUser> Create_JUser(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<JProjectInfo.JUser>(options, out JsonTypeInfo<JProjectInfo.JUser> jsonTypeInfo))
            {
                JsonObjectInfoValues<JProjectInfo.JUser> objectInfo = new()
                {
                    ObjectCreator = () => new JProjectInfo.JUser(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JUserPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<JProjectInfo.JUser>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] JUserPropInit(JsonSerializerOptions options)
        {
            var propInfo1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JUser),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JUser)obj).id,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JUser)obj).id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "id",
                JsonPropertyName = default
            };
            var propInfo2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::amazon.lib.JProjectInfo.JUser),
                Converter = null,
                Getter = static obj => ((global::amazon.lib.JProjectInfo.JUser)obj).fullname,
                Setter = static (obj, value) => ((global::amazon.lib.JProjectInfo.JUser)obj).fullname = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "fullname",
                JsonPropertyName = default
            };

            var properties = new JsonPropertyInfo[2];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, propInfo1);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, propInfo2);
            return properties;
        }

        public JsonTypeInfo<List<string>> ListString => _ListString ??= (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>));

        private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out JsonTypeInfo<List<string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<List<string>> collectionInfo = new()
                {
                    ObjectCreator = () => new List<string>(),
                    SerializeHandler = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<DateTime> DateTime => _DateTime ??= (JsonTypeInfo<DateTime>)Options.GetTypeInfo(typeof(DateTime));

        private JsonTypeInfo<DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<DateTime>(options, out JsonTypeInfo<DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static readonly JsonSerializerOptions s_defaultOptions = new JsonSerializerOptions();
        public static JProjectInfoContext Default { get; } = new JProjectInfoContext(new JsonSerializerOptions(s_defaultOptions));
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        public JProjectInfoContext() : base(null)
        {
        }
        public JProjectInfoContext(JsonSerializerOptions options) : base(options)
        {
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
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
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is JsonConverterFactory)
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }

            return converter;
        }

        public override JsonTypeInfo GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo jsonTypeInfo);
            return jsonTypeInfo;
        }

        JsonTypeInfo IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::amazon.lib.JProjectInfo))
            {
                return Create_JProjectInfo(options);
            }

            if (type == typeof(global::amazon.lib.JProjectInfo.JRevision))
            {
                return Create_JRevision(options);
            }

            if (type == typeof(global::amazon.lib.JProjectInfo.JRole))
            {
                return Create_JRole(options);
            }

            if (type == typeof(global::amazon.lib.JProjectInfo.JUser))
            {
                return Create_JUser(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
