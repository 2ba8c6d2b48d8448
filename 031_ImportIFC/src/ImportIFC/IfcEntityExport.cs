/*
 * Turns IFC model data read through the IfcEngine native API into entity records in an
 * EntityStorage: file-header values, per-instance names, types, GUIDs, materials, profiles,
 * property sets and quantities, plus scene levels. StartEntity starts a storage entity and pushes
 * a path item on the id generator, and DoneEntity ends it and pops the item, so the two calls must
 * pair up in the order the hierarchy is walked. The location fields (_activeProject, _activeSite,
 * _activeBuilding, _activeLevel) are set as container nodes are exported and stamped onto later
 * elements, so containers must be exported before their contents. The static ReImport value is set
 * from the file header's preprocessor string and then shared by every instance. While it is set,
 * type and room attributes are not written and common-property generation is turned off, until
 * another header is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using amazon.lib;
using IfcEngine;
using ralveto;
using ralveto.db;
using vim;
using vimexp;

namespace ImportIFC
{
    /// <summary>
    /// Exports all storable data for the Schema IFC.
    /// </summary>
    public sealed class IfcEntityExport : EntityExport
    {
        /// <summary>
        /// Nested exporter for the model-level item. The base class drives the export and calls
        /// ExportSpecificAttributes, which routes to the header-reading method here with the
        /// IfcModel kept from construction.
        /// </summary>
        private sealed class IfcModelAttributesExporter : ImportedModelAttributesExporter
        {
            private IfcModel Model { get; }

            public IfcModelAttributesExporter(string filePath, ExportParams exportParams, IfcModel model) 
                : base(filePath, exportParams)
            {
                Model = model;
            }

            /// <summary>
            /// Precondition: entityExport must be an IfcEntityExport, or the cast throws
            /// InvalidCastException.
            /// </summary>
            protected override void ExportSpecificAttributes(EntityExport entityExport, int itemId)
            {
                ((IfcEntityExport)entityExport).ExportEntityAttributes(itemId, Model);
            }
        }

        /// <summary>
        /// Factory that keeps the nested type private; callers only see IModelAttributesExporter.
        /// </summary>
        public static IModelAttributesExporter CreateModelAttributesExporter(string filePath, ExportParams exportParams, IfcModel model)
        {
            return new IfcModelAttributesExporter(filePath, exportParams, model);
        }

        public IfcEntityExport(EntityStorage storage) : base(storage)
        {
            // Every use of the generator below goes through ?., so a null generator only disables
            // path tracking.
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);

            // The collision list is static, so the directory is read once per process, by the
            // first instance. LoadUserCollisionGroups assigns the field before reading, so a
            // failed load is not retried.
            if (_userCollisionGroups == null)
            {
                LoadUserCollisionGroups();
            }

            // ReImport is static and set while reading the file header, which runs before the scene
            // part's exporter is made, so this check sees this file's header there.
            if (ReImport == null)
            {
                return;
            }

            // In re-import mode, common properties are turned off for exporters built after the
            // header was read.
            storage.NeedGenerateCommonProperties = false;
        }

        /// <summary>
        /// Static, so it is shared by every instance and outlives a single file. It is replaced
        /// each time a file header is exported.
        /// </summary>
        public static ReImport ReImport { get; private set; }

        /// <summary>
        /// Reads the STEP physical file header of the model and stores each field as an attribute
        /// of item itemId. It also decides re-import mode, so it has to run before the entity nodes
        /// of that file are started.
        /// </summary>
        private void ExportEntityAttributes(int itemId, IfcModel model)
        {
            /* add file description(s) */
            for (int i = 0; IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 0, i, IfcEngine.Engine.sdaiUNICODE, out var sdaiValue) == (IntPtr)0; i++)
            {
                // Each multi-valued field is read at index i from 0 upward while GetSPFFHeaderItem
                // returns zero. A field with three entries yields three attributes, and an empty
                // one yields none.
                AddAttributeValue(EntityAttributes.IfcFileHeaderDescriptionAttrib, Marshal.PtrToStringUni(sdaiValue), itemId);
            }

            /* add file author(s) */
            for (int i = 0; IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 4, i, IfcEngine.Engine.sdaiUNICODE, out var sdaiValue) == (IntPtr)0; i++)
            {
                AddAttributeValue(EntityAttributes.IfcFileAuthorAttrib, Marshal.PtrToStringUni(sdaiValue), itemId);
            }

            /* add implementation level */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 1, 0, IfcEngine.Engine.sdaiUNICODE, out var implementationLevel);
            // Single-valued fields read only index 0 and ignore the return value. A missing field
            // is passed on as whatever PtrToStringUni gives for the returned pointer, which is
            // null for IntPtr.Zero.
            AddAttributeValue(EntityAttributes.IfcFileImplementationLevelAttrib, Marshal.PtrToStringUni(implementationLevel), itemId);

            /* add project name */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 2, 0, IfcEngine.Engine.sdaiUNICODE, out var name);
            AddAttributeValue(EntityAttributes.IfcFileProjectNameAttrib, Marshal.PtrToStringUni(name), itemId);

            /* add timestamp */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 3, 0, IfcEngine.Engine.sdaiUNICODE, out var timestamp);
            AddAttributeValue(EntityAttributes.IfcFileTimestampAttrib, Marshal.PtrToStringUni(timestamp), itemId);

            /* add file organization */
            for (int i = 0; IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 5, i, IfcEngine.Engine.sdaiUNICODE, out var sdaiValue) == (IntPtr)0; i++)
            {
                AddAttributeValue(EntityAttributes.IfcFileOrganizationAttrib, Marshal.PtrToStringUni(sdaiValue), itemId);
            }

            /* add preprocessor version */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 6, 0, IfcEngine.Engine.sdaiUNICODE, out var sdaiValue2);
            // Kept in a local because it is both stored and tested for re-import mode below.
            var preprocessorVersion = Marshal.PtrToStringUni(sdaiValue2);
            AddAttributeValue(EntityAttributes.IfcFilePreprocessorVersionAttrib, preprocessorVersion, itemId);

            // A header whose preprocessor string is exactly "Evvirel Hierarchic" switches the
            // exporter into re-import mode; the comparison is ordinal and case-sensitive. Any other
            // header clears re-import mode.
            ReImport = preprocessorVersion == "Evvirel Hierarchic" ? new ReImport() : null;
            // Mirrors the constructor's check for this exporter's storage, whose constructor ran
            // before this header set ReImport.
            if (ReImport != null)
            {
                storage.NeedGenerateCommonProperties = false;
            }

            /* add originating system */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 7, 0, IfcEngine.Engine.sdaiUNICODE, out var originatingSystem);
            AddAttributeValue(EntityAttributes.IfcFileOriginatingSystemAttrib, Marshal.PtrToStringUni(originatingSystem), itemId);

            /* add authorization */
            IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 8, 0, IfcEngine.Engine.sdaiUNICODE, out var authorization);
            AddAttributeValue(EntityAttributes.IfcFileAuthorizationAttrib, Marshal.PtrToStringUni(authorization), itemId);

            /* add file schmea */
            for (int i = 0; IfcEngine.Engine.GetSPFFHeaderItem(model.ModelPtr, 9, i, IfcEngine.Engine.sdaiUNICODE, out var sdaiValue) == (IntPtr)0; i++)
            {
                // Schema identifiers are read as a list, so a header naming several schemas yields
                // one attribute per schema.
                AddAttributeValue(EntityAttributes.IfcFileFileSchemasAttrib, Marshal.PtrToStringUni(sdaiValue), itemId);
            }
        }

        /// <summary>
        /// Start a new IFC storage element.
        /// The created entity becomes the Export.ActiveEntity.
        /// </summary>
        public int StartEntity(IntPtr childPtr, IfcModel model, bool isForceGeometry = false)
        {
            // Skip geometry for the removed objects
            if (ReImport?.ShouldNodeBeSkipped(childPtr) ?? false)
                return -1;

            // Geometry stays off for nodes that have no entry in model.Items.
            var doExportGeometry = false;
            // A node with children starts out collapsed; forcing geometry below undoes this.
            var isCollapsed = Scene.HasChildren(childPtr);

            if (model.Items.TryGetValue(childPtr, out var item))
            {
                model.RetrieveVerticesAndIndicesCount(item);
                doExportGeometry = item.HasGeometry;
            }

            // Forced geometry overrides both the item lookup and the child check: the node is
            // exported with geometry and as not collapsed.
            if (isForceGeometry)
            {
                doExportGeometry = true;
                isCollapsed = false;
            }

            // The base StartEntity makes the new entity active and returns its id; all attributes
            // below are written against that id.
            var itemId = StartEntity();

            // The returned GUID and the out type and name feed the path item, so the generator
            // sees the same values that were stored as attributes. All three are null for a zero
            // pointer.
            var guid = ExportEntityAttributes(itemId, childPtr, out var ifcType, out var name);

            // Every started entity pushes one path item and DoneEntity pops it, so each call that
            // returns an id must be matched by one DoneEntity. The -1 early return above pushes
            // nothing.
            _evvirelIdGenerator?.PushPathItemFor(itemId, guid, ifcType, name, doExportGeometry, 
                                                isCollapsed, ReImport != null);

            return itemId;
        }

        /// <summary>
        /// Creates an IfcGroup for vim storage with a name 
        /// </summary>
        /// <param name="nodeName"></param>
        public void StartEntity(string nodeName)
        {
            // Group nodes have no IFC instance behind them. They get a name, a "Group" type and
            // possibly a collision flag.
            var itemId = StartEntity();
            ExportEntityAttributes(itemId, nodeName);
            // The name-only overload records group nodes in the path and is paired with DoneEntity
            // just like instance nodes.
            _evvirelIdGenerator?.PushPathItemFor(itemId, nodeName);
        }


        /// <summary>
        /// Closes the active storage nesting and restores parnet as the active entity.
        /// </summary>
        public override void DoneEntity()
        {
            // The base restores the parent as active before the path item is popped, keeping the
            // storage nesting and the generator path in step.
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }

        /// <summary>
        /// Store levels and grid attributes.
        /// </summary>
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            // Straight pass-through to the storage.
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }

        /// <summary>
        /// Converts IFC IfcBuildingStorey entitites to the VimLevels
        /// </summary>
        public void ExportLevel(IntPtr instancePtr, int itemId = -1, DuplicatePropertiesChecker checkerForSameValues = null)
        {
            // A storey without an Elevation value is skipped entirely: no attribute and no scene
            // level are created, and _activeLevel keeps its previous value.
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("Elevation"), Engine.sdaiUNICODE, out var iElevationValue);
            if (iElevationValue == IntPtr.Zero)
                return;

            // GetName with isSpace false names a storey that has only a LongName by that LongName.
            // A storey with neither gets its IFC type name, so the "Building Storey" fallback
            // below only applies if that too is empty.
            var levelName = GetName(instancePtr, false, out _);
            // The ?? only covers a null conversion. A non-numeric string still reaches
            // double.Parse below, which throws FormatException.
            var elevationStr = Marshal.PtrToStringUni(iElevationValue) ?? "0";

            // With the default itemId of -1 only the scene level is created; the elevation is not
            // stored on an entity.
            if (itemId > -1)
            {
                AddAttributeValue(EntityAttributes.IfcFileBuildingStoreyElevationAttrib, elevationStr, itemId, checkerForSameValues);
            }

            var scene = Export.GetScene();
            // A fresh NumberFormatInfo uses invariant formatting, so '.' is the decimal separator
            // whatever the current culture. The parsed value is divided by the scene scale:
            // "3000." with Scale 1000 gives elevation 3.0.
            var level = new LevelDef
            {
                name = string.IsNullOrEmpty(levelName) ? "Building Storey" : levelName,
                id = string.IsNullOrEmpty(levelName) ? "Building Storey" : levelName,
                elevation = (float)(double.Parse(elevationStr, new NumberFormatInfo()) / scene.UnitInfo.Scale),
            };
            
            // The raw name, not the fallback, becomes the active level. AddLocationProperties tags
            // later elements with it until a building, a project or ResetActiveLevel clears it.
            _activeLevel = levelName;
            scene.AddLevel(level);
        }

        /// <summary>
        /// Clears the storey so that AddLocationProperties stops tagging elements until another
        /// storey is exported.
        /// </summary>
        public void ResetActiveLevel()
        {
            _activeLevel = null;
        }

        private static void LoadUserCollisionGroups()
        {
            // Assigned first so that the field is non-null even if the directory is missing or
            // reading throws.
            _userCollisionGroups = new List<string>();

            try
            {
                var dirInfo = new DirectoryInfo(ralveto.Utils.CollisionCategoriesDir);
                if (!dirInfo.Exists)
                {
                    return;
                }

                using var _ = new ralveto.Utils.LogStopwatch("loadUserCollisionGroups");
                // Only files whose names start with "ifc" are read. Every line of each file
                // becomes one lower-cased entry, including duplicates and blank lines.
                foreach (var fileInfo in dirInfo.GetFiles("ifc*"))
                {
                    using var reader = fileInfo.OpenText();
                    var count = _userCollisionGroups.Count;
                    while (reader.ReadLine() is { } line) 
                        _userCollisionGroups.Add(line.ToLower());
                    
                    // Logs how many lines this file added, by comparing the count before and after
                    // reading it.
                    Log.Write($"'{fileInfo.Name}': {_userCollisionGroups.Count - count}");
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure is logged and swallowed; entries read before it stay in the
                // list.
                Log.WriteException(nameof(LoadUserCollisionGroups), ex);
            }
        }

        /// <summary>
        /// Returns the name of the instance's entity as the engine spells it, which is compared
        /// elsewhere with strings such as "IfcSpace" and "IfcBuildingStorey".
        /// </summary>
        private static string GetIfcType(IntPtr instance)
        {
            Engine.engiGetEntityName(Engine.sdaiGetInstanceType(instance), Engine.sdaiUNICODE, out var iIfcTypeValue);
            return Marshal.PtrToStringUni(iIfcTypeValue);
        }

        /// <summary>
        /// Builds a display name from Name and LongName, and also returns the raw Name through
        /// instanceName.
        /// </summary>
        public string GetName(IntPtr instancePtr, bool isSpace, out string instanceName)
        {
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("Name"), Engine.sdaiUNICODE, out var nameValue);
            instanceName = Marshal.PtrToStringUni(nameValue);

            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("LongName"), Engine.sdaiUNICODE, out var longNameValue);
            var longName = Marshal.PtrToStringUni(longNameValue);

            // Spaces always combine both parts with a space before the bracket. LongName "Kitchen"
            // and Name "101" give "Kitchen [101]"; a null LongName gives " [101]".
            if (isSpace)
                return longName + " [" + instanceName + "]";

            // Other instances follow these rules in order. Only LongName set gives LongName. Both
            // set and different gives, for example, "Wall[W1]" with no space. Neither set gives
            // the IFC type name. Otherwise (only Name set, or both equal) the result is Name.
            if (string.IsNullOrEmpty(instanceName) &&
                !string.IsNullOrEmpty(longName))
            {
                return longName;
            }

            if (!string.IsNullOrEmpty(instanceName) &&
                !string.IsNullOrEmpty(longName) && instanceName != longName)
            {
                return longName + "[" + instanceName + "]";
            }

            if (string.IsNullOrEmpty(instanceName) && string.IsNullOrEmpty(longName))
            {
                return GetIfcType(instancePtr);
            }

            return instanceName;
        }

        private void ExportEntityAttributes(int itemId, string groupName)
        {
            storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, groupName);
            storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, "Group");
            
            // Matching compares the lower-cased name against the lower-cased file entries.
            var lowerGroupName = groupName.ToLower();
            // ?? binds looser than ||, so the keyword tests ("wall", "slab" and so on) apply only
            // when the list is null. When the list exists, only an exact match of the whole
            // lower-cased name sets the collision flag to 1.
            if ((_userCollisionGroups?.Contains(lowerGroupName) ?? lowerGroupName.Contains("wall") 
                                                           || lowerGroupName.Contains("slab") 
                                                           || lowerGroupName.Contains("column")
                                                           || lowerGroupName.Contains("stair")
                                                           || lowerGroupName.Contains("roof")))
                storage.AddAttribute(itemId, EntityAttributes.EvvirelCollisionTypeAttrib, 1L);
        }

        /// <summary>
        /// Writes the attributes of one IFC instance to item itemId and returns its GlobalId string
        /// for the path generator. The order of steps matters, because level and location state
        /// change along the way.
        /// </summary>
        private string ExportEntityAttributes(int itemId, IntPtr instancePtr, out string ifcType, out string name)
        {
            // A zero pointer yields a null GUID, type and name, which StartEntity passes to the
            // generator unchanged.
            if (instancePtr == IntPtr.Zero)
            {
                ifcType = null;
                name = null;
                DorviLin.SLog.Write("Warning: iInstanceId is 0");
                return null;
            }

            // get element type
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("ObjectType"), Engine.sdaiUNICODE, out var objTypeValue);
            string sType = Marshal.PtrToStringUni(objTypeValue);

            // ObjectType is stored whenever the engine returned a pointer, even if the string is
            // empty.
            if (objTypeValue != IntPtr.Zero)
            {
                storage.AddAttribute(itemId, EntityAttributes.IfcFileElementObjectTypeAttrib, sType);
            }

            //Get the name of the IFC type with CaseInsensitive
            ifcType = GetIfcType(instancePtr);

            bool isSpace;
            // Outside re-import mode every instance gets a type attribute. IfcSpace gets "Space"
            // plus a room flag; anything else gets ObjectType, or the IFC type name if ObjectType
            // is empty. In re-import mode neither is written, and spaces are named like any other
            // instance.
            if (ReImport == null)
            {
                isSpace = ifcType == "IfcSpace";
                if (isSpace)
                {
                    storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, "Space");
                    storage.AddAttribute(itemId, EntityAttributes.EvvirelRoomFlagAttrib, 1L);
                }
                else
                {
                    storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, string.IsNullOrEmpty(sType) ? ifcType : sType);
                }
            }
            else
            {
                isSpace = false;
            }

            name = GetName(instancePtr, isSpace, out var roomName);

            // For spaces, the raw Name is also stored as a "Number" group property.
            if (isSpace && !string.IsNullOrEmpty(roomName))
            {
                AddGroupProperty("Number", roomName, null, itemId);
            }

            // One checker serves all attributes of this entity. It is shared with the level,
            // property-set and location helpers below that take it.
            var duplicationChecker = new DuplicatePropertiesChecker();

            AddAttributeValue(EntityAttributes.NwNameAttrib, name, itemId, duplicationChecker);

            //Get the GUID of the IFC entity
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("GlobalID"), Engine.sdaiUNICODE, out var globalIdValue);
            // The GUID string is both stored and returned. It is null when the engine returns no
            // value for the attribute.
            var strGuid = Marshal.PtrToStringUni(globalIdValue);
            AddAttributeValue(EntityAttributes.NwGuidAttrib, strGuid, itemId, duplicationChecker);

            // materials
            AddMaterialLayer(instancePtr, itemId);

            // tag
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("Tag"), Engine.sdaiUNICODE, out var tagValue);
            if (tagValue != IntPtr.Zero)
            {
                AddAttributeValue(EntityAttributes.IfcFileElementTagAttrib, Marshal.PtrToStringUni(tagValue), itemId, duplicationChecker);
            }

            // Only the presence of the attribute is tested here; storage.AddLengthProp is handed
            // the instance and the attribute name.
            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("OverallHeight"), Engine.sdaiUNICODE, out var overallHeight);
            if (overallHeight != IntPtr.Zero)
            {
                storage.AddLengthProp(instancePtr, "OverallHeight", itemId);
            }

            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("OverallWidth"), Engine.sdaiUNICODE, out var overallWidth);
            if (overallWidth != IntPtr.Zero)
            {
                storage.AddLengthProp(instancePtr, "OverallWidth", itemId);
            }

            Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("Description"), Engine.sdaiUNICODE, out var description);
            if (description != IntPtr.Zero)
            {
                AddAttributeValue(EntityAttributes.IfcFileElementDescriptionAttrib, 
                                  Marshal.PtrToStringUni(description), itemId, duplicationChecker);
            }

            //Create VIM Level if the type is Building Storey
            if (ifcType.Equals("IfcBuildingStorey"))
            {
                // Must run before AddLocationProperties, because ExportLevel sets _activeLevel,
                // which AddLocationProperties reads.
                ExportLevel(instancePtr, itemId, duplicationChecker);
            }

            // The profile and material helpers catch their own exceptions, so a malformed
            // representation does not stop the remaining attributes from being written.
            ExportProfile(instancePtr, itemId);

            AddMoreProperties(instancePtr, itemId, ifcType, duplicationChecker);

            // Runs last, so that UpdateLocation sees this instance's type and name before deciding
            // whether to tag it.
            AddLocationProperties(itemId, ifcType, name, duplicationChecker);

            return strGuid;
        }

        private void AddLocationProperties(int itemId, string ifcType, string name, DuplicatePropertiesChecker checkerForSameValues)
        {
            // State is updated first, so a building, site or project records its own name before
            // the early return below.
            UpdateLocation(ifcType, name);
           

            // Containers get no location attributes, and neither does any element exported while
            // no storey is active, even if a building, site or project is known.
            if (ifcType == "IfcBuildingStorey" || ifcType == "IfcBuilding" ||
                ifcType == "IfcSite" || ifcType == "IfcProject" || _activeLevel == null)
                   
            {
                return;
            }

            // After project "P", site "S", building "B" and storey "L1", a wall gets layer and
            // storey "L1", building "B", site "S" and project "P".
            AddAttributeValue(EntityAttributes.NwLayerAttrib, _activeLevel, itemId, checkerForSameValues);
            AddAttributeValue(EntityAttributes.IfcFileElementBuildingStoreyAttrib, _activeLevel, itemId, checkerForSameValues);
            if (_activeBuilding != null)
                AddAttributeValue(EntityAttributes.IfcFileElementBuildingAttrib, _activeBuilding, itemId, checkerForSameValues);
            if (_activeSite != null)
                AddAttributeValue(EntityAttributes.IfcFileElementSiteAttrib, _activeSite, itemId, checkerForSameValues);
            if (_activeProject != null)
                AddAttributeValue(EntityAttributes.IfcFileElementProjectAttrib, _activeProject, itemId, checkerForSameValues);
        }

        /// <summary>
        /// Each container clears the levels beneath it: a building clears the storey, a site clears
        /// the building, and a project clears all three. A site leaves _activeLevel as it is.
        /// Storeys are set by ExportLevel, not here.
        /// </summary>
        private void UpdateLocation(string sType, string name)
        {
            switch (sType)
            {
                case "IfcBuilding":
                    _activeBuilding = name;
                    _activeLevel = null;
                    break;
                case "IfcSite":
                    _activeSite = name;
                    _activeBuilding = null;
                    break;
                case "IfcProject":
                    _activeProject = name;
                    _activeSite = null;
                    _activeBuilding = null;
                    _activeLevel = null;
                    break;
            }
        }

        /// <summary>
        /// Get the IfcMaterialLayerSetUsage objects from the IfcEngine and add the material name to properties.
        /// </summary>
        /// <param name="instancePtr"></param>
        /// <param name="itemId"></param>
        private void AddMaterialLayer(IntPtr instancePtr, int itemId)
        {
            try
            {
                var associationMaterialRelType = Engine.sdaiGetEntity(Export.GetIfcModel().ModelPtr, Encoding.Unicode.GetBytes("IFCRELASSOCIATESMATERIAL"));
                // The HasAssociations aggregate lists the relations associated with this instance;
                // only material associations are used.
                Engine.sdaiGetAttrBN(instancePtr, Encoding.Unicode.GetBytes("HasAssociations"), Engine.sdaiAGGR, out var hasAssociation);

                if (hasAssociation == IntPtr.Zero) return;

                var hasAssociationMembers = Engine.sdaiGetMemberCount(hasAssociation);

                for (var j = 0; j < hasAssociationMembers; j++)
                {
                    Engine.engiGetAggrElement(hasAssociation, j, Engine.sdaiINSTANCE, out var relating);

                    // This is an exact type match, as in IsInstanceOf, so instances of subtypes
                    // are not matched.
                    if (Engine.sdaiGetInstanceType(relating) == associationMaterialRelType)
                    {
                        // Get the Attribute Value for RelationShip with Material Layer Set Usage
                        Engine.sdaiGetAttrBN(relating, Encoding.Unicode.GetBytes("RelatingMaterial"), Engine.sdaiINSTANCE, out var iRelationMaterialValue);

                        if (iRelationMaterialValue != IntPtr.Zero)
                        {
                            // Any material other than a layer-set usage contributes only its Name,
                            // under "Material Layers".
                            if (!IsInstanceOf(iRelationMaterialValue, "IFCMATERIALLAYERSETUSAGE"))
                            {
                                AddMaterialNameToPropertyGroup(itemId, iRelationMaterialValue, "Material Layers");
                            }
                            else
                            {
                                // Get the Attribute Value for Forlayerset List
                                var status = Engine.sdaiGetAttrBN(iRelationMaterialValue, Encoding.Unicode.GetBytes("ForLayerSet"), Engine.sdaiINSTANCE, out var iForLayerSetValue);

                                // If ForLayerSet or MaterialLayers cannot be read, the usage's own
                                // Name is still recorded and the loop moves on to the next
                                // association.
                                if (status == IntPtr.Zero)
                                {
                                    AddMaterialNameToPropertyGroup(itemId, iRelationMaterialValue, "Material Layers");
                                    continue;
                                }

                                // Get the Attribute Value of Well defined IfcMaterialLayerSet List

                                if (Engine.sdaiGetAttrBN(iForLayerSetValue, Encoding.Unicode.GetBytes("MaterialLayers"),
                                    Engine.sdaiAGGR, out var iMaterialLayersValue) == IntPtr.Zero)
                                {
                                    AddMaterialNameToPropertyGroup(itemId, iRelationMaterialValue, "Material Layers");
                                    continue;
                                }

                                var MaterailLayermembers = Engine.sdaiGetMemberCount(iMaterialLayersValue);

                                for (var k = 0; k < MaterailLayermembers; k++)
                                {
                                    // Each layer becomes a property named after its material,
                                    // whose value is the thickness in invariant format. A 0.2
                                    // thick "Concrete" layer yields "Concrete" = "0.2" in
                                    // "Material Layers". The thickness is not divided by the scene
                                    // scale.
                                    Engine.engiGetAggrElement(iMaterialLayersValue, k, Engine.sdaiINSTANCE,
                                        out var components);

                                    // Get Thickness membership
                                    Engine.sdaiGetAttrBN(components, Encoding.Unicode.GetBytes("LayerThickness"),
                                        Engine.sdaiREAL, out double dThicknessValue);

                                    // Get the Name of the Layer Material
                                    if (Engine.sdaiGetAttrBN(components, Encoding.Unicode.GetBytes("Material"),
                                        Engine.sdaiINSTANCE, out var iMaterialValue) == IntPtr.Zero) 
                                        continue;
                                    
                                    // A layer without a material, without a material name, or with
                                    // an empty name is skipped.
                                    if (Engine.sdaiGetAttrBN(iMaterialValue, Encoding.Unicode.GetBytes("Name"),
                                        Engine.sdaiUNICODE, out var sMaterialValue) == IntPtr.Zero) 
                                        continue;
                                    
                                    var sMaterial = Marshal.PtrToStringUni(sMaterialValue);

                                    if (string.IsNullOrEmpty(sMaterial)) 
                                        continue;
                                    
                                    AddTypedPropertyWithInternalNames(dThicknessValue.ToString(CultureInfo.InvariantCulture),
                                        sMaterial, sMaterial, "Material Layers", "Material Layers", itemId, AttribBase.ValueType.DisplayString);
                                }

                                // After the layers, the usage instance's own Name is recorded too,
                                // as a "Material Name" entry.
                                AddMaterialNameToPropertyGroup(itemId, iRelationMaterialValue, "Material Layers");
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions from the native calls are logged and swallowed; properties added
                // before the failure remain.
                Log.Write("Exception occurred in AddMaterialLayer: {0}", ex);
            }
        }

        /// <summary>
        /// Stores the Name of a material instance as a "Material Name" display-string property in
        /// groupName; a missing Name gives a null value.
        /// </summary>
        private void AddMaterialNameToPropertyGroup(int itemId, IntPtr ifcMaterialSelectInstance, string groupName)
        {
            Engine.sdaiGetAttrBN(ifcMaterialSelectInstance, Encoding.Unicode.GetBytes("Name"), 
                Engine.sdaiUNICODE, out var iMaterialNameValue);

            AddTypedPropertyWithInternalNames(Marshal.PtrToStringUni(iMaterialNameValue), "Material Name", 
                "Material Name", groupName, groupName, itemId, AttribBase.ValueType.DisplayString);
        }

        /// <summary>
        /// Exports the representation item at index itemIdx. Numbering is one-based, so index 0
        /// gives category "Profile 1" / "profile_1", and each item of an entity gets its own
        /// category.
        /// </summary>
        private void ExportProfileItem(IntPtr items, long itemIdx, int itemId)
        {
            var categoryDisplayName = "Profile " + (itemIdx + 1);
            var categoryName = "profile_" + (itemIdx + 1);

            Engine.engiGetAggrElement(items, itemIdx, Engine.sdaiINSTANCE, out var item);
            if (item == IntPtr.Zero)
                return;

            // An item with a SweptArea has its profile exported. Other items are only checked for
            // being mapped items.
            if (Engine.sdaiGetAttrBN(item, Encoding.Unicode.GetBytes("SweptArea"), Engine.sdaiINSTANCE, out var profileDef) != IntPtr.Zero)
            {
                Engine.sdaiGetAttrBN(profileDef, Encoding.Unicode.GetBytes("ProfileName"), Engine.sdaiUNICODE, out var profileNameValue);

                if (profileNameValue != IntPtr.Zero)
                {
                    var profileNameAttrib = new AttribBase
                    {
                        category_name = categoryName,
                        category_display_name = categoryDisplayName,
                        display_name = "Profile Name",
                        name = "profile_name",
                        value_type_enum = AttribBase.ValueType.DisplayString
                    };
                    var profileName = Marshal.PtrToStringUni(profileNameValue);
                    AddAttributeValue(profileNameAttrib, profileName, itemId);
                }

                var scene = Export.GetScene();
                // Lengths are divided by the scene scale, as storey elevations are: a radius of
                // 150 with Scale 1000 is stored as 0.15.
                var scale = scene.UnitInfo.Scale;

                // Only circle and rectangle profiles yield dimensions; other profile types get
                // just their name.
                if (IsInstanceOf(profileDef, "IFCCIRCLEPROFILEDEF"))
                {
                    if (Engine.sdaiGetAttrBN(profileDef, Encoding.Unicode.GetBytes("Radius"), Engine.sdaiREAL, out double radius) != IntPtr.Zero)
                    {
                        var radiusAttrib = new AttribBase
                        {
                            category_name = categoryDisplayName,
                            category_display_name = categoryDisplayName,
                            display_name = "Radius",
                            name = "radius",
                            value_type_enum = AttribBase.ValueType.Double
                        };

                        var radiusValue = radius / scale;
                        storage.AddAttribute(itemId, radiusAttrib, radiusValue);
                    }
                }

                if (IsInstanceOf(profileDef, "IFCRECTANGLEPROFILEDEF"))
                {
                    // Both dimensions must be readable. If either call returns zero, neither is
                    // stored.
                    if (Engine.sdaiGetAttrBN(profileDef, Encoding.Unicode.GetBytes("XDim"), Engine.sdaiREAL, out double xDim) != IntPtr.Zero &&
                        Engine.sdaiGetAttrBN(profileDef, Encoding.Unicode.GetBytes("YDim"), Engine.sdaiREAL, out double yDim) != IntPtr.Zero)
                    {
                        var xDimAttrib = new AttribBase
                        {
                            category_name = categoryName,
                            category_display_name = categoryDisplayName,
                            display_name = "XDim",
                            name = "x_dim",
                            value_type_enum = AttribBase.ValueType.Double
                        };

                        var xdimValue = xDim / scale;
                        storage.AddAttribute(itemId, xDimAttrib, xdimValue);

                        var yDimAttrib = new AttribBase
                        {
                            category_name = categoryName,
                            category_display_name = categoryDisplayName,
                            display_name = "YDim",
                            name = "y_dim",
                            value_type_enum = AttribBase.ValueType.Double
                        };

                        var yDimValue = yDim / scale;
                        storage.AddAttribute(itemId, yDimAttrib, yDimValue);
                    }
                }
            }
            else if (IsInstanceOf(item, "IFCMAPPEDITEM"))
            {
                // A mapped item is followed through MappingSource and MappedRepresentation to its
                // items, stopping silently at any missing link.
                if (Engine.sdaiGetAttrBN(item, Encoding.Unicode.GetBytes("MappingSource"), Engine.sdaiINSTANCE, out var mappingSource) == IntPtr.Zero)
                    return;

                if (Engine.sdaiGetAttrBN(mappingSource, Encoding.Unicode.GetBytes("MappedRepresentation"), Engine.sdaiINSTANCE, out var mappedRepresentation) == IntPtr.Zero)
                    return;

                if (Engine.sdaiGetAttrBN(mappedRepresentation, Encoding.Unicode.GetBytes("Items"), Engine.sdaiAGGR, out var repItems) == IntPtr.Zero)
                    return;

                // Extract items for sub-representations
                var mappedItemSetSize = Engine.sdaiGetMemberCount(repItems);
                // The recursion uses the mapped items' own indices, so their categories restart at
                // "Profile 1" and can share categories with the outer items.
                for (long k = 0; k < mappedItemSetSize; k++)
                {
                    ExportProfileItem(repItems, k, itemId);
                }
            }
        }

        /// <summary>
        /// Walks every representation of the product, exporting each item's profile and the name of
        /// its layer assignment.
        /// </summary>
        private void ExportProfile(IntPtr iChildInstance, int itemId)
        {
            try
            {
                // Product Image
                if (Engine.sdaiGetAttrBN(iChildInstance, Encoding.Unicode.GetBytes("Representation"), Engine.sdaiINSTANCE, out var productRepresentation) == IntPtr.Zero)
                    return;

                // Representations
                if (Engine.sdaiGetAttrBN(productRepresentation, Encoding.Unicode.GetBytes("Representations"), Engine.sdaiAGGR, out var representations) == IntPtr.Zero)
                    return;
                var repCount = Engine.sdaiGetMemberCount(representations);
                // Holds the last layer name found. Each later representation with a named layer
                // overwrites it, so at most one layer attribute is written.
                string ifcLayer = null;
                for (long nextRepIdx = 0; nextRepIdx < repCount; nextRepIdx++)
                {
                    Engine.engiGetAggrElement(representations, nextRepIdx, Engine.sdaiINSTANCE, out var nextRep);
                    if (nextRep == IntPtr.Zero)
                        continue;

                    // Layer assignment
                    if (Engine.sdaiGetAttrBN(nextRep, Encoding.Unicode.GetBytes("LayerAssignments"), Engine.sdaiINSTANCE, out var ifcLayerAssignment) != IntPtr.Zero)
                    {
                        if (Engine.sdaiGetAttrBN(ifcLayerAssignment, Encoding.Unicode.GetBytes("Name"), Engine.sdaiUNICODE, out var layerName) != IntPtr.Zero)
                        {
                            ifcLayer = Marshal.PtrToStringUni(layerName);
                        }
                    }

                    // Items - Swept Area, Boolean Extrusion, Boolean Result
                    if (Engine.sdaiGetAttrBN(nextRep, Encoding.Unicode.GetBytes("Items"), Engine.sdaiAGGR, out var repItems) != IntPtr.Zero)
                    {
                        var repItemSetSize = Engine.sdaiGetMemberCount(repItems);
                        for (long k = 0; k < repItemSetSize; k++)
                        {
                            ExportProfileItem(repItems, k, itemId);
                        }
                    }
                }

                if (ifcLayer != null)
                {
                    AddAttributeValue(EntityAttributes.IfcFileElementRepresentationLayerAttrib, ifcLayer, itemId);
                }
            }
            catch (Exception profileException)
            {
                // Exceptions are logged as text and swallowed; attributes already added stay.
                Log.Write("Exception occured during Export Profile: {0}", profileException.ToString());
            }

        }
        
        /// <summary>
        /// Collects properties from the IsDefinedBy relations and from the type object, then stores
        /// the IFC type name as the last attribute.
        /// </summary>
        private void AddMoreProperties(IntPtr iChildInstance, int itemId, string ifcType, 
                                        DuplicatePropertiesChecker checkerForSameValues)
        {
            Engine.sdaiGetAttrBN(iChildInstance, Encoding.Unicode.GetBytes("IsDefinedBy"), Engine.sdaiAGGR, out var isDefinedBy);
            var iIsDefinedByListSize = Engine.sdaiGetMemberCount(isDefinedBy);
            // Remembers each relation pointer, so a relation listed twice in IsDefinedBy is
            // processed only once.
            var uniqueElement = new HashSet<IntPtr>((int)iIsDefinedByListSize);

            // Load Properties and Material Properties
            for (long idx = 0; idx < iIsDefinedByListSize; idx++)
            {
                Engine.engiGetAggrElement(isDefinedBy, idx, Engine.sdaiINSTANCE, out var idInstance);
                
                if(uniqueElement.Contains(idInstance))
                    continue;
                
                uniqueElement.Add(idInstance);

                // Property relations and type relations are handled separately; other relation
                // kinds are ignored.
                if (IsInstanceOf(idInstance, "IFCRELDEFINESBYPROPERTIES"))
                {
                    LoadRelDefinesByProperties(idInstance, itemId, checkerForSameValues);
                }
                else if (IsInstanceOf(idInstance, "IFCRELDEFINESBYTYPE"))
                {
                    LoadRelDefinesByType(idInstance, itemId, checkerForSameValues);
                }
            }

            // Load IsTypedBy
            Engine.sdaiGetAttrBN(iChildInstance, Encoding.Unicode.GetBytes("IsTypedBy"), Engine.sdaiINSTANCE, out var isTypedBy);

            // IsTypedBy is read as a single instance. When present, the property sets of its
            // RelatingType are parsed like the entity's own, so type properties end up on the
            // element.
            if (isTypedBy != IntPtr.Zero)
            {
                Engine.sdaiGetAttrBN(isTypedBy, Encoding.Unicode.GetBytes("RelatingType"), Engine.sdaiINSTANCE, out var relatingType);

                Engine.sdaiGetAttrBN(relatingType, Encoding.Unicode.GetBytes("HasPropertySets"), Engine.sdaiAGGR, out var typedByPropertySet);
                var typedByPropertySetSize = Engine.sdaiGetMemberCount(typedByPropertySet);

                for (long idx = 0; idx < typedByPropertySetSize; idx++)
                {
                    Engine.engiGetAggrElement(typedByPropertySet, idx, Engine.sdaiINSTANCE, out var tyepdByIdInstance);
                    ParsePropertySet(tyepdByIdInstance, itemId, checkerForSameValues);
                }
            }
            
            // Stored after all property sets, with the shared checker.
            AddAttributeValue(EntityAttributes.IfcEntityTypeAttrib, ifcType, itemId, checkerForSameValues);
        }

        /// <summary>
        /// Saves the single-value properties of each property set of the relating type object,
        /// grouped under the set's text from Utils.BuildItemText. Unlike ParsePropertySet, it does
        /// not check that members are IFCPROPERTYSET, and it skips complex and enumerated
        /// properties.
        /// </summary>
        private void LoadRelDefinesByType(IntPtr iInstance, int itemId,
                                        DuplicatePropertiesChecker checkerForSameValues)
        {
            Engine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("RelatingType"), Engine.sdaiINSTANCE, out var iRelatingTypeValue);
            if (iRelatingTypeValue == IntPtr.Zero)
                return;

            if (Engine.sdaiGetAttrBN(iRelatingTypeValue, Encoding.Unicode.GetBytes("HasPropertySets"), Engine.sdaiAGGR, out var iPropWrapListValue) == IntPtr.Zero) 
                return;
            
            var iPropertyListSize = Engine.sdaiGetMemberCount(iPropWrapListValue);
            for (long j = 0; j < iPropertyListSize; j++)
            {
                Engine.engiGetAggrElement(iPropWrapListValue, j, Engine.sdaiINSTANCE, out var iPropWrapListMember);
                if (iPropWrapListMember == IntPtr.Zero)
                    continue;

                var parentElementName = Utils.BuildItemText(iPropWrapListMember);

                Engine.sdaiGetAttrBN(iPropWrapListMember, Encoding.Unicode.GetBytes("HasProperties"), Engine.sdaiAGGR, out var iHasPropertyValue);
                if (iHasPropertyValue == IntPtr.Zero)
                    continue;
                
                var iHasPropertyValueSize = Engine.sdaiGetMemberCount(iHasPropertyValue);
                for (long k = 0; k < iHasPropertyValueSize; k++)
                {
                    Engine.engiGetAggrElement(iHasPropertyValue, k, Engine.sdaiINSTANCE, out var members);
                    if (!IsInstanceOf(members, "IFCPROPERTYSINGLEVALUE"))
                        continue; 
                    
                    storage.SavePropertyToStorage(members, "IFCPROPERTYSINGLEVALUE", parentElementName, itemId, checkerForSameValues);
                }
            }
        }

        /// <summary>
        /// An element quantity set is split into its individual quantities. Any other definition
        /// goes to ParsePropertySet, which drops definitions that are not IFCPROPERTYSET.
        /// </summary>
        private void LoadRelDefinesByProperties(IntPtr iInstance, int itemId, 
                                                DuplicatePropertiesChecker checkerForSameValues)
        {
            Engine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("RelatingPropertyDefinition"), Engine.sdaiINSTANCE,
                out var iRelatingPropertyDef);

            if (!IsInstanceOf(iRelatingPropertyDef, "IFCELEMENTQUANTITY"))
            {
                ParsePropertySet(iRelatingPropertyDef, itemId, checkerForSameValues);
                return;
            }

            var parentElementName = Utils.BuildItemText(iRelatingPropertyDef);
            
            // Get the Attribute Value of Quantities
            Engine.sdaiGetAttrBN(iRelatingPropertyDef, Encoding.Unicode.GetBytes("Quantities"), Engine.sdaiAGGR, out var iElemQuantityValue);

            if (iElemQuantityValue == IntPtr.Zero)
                return;
            
            var iQuantitiesPropertyListSize = Engine.sdaiGetMemberCount(iElemQuantityValue);

            // Each quantity is saved with its kind name and without the duplicate checker. Members
            // of other kinds are skipped.
            for (long k = 0; k < iQuantitiesPropertyListSize; k++)
            {
                Engine.engiGetAggrElement(iElemQuantityValue, k, Engine.sdaiINSTANCE, out var iQuantitiesPropertyMemberValue);

                if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYLENGTH"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYLENGTH", parentElementName, itemId);
                }
                else if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYAREA"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYAREA", parentElementName, itemId);
                }
                else if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYVOLUME"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYVOLUME", parentElementName, itemId);
                }
                else if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYCOUNT"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYCOUNT", parentElementName, itemId);
                }
                else if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYWEIGHT"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYWEIGHT", parentElementName, itemId);
                }
                else if (IsInstanceOf(iQuantitiesPropertyMemberValue, "IFCQUANTITYTIME"))
                {
                    storage.SavePropertyToStorage(iQuantitiesPropertyMemberValue, "IFCQUANTITYTIME", parentElementName, itemId);
                }
            }        
        }

        /// <summary>
        /// Parses one IFCPROPERTYSET. Single and enumerated values are saved under the set's
        /// display text, and the members of a complex property under that property's own text.
        /// </summary>
        private void ParsePropertySet(IntPtr propertySetPtr, int itemId, DuplicatePropertiesChecker checkerForSameValues)
        {
            if (!IsInstanceOf(propertySetPtr, "IFCPROPERTYSET")) 
                return;
            
            Engine.sdaiGetAttrBN(propertySetPtr, Encoding.Unicode.GetBytes("HasProperties"),
                Engine.sdaiAGGR, out var iHasProperties);

            if (iHasProperties == IntPtr.Zero)
                return;
            
            var propertyIfcName = Utils.BuildItemText(propertySetPtr);
            
            var iHasPropertyListsize = Engine.sdaiGetMemberCount(iHasProperties);

            for (long k = 0; k < iHasPropertyListsize; k++)
            {
                Engine.engiGetAggrElement(iHasProperties, k, Engine.sdaiINSTANCE, out var iHasPropertyMemberValue);
                if (IsInstanceOf(iHasPropertyMemberValue, "IFCPROPERTYSINGLEVALUE"))
                {
                    storage.SavePropertyToStorage(iHasPropertyMemberValue, "IFCPROPERTYSINGLEVALUE", propertyIfcName, itemId, checkerForSameValues);
                }
                else if (IsInstanceOf(iHasPropertyMemberValue, "IFCCOMPLEXPROPERTY"))
                {
                    // A complex property is first recorded as a "ComplexProperty" entry in the
                    // set's group, with its display text as the value. Its single-value members
                    // are then saved with that text as their group. Deeper complex members are
                    // skipped.
                    var subsetProperty = Utils.BuildItemText(iHasPropertyMemberValue);
                    AddTypedPropertyWithInternalNames(subsetProperty, "ComplexProperty", "ComplexProperty",
                        propertyIfcName, propertyIfcName, itemId, AttribBase.ValueType.DisplayString);
                    
                    if (Engine.sdaiGetAttrBN(iHasPropertyMemberValue, Encoding.Unicode.GetBytes("HasProperties"), Engine.sdaiAGGR, out var iHasPropertyComplexValue) == IntPtr.Zero)
                        continue;
                    
                    var iNumberOfComplexPropertyMembers = Engine.sdaiGetMemberCount(iHasPropertyComplexValue);                
                    for (long m = 0; m < iNumberOfComplexPropertyMembers; m++)
                    {
                        Engine.engiGetAggrElement(iHasPropertyComplexValue, m, Engine.sdaiINSTANCE, out var iComplexPropMemberValue);
                        
                        if (IsInstanceOf(iComplexPropMemberValue, "IFCPROPERTYSINGLEVALUE"))
                            storage.SavePropertyToStorage(iComplexPropMemberValue, "IFCPROPERTYSINGLEVALUE", subsetProperty, itemId, checkerForSameValues);
                    }
                }
                else if (IsInstanceOf(iHasPropertyMemberValue, "IFCPROPERTYENUMERATEDVALUE"))
                {
                    storage.SavePropertyToStorage(iHasPropertyMemberValue, "IFCPROPERTYENUMERATEDVALUE", propertyIfcName, itemId, checkerForSameValues);
                }
            }
        }

        /// <summary>
        /// True only when the instance's entity is exactly strType. The entity handle is looked up
        /// in the model returned by Export.GetIfcModel on every call.
        /// </summary>
        private static bool IsInstanceOf(IntPtr iInstance, string strType)
        {
            var iModel = Export.GetIfcModel();
            return Engine.sdaiGetInstanceType(iInstance) == Engine.sdaiGetEntity(iModel.ModelPtr, Encoding.Unicode.GetBytes(strType));
        }

        /// <summary>
        /// Location state: set as container nodes and storeys are exported, and read for every
        /// later element. It persists across StartEntity calls on the same instance.
        /// </summary>
        private string _activeLevel;
        private string _activeBuilding;
        private string _activeSite;
        private string _activeProject;
        /// <summary>
        /// Static and shared by all instances; it is null only until the first constructor runs.
        /// </summary>
        private static List<string> _userCollisionGroups;
        
        /// <summary>
        /// May be null; every use goes through ?.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
    }
}
