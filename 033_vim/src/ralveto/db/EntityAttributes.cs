/*
 * Holds a fixed catalogue of attribute descriptors for the properties database, with one public
 * static field per descriptor, and keeps two lookup tables between numeric static ids and
 * descriptors. Each registered field carries a static id attribute. Field initializers run first,
 * and then the static constructor reflects over the public static fields and registers every one
 * that carries the id attribute; if an id repeats, type initialization stops. After that the
 * tables are only read. GetAttributeById maps an id to its descriptor, GetStaticIdOfAttribute and
 * the GetStaticId extension map a descriptor back to its id, and TryGetAttribute searches by
 * display name and category display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ralveto.db
{
    /// <summary>
    /// Provide access to the entity attributes collection in properties database.
    /// </summary>
    public static class EntityAttributes
    {
        /// <summary>
        /// Tags a field as a registered descriptor. Its DefinitionId becomes the key in AttribsById
        /// and the value in IdsByAttrib. AttributeTargets.Field makes the compiler reject it on
        /// properties or types, and the static constructor only looks for it on public static
        /// fields.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        sealed class EntityAttributeStaticIdAttribute : Attribute
        {
            public UInt64 DefinitionId { get; }

            public EntityAttributeStaticIdAttribute(UInt64 definitionId)
            {
                DefinitionId = definitionId;
            }
        }

        /// <summary>
        /// Maps static id to descriptor. It is readonly but assigned in the static constructor, so
        /// it exists only after reflection has run. For the fields shown, its keys are 1 to 60.
        /// </summary>
        static readonly Dictionary<UInt64, AttribBase> AttribsById;
        /// <summary>
        /// Maps descriptor to static id. It is built with AttribBase.InternalComparer, so a lookup
        /// matches by whatever equality that comparer defines rather than by reference. It is
        /// initialized inline, and inline initializers all run before the static constructor body,
        /// so it already exists when the constructor fills it.
        /// </summary>
        static readonly Dictionary<AttribBase, UInt64> IdsByAttrib = new Dictionary<AttribBase, ulong>(new AttribBase.InternalComparer());

        /// <summary>
        /// Every registered field pairs a static id with a descriptor. The id must be unused: a
        /// repeat makes the static constructor throw, which leaves the whole class unusable. Ids 1
        /// to 5 share category "LcOaNode", shown as "Item", and hold strings, so TryGetAttribute
        /// finds this one with ("Name", "Item").
        /// </summary>
        [EntityAttributeStaticId(1)] public static readonly Attrib NwNameAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseUserName",
            display_name = "Name",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(2)] public static readonly Attrib NwTypeAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseClassUserName",
            display_name = "Type",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(3)] public static readonly Attrib NwSourceFileNameAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaPartitionSourceFilename",
            display_name = "Source File Name",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(4)] public static readonly Attrib NwSourceFileAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaNodeSourceFile",
            display_name = "Source File",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(5)] public static readonly Attrib NwLayerAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaNodeLayer",
            display_name = "Layer",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// This is the first field in category "evvirel", shown as "Evvirel". It is also the only
        /// descriptor here whose type is VALUE_LINK. A lookup by display strings would use
        /// ("Evvirel Scene Data", "Evvirel").
        /// </summary>
        [EntityAttributeStaticId(6)] public static readonly Attrib EvvirelSceneNodeDataAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_scene_data",
            display_name = "Evvirel Scene Data",
            value_type = AttributeSchema.VALUE_LINK
        };

        [EntityAttributeStaticId(7)] public static readonly Attrib EvvirelSceneIdAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_scene_uid",
            display_name = "Evvirel Scene UID",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// Even though these fields have Evvirel in their field names, ids 8, 9, 11 and 13 sit in
        /// category "LcOaNode"/"Item", not "evvirel". A TryGetAttribute call for them must
        /// therefore pass "Item" as the category display name, for example ("Last Exported By",
        /// "Item").
        /// </summary>
        [EntityAttributeStaticId(8)] public static readonly Attrib EvvirelExportAuthorAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_export_author",
            display_name = "Last Exported By",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(9)] public static readonly Attrib EvvirelAuthoringToolAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_authoring_tool",
            display_name = "Authoring Tool",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(10)] public static readonly Attrib EvvirelHostAppIdAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_host_app_id",
            display_name = "Host App Id",
            value_type = AttributeSchema.VALUE_INT
        };

        /// <summary>
        /// Ids 11 and 34 are the only registered descriptors typed VALUE_TIMESTAMP.
        /// </summary>
        [EntityAttributeStaticId(11)] public static readonly Attrib EvvirelExportTimeStampAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_export_timestamp",
            display_name = "Last Export",
            value_type = AttributeSchema.VALUE_TIMESTAMP
        };

        [EntityAttributeStaticId(12)] public static readonly Attrib EvvirelExportVersionAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_export_version",
            display_name = "Evvirel Version",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(13)] public static readonly Attrib EvvirelSourceFileAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_source_file",
            display_name = "Source File Path",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(14)] public static readonly Attrib EvvirelIdAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_id",
            display_name = "Evvirel Id",
            value_type = AttributeSchema.VALUE_INT
        };

        [EntityAttributeStaticId(15)] public static readonly Attrib EvvirelNameAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_name",
            display_name = "Evvirel Name",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(16)] public static readonly Attrib EvvirelAuthoringToolIdAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_authoring_tool_id",
            display_name = "Authoring Tool Id",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(17)] public static readonly Attrib EvvirelIfcGuidAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_ifc_guid",
            display_name = "Ifc Guid",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(18)] public static readonly Attrib EvvirelNodeTypeAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_node_type",
            display_name = "Evvirel Node Type",
            value_type = AttributeSchema.VALUE_INT
        };

        /// <summary>
        /// VALUE_HASH is used by ids 19, 22, 23, 35 and 38, and also by the unregistered
        /// EvvirelUnitsAndTrasformAttrib.
        /// </summary>
        [EntityAttributeStaticId(19)] public static readonly Attrib EntityPathAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_entity_path",
            display_name = "Entity Path",
            value_type = AttributeSchema.VALUE_HASH
        };

        [EntityAttributeStaticId(20)] public static readonly Attrib RoomNumberAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_room_number",
            display_name = "Room Number",
            value_type = AttributeSchema.VALUE_STRING
        };
           
        [EntityAttributeStaticId(21)] public static readonly Attrib RevitLinkNumberAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "revit_link_number",
            display_name = "Link Number",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(22)] public static readonly Attrib EvvirelPositioningAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_positioning",
            display_name = "Evvirel Positioning",
            value_type = AttributeSchema.VALUE_HASH
        };

        [EntityAttributeStaticId(23)] public static readonly Attrib EvvirelCustomPositioningAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_custom_positioning",
            display_name = "Evvirel Custom Positioning",
            value_type = AttributeSchema.VALUE_HASH
        };

        /// <summary>
        /// Ids 24 to 33 are all typed VALUE_BOOL, each with its own display name in category
        /// "Evvirel".
        /// </summary>
        [EntityAttributeStaticId(24)] public static readonly Attrib EvvirelRoomFlagAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_room_flag",
            display_name = "Room",
            value_type = AttributeSchema.VALUE_BOOL
        };
            
        [EntityAttributeStaticId(25)] public static readonly Attrib EvvirelAreaFlagAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_area_flag",
            display_name = "Area",
            value_type = AttributeSchema.VALUE_BOOL
        };

        /// <summary>
        /// The field name AlvaTecaceFlagAttrib differs from its stored name "evvirel_space_flag".
        /// Lookups through TryGetAttribute go by the display name "Space".
        /// </summary>
        [EntityAttributeStaticId(26)] public static readonly Attrib AlvaTecaceFlagAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_space_flag",
            display_name = "Space",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(27)] public static readonly Attrib EvvirelDisciplineArchAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_architecture",
            display_name = "Architecture",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(28)] public static readonly Attrib EvvirelDisciplineStructAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_structure",
            display_name = "Structure",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(29)] public static readonly Attrib EvvirelDisciplineMechAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_mechanical",
            display_name = "Mechanical",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(30)] public static readonly Attrib EvvirelDisciplineElecAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_electrical",
            display_name = "Electrical",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(31)] public static readonly Attrib EvvirelDisciplinePipesAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_plumbing",
            display_name = "Plumbing",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(32)] public static readonly Attrib EvvirelMirroredObjectAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_mirrored",
            display_name = "Mirrored",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(33)] public static readonly Attrib EvvirelCollisionTypeAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "CollisionType",
            display_name = "CollisionType",
            value_type = AttributeSchema.VALUE_BOOL
        };

        [EntityAttributeStaticId(34)] public static readonly Attrib EvvirelModelModifiedDate = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "ModelModifiedDate",
            display_name = "Source Model Modification Date",
            value_type = AttributeSchema.VALUE_TIMESTAMP
        };

        [EntityAttributeStaticId(35)] public static readonly Attrib EvvirelModelState = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "ModelState",
            display_name = "Source Model State",
            value_type = AttributeSchema.VALUE_HASH
        };

        /// <summary>
        /// This is one of the descriptors listed in ModelPersistentAttribs, together with ids 3, 8,
        /// 11, 12, 34, 35, 39 and 60.
        /// </summary>
        [EntityAttributeStaticId(36)] public static readonly Attrib NwFileNameAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaPartitionFilename",
            display_name = "File Name",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// It has the same name string and category as NwFileNameAttrib (id 36), but a different
        /// display name and its own static id. For that reason, TryGetAttribute tells the two apart
        /// only by display name: ("File Name", "Item") versus ("IfcEntityType", "Item").
        /// </summary>
        [EntityAttributeStaticId(37)] public static readonly Attrib IfcEntityTypeAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaPartitionFilename",
            display_name = "IfcEntityType",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(38)] public static readonly Attrib RootModelPersistentExportOptionsAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "root_model_persistent_settings",
            display_name = "Root Model Persistent Export Settings",
            value_type = AttributeSchema.VALUE_HASH
        };

        [EntityAttributeStaticId(39)] public static readonly Attrib EvvirelExportLogicVersionAttrib = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_export_logic_version",
            display_name = "Evvirel Export Logic Version",
            value_type = AttributeSchema.VALUE_INT
        };

        /// <summary>
        /// From here on, the descriptors set value_type_enum to DisplayString instead of assigning
        /// value_type. Ids 40 to 53 and 55 do this, and the others assign a VALUE_ constant.
        /// </summary>
        [EntityAttributeStaticId(40)] public static readonly Attrib IfcFileHeaderDescriptionAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "description",
            display_name = "Description",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(41)] public static readonly Attrib IfcFileAuthorAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "author",
            display_name = "Author",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(42)] public static readonly Attrib IfcFileImplementationLevelAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "implementation_level",
            display_name = "Implementation Level",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(43)] public static readonly Attrib IfcFileProjectNameAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "project_name",
            display_name = "Project Name",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(44)] public static readonly Attrib IfcFileTimestampAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "timestamp",
            display_name = "Timestamp",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(45)] public static readonly Attrib IfcFileOrganizationAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "organization",
            display_name = "Organization",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(46)] public static readonly Attrib IfcFilePreprocessorVersionAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "preprocessor_version",
            display_name = "Preprocessor Version",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(47)] public static readonly Attrib IfcFileOriginatingSystemAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "originating_system",
            display_name = "Originating System",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(48)] public static readonly Attrib IfcFileAuthorizationAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "authorization",
            display_name = "Authorization",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(49)] public static readonly Attrib IfcFileFileSchemasAttrib = new Attrib
        {
            category_name = "ifc_file_header",
            category_display_name = "File Header",
            name = "file_schemas",
            display_name = "File Schemas",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Ids 50 to 53 and 55 form category "ifc_element_location", shown as "Location".
        /// </summary>
        [EntityAttributeStaticId(50)] public static readonly Attrib IfcFileElementBuildingStoreyAttrib = new Attrib
        {
            category_name = "ifc_element_location",
            category_display_name = "Location",
            name = "building_storey",
            display_name = "Building Storey",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(51)] public static readonly Attrib IfcFileElementBuildingAttrib = new Attrib
        {
            category_name = "ifc_element_location",
            category_display_name = "Location",
            name = "building",
            display_name = "Building",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(52)] public static readonly Attrib IfcFileElementSiteAttrib = new Attrib
        {
            category_name = "ifc_element_location",
            category_display_name = "Location",
            name = "site",
            display_name = "Site",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(53)] public static readonly Attrib IfcFileElementProjectAttrib = new Attrib
        {
            category_name = "ifc_element_location",
            category_display_name = "Location",
            name = "project",
            display_name = "Project",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Ids do not have to follow category groups: id 54 returns to "LcOaNode"/"Item" between
        /// two "Location" entries.
        /// </summary>
        [EntityAttributeStaticId(54)] public static readonly Attrib NwGuidAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaNodeGuid",
            display_name = "GUID",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// It has the same name "project" and category as id 53, and differs only in display name.
        /// A search with ("Representation Layer", "Location") returns this field, and ("Project",
        /// "Location") returns id 53.
        /// </summary>
        [EntityAttributeStaticId(55)] public static readonly Attrib IfcFileElementRepresentationLayerAttrib = new Attrib
        {
            category_name = "ifc_element_location",
            category_display_name = "Location",
            name = "project",
            display_name = "Representation Layer",
            value_type_enum = AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(56)] public static readonly Attrib IfcFileElementTagAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseIfcTag",
            display_name = "Tag",
            value_type = AttributeSchema.VALUE_STRING
        };

        [EntityAttributeStaticId(57)] public static readonly Attrib IfcFileElementObjectTypeAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseIfcObjectType",
            display_name = "ObjectType",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// The display name "Description" is also used by id 40. Because TryGetAttribute also
        /// matches on category, ("Description", "Item") finds this one and ("Description", "File
        /// Header") finds id 40.
        /// </summary>
        [EntityAttributeStaticId(58)] public static readonly Attrib IfcFileElementDescriptionAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseIfcDescription",
            display_name = "Description",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// It has the same name string as id 58, and only its display name, "Elevation", tells it
        /// apart in TryGetAttribute.
        /// </summary>
        [EntityAttributeStaticId(59)] public static readonly Attrib IfcFileBuildingStoreyElevationAttrib = new Attrib
        {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseIfcDescription",
            display_name = "Elevation",
            value_type = AttributeSchema.VALUE_STRING
        };

        /// <summary>
        /// This is the highest id in use. Ids do not need to be contiguous, because the constructor
        /// only checks them for uniqueness, so any unused number is accepted for a new field.
        /// </summary>
        [EntityAttributeStaticId(60)] public static readonly Attrib EvvirelSourceModelHash = new Attrib
        {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "SourceModelHash",
            display_name = "Source Model Hash",
            value_type = AttributeSchema.VALUE_INT
        };

        /// <summary>
        /// This field carries no EntityAttributeStaticId, so the static constructor skips it. It is
        /// not in AttribsById, GetAttributeById cannot return it, and TryGetAttribute never finds
        /// it. Its id value is set here directly and is separate from the static-id numbering.
        /// </summary>
        public static readonly UserAttrib EvvirelUnitsAndTrasformAttrib = new UserAttrib
        {
            id = 2863599583551662723,
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_units_transform",
            display_name = "Units And Transform",
            value_type = AttributeSchema.VALUE_HASH,
        };

        /// <summary>
        /// It runs once, on first use of the class and after every field initializer above has run,
        /// so each field read by reflection already holds its descriptor.
        /// </summary>
        static EntityAttributes()
        {
            AttribsById = new Dictionary<ulong, AttribBase>();

            var type = typeof(EntityAttributes);
            // Only public static fields are returned. A private or internal field tagged with the
            // id attribute would never be registered.
            var attribFields = type.GetFields(BindingFlags.Public | BindingFlags.Static);

            foreach (var attribField in attribFields)
            {
                var attribute = attribField.GetCustomAttribute<EntityAttributeStaticIdAttribute>();
                // Fields without the attribute are skipped. This covers
                // EvvirelUnitsAndTrasformAttrib, which therefore never reaches the cast below.
                if (attribute == null)
                    continue;

                var definitionId = attribute.DefinitionId;
                // A repeated id throws here. Because this code is inside a static constructor,
                // callers see a TypeInitializationException the first time they touch any member
                // of the class, and the type stays unusable.
                if (AttribsById.ContainsKey(definitionId))
                    throw new ArgumentException($"Entity attribute with StaticId = {definitionId} already defined.");

                // GetValue(null) reads a static field. A tagged field whose value is not an Attrib
                // would throw InvalidCastException here.
                var attrib = (Attrib)attribField.GetValue(null);
                AttribsById[definitionId] = attrib;
                // This uses the indexer rather than Add, so if InternalComparer treats two
                // descriptors as equal, the field processed later silently replaces the earlier
                // one's id.
                IdsByAttrib[attrib] = definitionId;
            }
        }

        /// <summary>
        /// This is an extension form of GetStaticIdOfAttribute. For example,
        /// EntityAttributes.NwTypeAttrib.GetStaticId() returns 2, and null or unregistered
        /// descriptors throw exactly as there.
        /// </summary>
        public static UInt64 GetStaticId(this AttribBase attrib) => GetStaticIdOfAttribute(attrib);

        /// <summary>
        /// It never returns null. For example, id 1 yields NwNameAttrib, while id 0 or 61 throws
        /// ArgumentException.
        /// </summary>
        public static AttribBase GetAttributeById(UInt64 id)
        {
            if (AttribsById.TryGetValue(id, out var value))
            {
                return value;
            }

            throw new ArgumentException($"Entity attribute with id = {id} not found.");
        }

        public static UInt64 GetStaticIdOfAttribute(AttribBase attrib)
        {
            // A null argument throws ArgumentNullException before the lookup. A descriptor that
            // the comparer cannot match to a registered one falls through to the ArgumentException
            // below.
            if(IdsByAttrib.TryGetValue(attrib ?? throw new ArgumentNullException(nameof(attrib)), out var value))
            {
                return value;
            }

            throw new ArgumentException("Entity attribute is not defined.");
        }

        /// <summary>
        /// Tries to find attribute in attribute collection with specified name and category;
        /// </summary>
        /// <param name="displayName">Attribute display name.</param>
        /// <param name="categoryDisplayName">Attribute category display name.</param>
        /// <param name="attrib">Found attribute according to given name and category.</param>
        public static bool TryGetAttribute(string displayName, string categoryDisplayName, out AttribBase attrib)
        {
            // It does a linear, case-sensitive ordinal scan over the registered descriptors and
            // takes the first match on both strings. For the fields shown, every (display name,
            // category display name) pair is distinct, so at most one matches, for example
            // ("Layer", "Item") finds id 5.
            attrib = AttribsById.Values.FirstOrDefault(a =>
                a.display_name == displayName && a.category_display_name == categoryDisplayName);

            // When there is no match, the method returns false and leaves attrib null.
            return attrib != null;
        }
    }
}
