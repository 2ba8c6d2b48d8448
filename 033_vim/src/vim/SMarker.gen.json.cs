using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable annotations // Nullable annotations applied to project.

namespace vim
{
    public partial class SMarker {
        /// <summary>
        /// Context that provides JsonTypeInfo metadata and instances for vim.SMarker.JCustom and its dependency graph using source generation.
        /// </summary>
        [JsonSerializable(typeof(global::vim.SMarker.JCustom), GenerationMode = JsonSourceGenerationMode.Metadata)]
        [GeneratedCode("System.Text.Json.SourceGeneration", "8.0.10.46610")]
        private partial class JCustomContext : JsonSerializerContext, IJsonTypeInfoResolver
        {
            private JsonTypeInfo<bool> _Boolean;
            private JsonTypeInfo<bool?> _NullableBoolean;
            private JsonTypeInfo<List<global::vim.SMarker.JStatus>> _ListJStatus;
            private JsonTypeInfo<List<global::vim.SMarker.JType>> _ListJType;
            private JsonTypeInfo<List<global::vim.SMarker.JWorkflow>> _ListJWorkflow;
            private JsonTypeInfo<List<string>> _ListString;
            private JsonTypeInfo<global::vim.SMarker.JCustom> _JCustom;
            private JsonTypeInfo<global::vim.SMarker.JStatus> _JStatus;
            private JsonTypeInfo<global::vim.SMarker.JType> _JType;
            private JsonTypeInfo<global::vim.SMarker.JWorkflow> _JWorkflow;
            private JsonTypeInfo<int> _Int32;
            private JsonTypeInfo<string> _String;

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<bool> Boolean
            {
                get => _Boolean ?? (_Boolean = (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="bool"/>.
            /// </summary>
            private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
            {
                JsonTypeInfo<bool> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out jsonTypeInfo))
                {
                    jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
                }
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<bool?> NullableBoolean
            {
                get => _NullableBoolean ?? (_NullableBoolean = (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="bool?"/>.
            /// </summary>
            private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
            {
                JsonTypeInfo<bool?> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out jsonTypeInfo))
                {
                    JsonConverter converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                    jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
                }
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<List<global::vim.SMarker.JStatus>> ListJStatus
            {
                get => _ListJStatus ?? (_ListJStatus = (JsonTypeInfo<List<global::vim.SMarker.JStatus>>)Options.GetTypeInfo(typeof(List<global::vim.SMarker.JStatus>)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="List{SMarker.JStatus}"/>.
            /// </summary>
            private JsonTypeInfo<List<global::vim.SMarker.JStatus>> Create_ListJStatus(JsonSerializerOptions options)
            {
                JsonTypeInfo<List<global::vim.SMarker.JStatus>> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::vim.SMarker.JStatus>>(options, out jsonTypeInfo))
                {
                    var collectionInfo = new JsonCollectionInfoValues<List<global::vim.SMarker.JStatus>>
                    {
                        ObjectCreator = () => new List<global::vim.SMarker.JStatus>(),
                        SerializeHandler = null
                    };

                    jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::vim.SMarker.JStatus>, global::vim.SMarker.JStatus>(options, collectionInfo);
                    jsonTypeInfo.NumberHandling = null;
                }
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<List<global::vim.SMarker.JType>> ListJType
            {
                get => _ListJType ?? (_ListJType = (JsonTypeInfo<List<global::vim.SMarker.JType>>)Options.GetTypeInfo(typeof(List<global::vim.SMarker.JType>)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="List{SMarker.JType}"/>.
            /// </summary>
            private JsonTypeInfo<List<global::vim.SMarker.JType>> Create_ListJType(JsonSerializerOptions options)
            {
                JsonTypeInfo<List<global::vim.SMarker.JType>> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::vim.SMarker.JType>>(options, out jsonTypeInfo))
                {
                    var collectionInfo = new JsonCollectionInfoValues<List<global::vim.SMarker.JType>>
                    {
                        ObjectCreator = () => new List<global::vim.SMarker.JType>(),
                        SerializeHandler = null
                    };

                    jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::vim.SMarker.JType>, global::vim.SMarker.JType>(options, collectionInfo);
                    jsonTypeInfo.NumberHandling = null;
                }
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<List<global::vim.SMarker.JWorkflow>> ListJWorkflow
            {
                get => _ListJWorkflow ?? (_ListJWorkflow = (JsonTypeInfo<List<global::vim.SMarker.JWorkflow>>)Options.GetTypeInfo(typeof(List<global::vim.SMarker.JWorkflow>)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="List{SMarker.JWorkflow}"/>.
            /// </summary>
            private JsonTypeInfo<List<global::vim.SMarker.JWorkflow>> Create_ListJWorkflow(JsonSerializerOptions options)
            {
                JsonTypeInfo<List<global::vim.SMarker.JWorkflow>> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<List<global::vim.SMarker.JWorkflow>>(options, out jsonTypeInfo))
                {
                    var collectionInfo = new JsonCollectionInfoValues<List<global::vim.SMarker.JWorkflow>>
                    {
                        ObjectCreator = () => new List<global::vim.SMarker.JWorkflow>(),
                        SerializeHandler = null
                    };

                    jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<global::vim.SMarker.JWorkflow>, global::vim.SMarker.JWorkflow>(options, collectionInfo);
                    jsonTypeInfo.NumberHandling = null;
                }
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<List<string>> ListString
            {
                get => _ListString ?? (_ListString = (JsonTypeInfo<List<string>>)Options.GetTypeInfo(typeof(List<string>)));
            }

            /// <summary>
            /// Creates serialization metadata for <see cref="List{string}"/>.
            /// </summary>
            private JsonTypeInfo<List<string>> Create_ListString(JsonSerializerOptions options)
            {
                JsonTypeInfo<List<string>> jsonTypeInfo;
                if (!TryGetTypeInfoForRuntimeCustomConverter<List<string>>(options, out jsonTypeInfo))
                {
                    var collectionInfo = new JsonCollectionInfoValues<List<string>>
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

            /// <summary>
            /// Defines the source generated JSON serialization contract metadata for a given type.
            /// </summary>
            public JsonTypeInfo<global::vim.SMarker.JCustom> JCustom
            {
                get => _JCustom ?? (_JCustom = (JsonTypeInfo<global::vim.SMarker.JCustom>)Options.GetTypeInfo(typeof(global::vim.SMarker.JCustom)));
            }
        }
    }
}
