/*
 * Builds the System.Text.Json contracts for three nested SMarker types: JCustom, a container of
 * status, workflow and type lists; JStatus, with nine string and bool? members; and JType. Each
 * Create_ method first asks the base context whether a converter registered in the options handles
 * the type. Only when none does, it assembles object metadata from a parameterless creator and a
 * property initializer that runs when member metadata is first needed. Either way, the resulting
 * contract records this context as its originating resolver. The public JStatus and JType
 * properties cache whatever Options.GetTypeInfo returns in backing fields, so later reads skip the
 * options lookup.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace vim
{
    public partial class SMarker
    {
        private partial class JCustomContext : JsonSerializerContext
        {
            /// <summary>
            /// Produces the contract for JCustom, either one backed by a converter from the options
            /// or object metadata whose three list members are described by JCustomPropInit.
            /// </summary>
            private JsonTypeInfo<SMarker.JCustom> Create_JCustom(JsonSerializerOptions options)
            {
                // When options.Converters supplies a converter for JCustom, that converter's
                // contract is used as is, and the member metadata below never applies to this
                // type.
                if (!TryGetTypeInfoForRuntimeCustomConverter<SMarker.JCustom>(options, out JsonTypeInfo<SMarker.JCustom> jsonTypeInfo))
                {
                    // Deserialization creates an empty JCustom through the parameterless
                    // constructor and then assigns each member through its setter. With no
                    // parameterized creator, the JSON is never bound to constructor arguments.
                    // With no SerializeHandler, writing always goes through the per-property
                    // metadata path.
                    var objectInfo = new JsonObjectInfoValues<SMarker.JCustom>
                    {
                        ObjectCreator = () => new SMarker.JCustom(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => JCustomPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        SerializeHandler = null
                    };

                    // Combines the creator and the lazy property initializer into one contract
                    // bound to these options.
                    jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SMarker.JCustom>(options, objectInfo);
                    // A null NumberHandling leaves number reading and writing to whatever the
                    // options specify.
                    jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
                }

                // Set in both branches, so a converter-backed contract is also marked as coming
                // from this context.
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }
            /// <summary>
            /// Returns one JsonPropertyInfo per JCustom member, in the order the array is filled.
            /// For example, {"statuses":[…],"workflows":[…],"types":[…]} is written in that member
            /// order. Each list's element contract is looked up from the options, because no
            /// converter is fixed here.
            /// </summary>
            private static JsonPropertyInfo[] JCustomPropInit(JsonSerializerOptions options)
            {
                // The length must equal the number of entries filled below, so adding a member
                // means enlarging this array and using the next index.
                var properties = new JsonPropertyInfo[3];

                // The JSON name comes from "statuses" after any PropertyNamingPolicy in the
                // options, because JsonPropertyName is null. With no IgnoreCondition, the options'
                // DefaultIgnoreCondition decides whether a null list is written. A JSON null is
                // assigned straight through the setter, leaving statuses null.
                var info0 = new JsonPropertyInfoValues<System.Collections.Generic.List<SMarker.JStatus>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JCustom),
                    Converter = null,
                    Getter = static obj => ((SMarker.JCustom)obj).statuses,
                    Setter = static (obj, value) => ((SMarker.JCustom)obj).statuses = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "statuses",
                    JsonPropertyName = null
                };

                // Turns the description into live metadata tied to the same options, so the nested
                // JStatus contract resolves through them too.
                properties[0] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<SMarker.JStatus>>(options, info0);

                // Same pattern for workflows, whose element type JWorkflow gets its contract from
                // the options when first needed.
                var info1 = new JsonPropertyInfoValues<System.Collections.Generic.List<SMarker.JWorkflow>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JCustom),
                    Converter = null,
                    Getter = static obj => ((SMarker.JCustom)obj).workflows,
                    Setter = static (obj, value) => ((SMarker.JCustom)obj).workflows = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "workflows",
                    JsonPropertyName = null
                };

                properties[1] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<SMarker.JWorkflow>>(options, info1);

                // The types list, whose elements use the JType contract created further down.
                var info2 = new JsonPropertyInfoValues<System.Collections.Generic.List<SMarker.JType>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JCustom),
                    Converter = null,
                    Getter = static obj => ((SMarker.JCustom)obj).types,
                    Setter = static (obj, value) => ((SMarker.JCustom)obj).types = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "types",
                    JsonPropertyName = null
                };

                properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<SMarker.JType>>(options, info2);

                // Handing back all three entries is what makes statuses, workflows and types the
                // only members read or written for JCustom.
                return properties;
            }

            /// <summary>
            /// Defines the core, statically generated contract used by
            /// <see cref="JsonSerializer" /> when serializing and deserializing instances of <see cref="SMarker.JStatus" />.
            /// </summary>
            public JsonTypeInfo<SMarker.JStatus> JStatus
            {
                // Caches the first result in _JStatus, so later reads skip Options.GetTypeInfo.
                // The cast assumes the options return a contract typed for JStatus.
                get => _JStatus ?? (_JStatus = (JsonTypeInfo<SMarker.JStatus>)Options.GetTypeInfo(typeof(SMarker.JStatus)));
            }

            /// <summary>
            /// Same two-branch construction as Create_JCustom, with the nine member descriptions
            /// coming from JStatusPropInit.
            /// </summary>
            private JsonTypeInfo<SMarker.JStatus> Create_JStatus(JsonSerializerOptions options)
            {
                // A converter for JStatus in the options replaces the member-by-member metadata
                // below.
                if (!TryGetTypeInfoForRuntimeCustomConverter<SMarker.JStatus>(options, out JsonTypeInfo<SMarker.JStatus> jsonTypeInfo))
                {
                    // Each JStatus in a statuses array is created empty and then filled property
                    // by property from its JSON object.
                    var objectInfo = new JsonObjectInfoValues<SMarker.JStatus>
                    {
                        ObjectCreator = () => new SMarker.JStatus(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => JStatusPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        SerializeHandler = null
                    };

                    // Property metadata is not built yet; JStatusPropInit runs only through the
                    // initializer lambda.
                    jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SMarker.JStatus>(options, objectInfo);
                    jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
                }

                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }
            /// <summary>
            /// Describes nine JStatus members. Four of them (uuid, isStandard, deletedAt,
            /// isDeleted) are skipped on write when null. The other five follow the options'
            /// default. For example, a status with uuid null and name null, under default options,
            /// writes "name":null but no "uuid" key.
            /// </summary>
            private static JsonPropertyInfo[] JStatusPropInit(JsonSerializerOptions options)
            {
                // Sized for exactly nine entries, indices 0 to 8.
                var properties = new JsonPropertyInfo[9];

                // With WhenWritingNull, a status without a uuid omits the key entirely instead of
                // writing "uuid":null.
                var info0 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).uuid,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).uuid = value!,
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "uuid",
                    JsonPropertyName = null
                };

                properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

                // name has no ignore condition of its own, so a null name is written or skipped
                // according to the options' DefaultIgnoreCondition.
                var info1 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).name,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).name = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "name",
                    JsonPropertyName = null
                };

                properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

                var info2 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).description,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).description = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "description",
                    JsonPropertyName = null
                };

                properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

                // category is carried as a plain string, and no value set is enforced here.
                var info3 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).category,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).category = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "category",
                    JsonPropertyName = null
                };

                properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

                // textColor and backgroundColor are read and written as strings unchanged.
                var info4 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).textColor,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).textColor = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "textColor",
                    JsonPropertyName = null
                };

                properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

                var info5 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).backgroundColor,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).backgroundColor = value!,
                    IgnoreCondition = default(JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "backgroundColor",
                    JsonPropertyName = null
                };

                properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

                // Because isStandard is bool?, false and missing stay distinct. false is written
                // as "isStandard":false, while null is omitted under WhenWritingNull.
                var info6 = new JsonPropertyInfoValues<bool?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).isStandard,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).isStandard = value!,
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "isStandard",
                    JsonPropertyName = null
                };

                properties[6] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info6);

                // deletedAt is a string member, so any date text is kept exactly as it appears in
                // the JSON, with no parsing.
                var info7 = new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).deletedAt,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).deletedAt = value!,
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "deletedAt",
                    JsonPropertyName = null
                };

                properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

                // isDeleted is nullable like isStandard. An absent key leaves it null after
                // reading, and null is not written back out.
                var info8 = new JsonPropertyInfoValues<bool?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SMarker.JStatus),
                    Converter = null,
                    Getter = static obj => ((SMarker.JStatus)obj).isDeleted,
                    Setter = static (obj, value) => ((SMarker.JStatus)obj).isDeleted = value!,
                    IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(JsonNumberHandling?),
                    PropertyName = "isDeleted",
                    JsonPropertyName = null
                };

                properties[8] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info8);

                // Returns all nine entries in index order, which is the order their keys are
                // written.
                return properties;
            }

            /// <summary>
            /// Lazily fetched contract for JType, mirroring the JStatus property.
            /// </summary>
            public JsonTypeInfo<SMarker.JType> JType
            {
                // Stores the first result in _JType, so later reads skip the options lookup.
                get => _JType ?? (_JType = (JsonTypeInfo<SMarker.JType>)Options.GetTypeInfo(typeof(SMarker.JType)));
            }

            /// <summary>
            /// Builds the JType contract the same way as the other types, with member metadata
            /// supplied by JTypePropInit.
            /// </summary>
            private JsonTypeInfo<SMarker.JType> Create_JType(JsonSerializerOptions options)
            {
                // A converter for JType found in the options takes precedence over the object
                // metadata below.
                if (!TryGetTypeInfoForRuntimeCustomConverter<SMarker.JType>(options, out JsonTypeInfo<SMarker.JType> jsonTypeInfo))
                {
                    // JType instances are created through the parameterless constructor, and their
                    // members are set afterwards.
                    var objectInfo = new JsonObjectInfoValues<SMarker.JType>
                    {
                        ObjectCreator = () => new SMarker.JType(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => JTypePropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        SerializeHandler = null
                    };

                    // Binds the JType description to the same options used for the lists that
                    // contain it.
                    jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SMarker.JType>(options, objectInfo);
                    jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
                }

                // Marks the returned contract as produced by this context, whichever branch
                // created it.
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }
        }
    }
}
