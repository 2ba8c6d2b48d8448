/*
 * Supplies System.Text.Json with the reading and writing rules for ProjectExternalLinks, its
 * nested types and the primitives they contain, using metadata only rather than hand-written
 * serializers. When the serializer needs a type, the options call the explicit
 * IJsonTypeInfoResolver.GetTypeInfo method at the bottom, which matches the exact type and calls
 * that type's Create_ method. Each Create_ method first lets a converter registered in the options
 * take over the type. Otherwise it builds object, list or value metadata, with property lists
 * filled later by the matching PropInit method. The public properties cache each result per
 * context, and Default is a shared ready-made instance.
 */
namespace vim
{
    /// <summary>
    /// Metadata mode means no direct write routine is produced, which is why every SerializeHandler
    /// below is null and all writing goes through converters walking the property metadata. Naming
    /// ProjectExternalLinks as the root brings in every type reachable from its properties, giving
    /// the fourteen types dispatched at the end.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ProjectExternalLinks), GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "8.0.10.46610")]
    public class JProjectExternalLinks : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// One cache slot per supported type, all starting null. Each is filled the first time the
        /// public property of the same name is read, and the property returns the cached object on
        /// later reads.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>> _ListShortcut;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks> _ProjectExternalLinks;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Asite> _Asite;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Box> _Box;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Forge> _Forge;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore> _Procore;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore.ConnectionSettings> _ConnectionSettings;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.SharePoint> _SharePoint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Shortcut> _Shortcut;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> _UInt64;

        /// <summary>
        /// Reads resolve through Options.GetTypeInfo, which calls back into this context's resolver
        /// method and reaches Create_Boolean. The cast is sound because both the converter path and
        /// the built-in path return JsonTypeInfo&lt;bool&gt;. The ??= stores the result so later
        /// reads skip the lookup.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        /// <summary>
        /// Builds metadata for bool, used by the two getter-only flags on the Procore type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The options' converters are checked before the built-in one, so a user-registered
            // converter for bool overrides the default handling. The same order appears in every
            // Create_ method.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                // The library's Boolean converter accepts only the JSON literals true and false. A
                // string such as "true" in the input raises a JsonException while reading,
                // whatever the options' number handling says.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // Records this context as the source of the metadata. The library uses this to tell
            // metadata produced by this resolver apart from metadata from other resolvers that may
            // be chained into the same options.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for the shortcut lists, shared by the shortcuts properties of both Box and
        /// SharePoint, so both lists follow the same rules.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>> ListShortcut => _ListShortcut ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>));

        /// <summary>
        /// Describes List&lt;Shortcut&gt; as a JSON array whose elements are read and written with
        /// the Shortcut metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>> Create_ListShortcut(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>> jsonTypeInfo))
            {
                // On reading an array, the creator makes a fresh empty list and the elements are
                // appended in array order. A JSON null for a shortcuts property leaves that
                // property null without calling the creator.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>(),
                    SerializeHandler = null
                };

                // The second type argument tells the library the element type. Each element is
                // resolved through the Shortcut entry of the dispatch below, so a converter
                // registered for Shortcut also applies inside these lists.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>, ProjectExternalLinks.Shortcut>(options, objectInfo);
                // Null here means no type-level number rule, so the NumberHandling value set on
                // the options, if any, governs numbers inside the list.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Entry point for the root type; callers typically pass this to JsonSerializer.Serialize
        /// or Deserialize. The first read builds the metadata and later reads return the cached
        /// instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks> ProjectExternalLinks => _ProjectExternalLinks ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks>)Options.GetTypeInfo(typeof(ProjectExternalLinks));

        /// <summary>
        /// Builds object metadata for the root type. Its six members are listed in
        /// ProjectExternalLinksPropInit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks> Create_ProjectExternalLinks(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks> jsonTypeInfo))
            {
                // Reading calls the parameterless constructor first and then assigns each matching
                // JSON member through its setter. JSON members that are absent keep whatever value
                // the constructor gave them.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks>
                {
                    ObjectCreator = static () => new ProjectExternalLinks(),
                    PropertyMetadataInitializer = _ => ProjectExternalLinksPropInit(options),
                    SerializeHandler = null
                };

                // Combines the creator and the deferred property list into the final object
                // metadata for the root type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the six root members in the order they are written: email, procore, box, forge,
        /// sharepoint, asite. A written object looks like
        /// {"email":...,"procore":{...},"box":{...},...}. With the library defaults, null members
        /// are still written as null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectExternalLinksPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below. An unfilled slot would leave
            // a null entry in the array the library consumes.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // Describes a public, non-virtual property. A null Converter means the converter comes
            // from the string metadata. A null IgnoreCondition defers to the options'
            // DefaultIgnoreCondition. A null JsonPropertyName makes PropertyName the JSON key,
            // passed through the options' naming policy if one is set.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).email,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).email = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "email",
                JsonPropertyName = null
            };
            // Turns the description into a live property entry bound to these options. This is
            // where a property converter or naming policy from the options is applied.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // A nested object. Reading it dispatches to Create_Procore. A JSON null stores null,
            // and an absent key leaves the constructor's value.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.Procore>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).procore,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).procore = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "procore",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Nested Box object, resolved through Create_Box. Its only content is a shortcut list.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.Box>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).box,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).box = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "box",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Nested Forge object, resolved through Create_Forge. Every member of that type is a
            // string.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.Forge>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).forge,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).forge = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "forge",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // The JSON key is lower-case "sharepoint" even though the type name is mixed-case.
            // With the default case-sensitive matching, an input key "SharePoint" is not bound and
            // is skipped.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.SharePoint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).sharepoint,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).sharepoint = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "sharepoint",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Nested Asite object, resolved through Create_Asite. It is the largest nested type,
            // with ten members.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.Asite>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks)obj).asite,
                Setter = static (obj, value) => ((ProjectExternalLinks)obj).asite = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "asite",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The finished array becomes the root type's property list, in the order shown.
            return properties;
        }

        /// <summary>
        /// Cached metadata for the nested Asite type, resolved the same way as the other public
        /// properties.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Asite> Asite => _Asite ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Asite>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Asite));

        /// <summary>
        /// Object metadata for Asite. Its ten members come from AsitePropInit, and reading goes
        /// through its parameterless constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Asite> Create_Asite(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Asite>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Asite> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Asite>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Asite(),
                    PropertyMetadataInitializer = _ => AsitePropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Asite>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Ten members, mixing lower camel-case keys (relatedId, externalProjectName, ...) with
        /// Pascal-case keys (WorkspaceId, WorkspaceName, HostName). Because keys are matched
        /// exactly by default, input must use the same casing or those values are skipped. Several
        /// identifiers appear twice, once as ulong and once as a string. Each is read and written
        /// on its own, and nothing here keeps the two in step.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AsitePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            // An unsigned 64-bit number, range 0 to 18446744073709551615. A JSON value of -1 or
            // 1.5 fails with a JsonException. The quoted form "42" is rejected as well unless the
            // options allow reading numbers from strings.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).relatedId,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).relatedId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "relatedId",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // The string twin of relatedId. It is read verbatim, so "42" here and 42 in relatedId
            // are two independent members.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).relatedIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).relatedIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "relatedIdString",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).externalProjectName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).externalProjectName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalProjectName",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).externalCompanyName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).externalCompanyName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyName",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).externalCompanyIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).externalCompanyIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyIdString",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Same ulong rules as relatedId: non-negative whole numbers only. Values above
            // 9223372036854775807 still fit, because the type is unsigned.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).externalCompanyId,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).externalCompanyId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyId",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // The Pascal-case key must match exactly under default options. An input key
            // "workspaceIdString" is not bound and is skipped as an unknown member.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).WorkspaceIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).WorkspaceIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WorkspaceIdString",
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // A ulong under a Pascal-case key. Both the range rule and the exact-key rule apply,
            // so "workspaceId": 5 is skipped and "WorkspaceId": -5 throws.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).WorkspaceId,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).WorkspaceId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WorkspaceId",
                JsonPropertyName = null
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).WorkspaceName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).WorkspaceName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WorkspaceName",
                JsonPropertyName = null
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Last of the ten Asite members, so it is written last within each asite object.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Asite),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Asite)obj).HostName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Asite)obj).HostName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HostName",
                JsonPropertyName = null
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            return properties;
        }

        /// <summary>
        /// Cached metadata for the Box type, which holds one shortcut list.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Box> Box => _Box ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Box>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Box));

        /// <summary>
        /// Object metadata for Box. Members come from BoxPropInit, and instances come from the
        /// parameterless constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Box> Create_Box(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Box>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Box> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Box>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Box(),
                    PropertyMetadataInitializer = _ => BoxPropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Box>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Box carries a single member, so a written box looks like
        /// {"shortcuts":[{"path_id":...,"name":...}]}.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BoxPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // Typed as List<Shortcut>, so reading and writing go through the shared ListShortcut
            // metadata and then Shortcut for each element.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Box),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Box)obj).shortcuts,
                Setter = static (obj, value) => ((ProjectExternalLinks.Box)obj).shortcuts = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "shortcuts",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }

        /// <summary>
        /// Cached metadata for the Forge type. Its members are all strings, so no number rules
        /// apply inside it.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Forge> Forge => _Forge ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Forge>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Forge));

        /// <summary>
        /// Object metadata for Forge, built the same way as the other nested object types.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Forge> Create_Forge(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Forge>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Forge> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Forge>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Forge(),
                    PropertyMetadataInitializer = _ => ForgePropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Forge>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Four string members. Unlike Asite and Procore, Forge has no numeric id, only
        /// relatedIdString and externalCompanyIdString. A JSON number in any of these slots fails,
        /// because the string converter accepts only strings and null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ForgePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Forge),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Forge)obj).relatedIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.Forge)obj).relatedIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "relatedIdString",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Forge),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Forge)obj).externalCompanyName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Forge)obj).externalCompanyName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyName",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Forge),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Forge)obj).externalProjectName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Forge)obj).externalProjectName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalProjectName",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Forge),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Forge)obj).externalCompanyIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.Forge)obj).externalCompanyIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyIdString",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Cached metadata for the Procore type, including its nested connection settings.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore> Procore => _Procore ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Procore));

        /// <summary>
        /// Object metadata for Procore. Its seven members come from ProcorePropInit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore> Create_Procore(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Procore>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Procore>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Procore(),
                    PropertyMetadataInitializer = _ => ProcorePropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Procore>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Seven members: two signed 64-bit ids, two names, a nested settings object and two flags
        /// that are written but never read back. The flags come last, so they are written after
        /// externalCompanyId.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProcorePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            // Signed 64-bit, unlike the unsigned relatedId on Asite. The range is
            // -9223372036854775808 to 9223372036854775807, so 9223372036854775808 fails here even
            // though it would fit the Asite field.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).relatedId,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore)obj).relatedId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "relatedId",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).externalCompanyName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore)obj).externalCompanyName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyName",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).externalProjectName,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore)obj).externalProjectName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalProjectName",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Nested object handled by Create_ConnectionSettings, holding the two integer
            // settings.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ProjectExternalLinks.Procore.ConnectionSettings>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).externalConnectionSettings,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore)obj).externalConnectionSettings = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalConnectionSettings",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Signed 64-bit company id. A value with a fraction, such as 12.0, may be refused by
            // the integer reader, so whole-number input is the reliable form.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).externalCompanyId,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore)obj).externalCompanyId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyId",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // No setter is supplied, so this member is written from the getter but a matching JSON
            // value is skipped during reading. A round trip therefore keeps whatever the Procore
            // instance computes for it rather than the incoming value.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).EnableCoordinationIssues,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EnableCoordinationIssues",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Write-only for the same reason as EnableCoordinationIssues: the getter feeds
            // serialization, and a JSON value under this key is ignored on input.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore)obj).EnableDocuments,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EnableDocuments",
                JsonPropertyName = null
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        /// <summary>
        /// Cached metadata for the nested connection settings type inside Procore.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore.ConnectionSettings> ConnectionSettings => _ConnectionSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore.ConnectionSettings>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Procore.ConnectionSettings));

        /// <summary>
        /// Object metadata for ConnectionSettings, created through its parameterless constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore.ConnectionSettings> Create_ConnectionSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Procore.ConnectionSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Procore.ConnectionSettings> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Procore.ConnectionSettings>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Procore.ConnectionSettings(),
                    PropertyMetadataInitializer = _ => ConnectionSettingsPropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Procore.ConnectionSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Two 32-bit integers whose snake_case identifiers are used verbatim as JSON keys, because
        /// no naming policy is set on the default options. A written object looks like
        /// {"procore_coordination_issues":1,"procore_documents":0}.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ConnectionSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // Range -2147483648 to 2147483647. An input of 2147483648 overflows and raises a
            // JsonException instead of wrapping around.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore.ConnectionSettings),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore.ConnectionSettings)obj).procore_coordination_issues,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore.ConnectionSettings)obj).procore_coordination_issues = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "procore_coordination_issues",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Procore.ConnectionSettings),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Procore.ConnectionSettings)obj).procore_documents,
                Setter = static (obj, value) => ((ProjectExternalLinks.Procore.ConnectionSettings)obj).procore_documents = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "procore_documents",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Cached metadata for the SharePoint type, which combines a shortcut list with identifying
        /// strings.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.SharePoint> SharePoint => _SharePoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.SharePoint>)Options.GetTypeInfo(typeof(ProjectExternalLinks.SharePoint));

        /// <summary>
        /// Object metadata for SharePoint. Its six members come from SharePointPropInit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.SharePoint> Create_SharePoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.SharePoint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.SharePoint> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.SharePoint>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.SharePoint(),
                    PropertyMetadataInitializer = _ => SharePointPropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.SharePoint>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Six members. The shortcut list comes first, followed by five strings, and that is the
        /// order they are written in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SharePointPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // Shares the List<Shortcut> metadata with Box.shortcuts, so a converter registered for
            // either list type or for Shortcut changes both.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).shortcuts,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).shortcuts = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "shortcuts",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).relatedIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).relatedIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "relatedIdString",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).externalProjectName,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).externalProjectName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalProjectName",
                JsonPropertyName = null
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).externalCompanyName,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).externalCompanyName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyName",
                JsonPropertyName = null
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).externalCompanyIdString,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).externalCompanyIdString = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalCompanyIdString",
                JsonPropertyName = null
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The only member unique to SharePoint. It is a plain string and is written last.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.SharePoint),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.SharePoint)obj).externalSiteName,
                Setter = static (obj, value) => ((ProjectExternalLinks.SharePoint)obj).externalSiteName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "externalSiteName",
                JsonPropertyName = null
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Cached metadata for a single shortcut entry, used for each element of both shortcut
        /// lists.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Shortcut> Shortcut => _Shortcut ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Shortcut>)Options.GetTypeInfo(typeof(ProjectExternalLinks.Shortcut));

        /// <summary>
        /// Object metadata for Shortcut. Every list element is created through its parameterless
        /// constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Shortcut> Create_Shortcut(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectExternalLinks.Shortcut>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectExternalLinks.Shortcut> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectExternalLinks.Shortcut>
                {
                    ObjectCreator = static () => new ProjectExternalLinks.Shortcut(),
                    PropertyMetadataInitializer = _ => ShortcutPropInit(options),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectExternalLinks.Shortcut>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Two string members, keyed path_id and name. An element written as
        /// {"path_id":"a","name":"b"} reads back to the same two values.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ShortcutPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // The underscore stays in the key because no naming policy is applied. An input key
            // "pathId" is skipped.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Shortcut),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Shortcut)obj).path_id,
                Setter = static (obj, value) => ((ProjectExternalLinks.Shortcut)obj).path_id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "path_id",
                JsonPropertyName = null
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ProjectExternalLinks.Shortcut),
                Converter = null,
                Getter = static obj => ((ProjectExternalLinks.Shortcut)obj).name,
                Setter = static (obj, value) => ((ProjectExternalLinks.Shortcut)obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "name",
                JsonPropertyName = null
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Cached metadata for int, the type of the two connection settings.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

        /// <summary>
        /// Value metadata for int. It uses a registered converter if one claims int, otherwise the
        /// library's Int32 converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                // Reads a JSON number that fits in 32 bits and writes it as a bare number. Quoted
                // input such as "7" needs the options' AllowReadingFromString number handling.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for long, used by the two Procore ids.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64 => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                // The library's Int64 converter, with the same quoted-number rule as int but the
                // 64-bit signed range.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for string, which covers most members across all the types.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                // The library's String converter accepts a JSON string or null, and any other
                // token fails. Writing escapes characters according to the options' encoder.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached metadata for ulong, used by the three Asite numeric ids.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> UInt64 => _UInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong>)Options.GetTypeInfo(typeof(ulong));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> Create_UInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ulong>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> jsonTypeInfo))
            {
                // The library's UInt64 converter. Negative input is rejected, and the full
                // unsigned range round-trips as a bare JSON number.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<ulong>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// A plain options object with library defaults. It is never bound to a context itself. It
        /// serves only as the template copied into Default and as the value reported by
        /// GeneratedSerializerOptions.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// Built from a copy of s_defaultOptions, and the base constructor binds that copy to this
        /// context as its resolver. Handing in the shared object itself would bind it instead, and
        /// an options object can be bound to only one context.
        /// </summary>
        public static JProjectExternalLinks Default { get; } = new JProjectExternalLinks(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Reports the default-valued options this context's metadata describes, with exactly one
        /// value per context type.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Passes null, so the base class creates its own options tied to this context the first
        /// time Options is read.
        /// </summary>
        public JProjectExternalLinks() : base(null)
        {
        }

        /// <summary>
        /// Binds the given options to this context. They take on this context as their resolver, so
        /// the same options object cannot also be bound to another context.
        /// </summary>
        public JProjectExternalLinks(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Shared first step of every Create_ method. It returns true with converter-backed value
        /// metadata when the options hold a converter for the type. In that case the converter
        /// handles the whole value and any property list is never built. It returns false with a
        /// null result otherwise.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // Wraps the found converter as a value type info, so from the serializer's view
                // the type becomes opaque and is read and written entirely by that converter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // Signals the caller to build its default metadata. The out value must be assigned on
            // every path, so null is set here.
            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Finds the converter the options supply for a type, or null when none applies.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Scans Options.Converters in registration order and stops at the first converter that
            // accepts the type. If two converters both accept long, the one added earlier wins.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                // Null entries in the list are passed over, because the null-conditional call
                // yields null, which does not equal true.
                if (converter?.CanConvert(type) == true)
                {
                    // CanConvert was just confirmed true, so ExpandConverter is told not to check
                    // it again.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter that may be a factory into a concrete converter for the type, checking
        /// CanConvert first when asked.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // With checking on, a converter that refuses the type raises an
            // InvalidOperationException naming both the converter and the type.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            // A factory is asked for the concrete converter for this type. For example, a factory
            // registered for many types yields a specific converter for List<Shortcut>.
            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                // A factory that returns null, or another factory, is rejected with an
                // InvalidOperationException. Only one level of expansion is performed.
                if (converter == null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// The context's public lookup goes through the bound options. TryGetTypeInfo returns null
        /// for unsupported types instead of throwing, and it benefits from the options' own cache.
        /// </summary>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? info);
            return info;
        }

        /// <summary>
        /// Called by the options whenever they need metadata for a type. It is the only place that
        /// decides which types this context supports, and it builds fresh metadata on each call, so
        /// any caching happens in the public properties and in the options.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // Checks are exact Type equality, so a subclass of a listed type or a different list
            // type such as IList<Shortcut> does not match and falls through to null.
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(global::System.Collections.Generic.List<ProjectExternalLinks.Shortcut>))
            {
                return Create_ListShortcut(options);
            }
            if (type == typeof(ProjectExternalLinks))
            {
                return Create_ProjectExternalLinks(options);
            }
            if (type == typeof(ProjectExternalLinks.Asite))
            {
                return Create_Asite(options);
            }
            if (type == typeof(ProjectExternalLinks.Box))
            {
                return Create_Box(options);
            }
            if (type == typeof(ProjectExternalLinks.Forge))
            {
                return Create_Forge(options);
            }
            if (type == typeof(ProjectExternalLinks.Procore))
            {
                return Create_Procore(options);
            }
            if (type == typeof(ProjectExternalLinks.Procore.ConnectionSettings))
            {
                return Create_ConnectionSettings(options);
            }
            if (type == typeof(ProjectExternalLinks.SharePoint))
            {
                return Create_SharePoint(options);
            }
            if (type == typeof(ProjectExternalLinks.Shortcut))
            {
                return Create_Shortcut(options);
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
            if (type == typeof(ulong))
            {
                return Create_UInt64(options);
            }
            // A null result tells the options this context has no metadata for the type.
            // Options.GetTypeInfo then throws NotSupportedException, while the TryGetTypeInfo path
            // simply returns null.
            return null;
        }
    }
}
