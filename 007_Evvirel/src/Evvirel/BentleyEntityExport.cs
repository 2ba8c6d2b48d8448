/*
 * Converts MicroStation elements, levels, point-cloud queries and DGN files into entities in an
 * EntityStorage by writing name and type attributes, grouped string properties and typed EC
 * property values. Each StartEntity overload gets a new id from the base class, writes that
 * entity's attributes, then pushes a path item to the id generator when there is one. All EC
 * property collections go through ExportDgnEcCollection, which turns each value into an Int64,
 * double, boolean or grouped string. Cell headers and parametric cells are cached by ElementId
 * plus a file-and-model key, so later occurrences copy the first occurrence's properties. Area and
 * volume factors come from the active model when the object is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using amazon.lib;
using Bentley.Building.Mechanical.ComponentApiNet;
using Bentley.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.MstnPlatformNET;
using ralveto.db;
using vim;
using vimexp;
using Session = Bentley.MstnPlatformNET.Session;

namespace Evvirel
{
    /// <summary>
    /// Writes element, level, point-cloud and file properties into the shared entity storage. Cell
    /// instances with the same ElementId in the same model are exported once and then copied.
    /// </summary>
    public class BentleyEntityExport : EntityExport
    {
        /// <summary>
        /// Stays null when the constructor gets a null storage, which is why every use is written
        /// with ?.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        /// <summary>
        /// Maps a cell's ElementId to the entity id of its first exported occurrence (the root). An
        /// entry is added once and never replaced.
        /// </summary>
        private Dictionary<ElementId, int> _cellsAttributes = new Dictionary<ElementId, int>();
        /// <summary>
        /// Maps a root entity id to its "file|model" key, so a cell with the same ElementId from
        /// another model is not copied from that root.
        /// </summary>
        private Dictionary<int, string> _cellsRootModels = new Dictionary<int, string>();
        /// <summary>
        /// Property access strings skipped by ExportDgnEcCollection.
        /// </summary>
        private const string lineStyleParams = "LineStyleParams";
        private const string materialProjectionParameters = "MaterialProjectionParameters";
        /// <summary>
        /// UOR-per-master squared and cubed, used as divisors for area and volume values.
        /// </summary>
        private readonly double sqPerMaster;
        private readonly double cuPerMaster;
        /// <summary>
        /// Marker inside an EC access string; the text before it becomes the property group name.
        /// </summary>
        private static string _groupCharacteristics = "__x002F";
        /// <summary>
        /// OpenBuildings family name that marks an element as a space.
        /// </summary>
        private const string keySpace = "Space";

        /// <summary>
        /// The unit factors are read before the null check, so an active model is needed even when
        /// storage is null. Example: UorPerMaster 1000 gives sqPerMaster 1e6 and cuPerMaster 1e9.
        /// </summary>
        public BentleyEntityExport(EntityStorage storage) : base(storage)
        {
            double masterUnits = Session.Instance.GetActiveDgnModel().GetModelInfo().UorPerMaster;
            sqPerMaster = masterUnits * masterUnits;
            cuPerMaster = sqPerMaster * masterUnits;

            if (storage == null)
                return;

            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);

            // For Bentley platform we have to save attribute value to hide/show instance
            // We are going to copy it for all instances
            storage.EnableAttributeValuesCopier();
        }

        public static BentleyEntityExport Create(EntityStorage storage)
        {
            return new BentleyEntityExport(storage);
        }

        /// <summary>
        /// Writes the scene name and source file name. When the attachment has a file, it also
        /// writes that file's EC properties at scale 1.0 with a fresh class-name set.
        /// </summary>
        public void ExportEntityAttributes(int item_id, DgnModel model, DgnAttachment attach = null)
        {
            string scene_name = Export.GetSceneName(model, attach);
            string source_file_name = model.GetDgnFile().GetFileName();

            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, scene_name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, source_file_name);

            if (null != attach && attach.GetDgnFile() != null)
            {
                using (var fileProperties =
                    DgnECManager.Manager.GetFileProperties(attach.GetDgnFile(), ECQueryProcessFlags.ActiveDefaults))
                {
                    ExportDgnEcCollection(fileProperties, item_id, 1.0, new HashSet<string>());
                }
            }
        }

        /// <summary>
        /// Writes the file's EC properties first, then the name and source-file attributes.
        /// </summary>
        public void ExportEntityAttributes(int item_id, DgnFile dgnFile)
        {
            string scene_name = Export.GetDgnFileName(dgnFile);
            string source_file_name = dgnFile.GetFileName();

            using (var fileProperties = DgnECManager.Manager.GetFileProperties(dgnFile, ECQueryProcessFlags.ActiveDefaults))
            {
                ExportDgnEcCollection(fileProperties, item_id, 1.0, new HashSet<string>());
            }

            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, scene_name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, source_file_name);
        }

        public void ExportEntityAttributesPQ(int item_id, DgnModel model, PointCloudQuery pq)
        {
            string scene_name = Export.GetPointCloudSceneName(model, pq);
            // Uses the query's Description as the source name and falls back to the model's file
            // name when it is empty.
            string source_file_name = string.IsNullOrEmpty(pq.Description) ? model.GetDgnFile().GetFileName() : pq.Description;

            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, scene_name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, source_file_name);
        }

        /// <summary>
        /// Writes the fixed name "Geometry", the element type, and ungrouped Family Name and
        /// ElementId properties for a point-cloud element.
        /// </summary>
        public void ExportEntityAttributesPQ(int item_id, Element element)
        {
            AttribBase att = TempAttrib;

            var name = string.IsNullOrEmpty(element.Description) ? element.TypeName : element.Description;
            name = name.Split(':').Count() > 1 ? name.Split(':')[1] : name;

            //Same logic as for normal elements
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, "Geometry");
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, element.TypeName);

            AddGroupProperty("Family Name", element.TypeName, null, item_id);
            AddGroupProperty("ElementId", element.ElementId.ToString(), null, item_id);
        }

        /// <summary>
        /// Level entity whose frozen state and id are stored under the "Level Attributes" group.
        /// </summary>
        public void ExportEntityAttributes(int item_id, LevelHandle level)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, level.DisplayName);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "LevelHandle");

            const string group = "Level Attributes";

            AddGroupProperty("IsFrozen",  level.Frozen.ToString(), group, item_id);
            AddGroupProperty("LevelId",  level.LevelId.ToString(), group, item_id);
        }

        public void ExportEntityAttributes(int item_id, string level_name)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, level_name);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Level");
        }

        public void ExportFakeEntityAttributes(int item_id)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, "Empty Element");
        }

        /// <summary>
        /// Main element export. The storage-unit scale is combined with the master-unit factors to
        /// rescale area and volume values.
        /// </summary>
        public void ExportEntityAttributes(int item_id, Element element)
        {
            UnitDefinition unit = Session.Instance.GetActiveDgnModel().GetModelInfo().GetStorageUnit();
            double scale = Utils.UnitsToScale(unit);

            if (!(element is CellHeaderElement cellNamedElement))
            {
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(element.Description) ? element.TypeName : element.Description);
            }
            else
            {
                // For cells, the cell name wins and Description is the fallback, which is the
                // reverse of the order used for other elements.
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(cellNamedElement.CellName)
                    ? cellNamedElement.Description
                    : cellNamedElement.CellName);
            }

            // In OpenBuildings Designer the type attribute comes from ExportOBDProperties, which
            // writes it only when the component has a family name.
            if (BentleyToEvvirel.Instance.MicrostationFamily == MicroStationFamily.OpenBuildingsDesigner)
                ExportOBDProperties(storage, element, item_id);
            else
                storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, element.TypeName);

            AddGroupProperty("ElementId", element.ElementId.ToString(), null, item_id);

            if (element is DisplayableElement displayableElement)
            {
                ElementDisplayParameters elementParams = displayableElement.GetElementDisplayParameters(false);
                AddGroupProperty("Class", elementParams.ElementClass.ToString(), null, item_id);
            }

            // One set is shared by custom items, element EC properties and cell dependants, so
            // each EC class name is exported once per entity. Custom items run first and win over
            // an element EC class with the same name.
            var storedTypes = new HashSet<string>(); 
            ExportTypeProperties(element, item_id, scale, storedTypes);
            
            using (var elementProperties = DgnECManager.Manager.GetElementProperties(element, ECQueryProcessFlags.ActiveDefaults))
            {
                ExportDgnEcCollection(elementProperties, item_id, scale, storedTypes);
            }

            // Dependant traversal is wrapped because the main attributes are already written. An
            // exception is only logged and leaves the entity as it is.
            try
            {
                if (!(element is CellHeaderElement headerElement))
                    return;

                //This export properties on case if cellHeaderElement contains only the link to parametricCell.
                foreach (var childElement in headerElement.GetDependants())
                {
                    ExportTypeProperties(childElement, item_id, scale, storedTypes);
                    if (childElement is TagElement tag)
                    {
                        // Tag values are grouped under their tag set name.
                        AddGroupProperty(tag.TagName, tag.GetTagValue().ToString(), tag.TagSetName, item_id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("On getting CellHeaderElement property exception occurred: {0}", ex.ToString());
            }
        }

        private void ExportTypeProperties(Element element, int item_id, double scale, HashSet<string> stored_types)
        {
            // Only exports the element's custom items when there are any.
            CustomItemHost dims = new CustomItemHost(element, false);
            if (dims.CustomItems.Count > 0)
            {
                ExportDgnEcCollection(dims.CustomItems, item_id, scale, stored_types);
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "Curtain Wall" or "RoofSlab" returns true.
        /// </summary>
        private bool IsNameCollisionType(string name)
        {
            string lowerCase = name.ToLower();
            return lowerCase.Contains("wall") || lowerCase.Contains("slab") ||
                   lowerCase.Contains("column") || lowerCase.Contains("stair") ||
                   lowerCase.Contains("ground") || lowerCase.Contains("roof");
        }

        /// <summary>
        /// Builds the group name from the access-string prefix before the marker, with underscores
        /// turned into spaces, so "Fire_Rating" + marker + "Value" gives "Fire Rating". A marker at
        /// index 0 or no marker falls back to the class display label, then to the class name.
        /// </summary>
        private string GroupNameByAccessString(IECPropertyValue propValue)
        {
            if (!string.IsNullOrEmpty(propValue.AccessString))
            {
                int index = propValue.AccessString.IndexOf(_groupCharacteristics, StringComparison.OrdinalIgnoreCase);
                if (index > 0) return propValue.AccessString.Substring(0, index).Replace('_', ' ');
            }

            return string.IsNullOrEmpty(propValue.Instance.ClassDefinition.DisplayLabel) ? 
                propValue.Instance.ClassDefinition.Name : propValue.Instance.ClassDefinition.DisplayLabel;
        }

        /// <summary>
        /// Writes every non-null, non-array property of each new EC class, picking the value type
        /// from the EC type name and the text's round-trip form. The single TempAttrib object is
        /// changed in place before each AddAttribute call.
        /// </summary>
        private void ExportDgnEcCollection(IEnumerable collection, int itemId, double scale, HashSet<string> storedTypes) 
        {
            AttribBase att = TempAttrib;
            // Ensures the collision-type flag is written at most once per call.
            bool storedName = false;
            foreach (var classInstance in collection)
            {
                // A class name already in the set skips the whole instance. The name is recorded
                // even when the instance turns out to hold no values.
                if (!storedTypes.Add(((IDgnECInstance)classInstance).ClassDefinition.Name))
                    continue;

                if (!((IDgnECInstance)classInstance).ContainsValues) continue;

                foreach (var property in (IDgnECInstance)classInstance)
                {
                    if (property.IsNull || property.IsArray)
                        continue;

                    // Display label when present, otherwise the raw access string.
                    var propertyName = string.IsNullOrEmpty(property.Property.DisplayLabel) ? property.AccessString : property.Property.DisplayLabel;

                    //These properties appear into export and after that wil be skipped for converting into .rvt
                    if (property.AccessString == lineStyleParams || property.AccessString == materialProjectionParameters) { continue; }

                    att.display_name = propertyName;
                    var groupName = GroupNameByAccessString(property);
                    att.category_display_name = groupName;
                    try
                    {
                        switch (property.Property.Type.Name)
                        {
                        // Volume is divided by cuPerMaster times scale cubed. Example: 2e9 with
                        // cuPerMaster 1e9 and scale 1 is stored as 2.0.
                        case "double" when property.AccessString == "Volume":
                            att.value_type = (int)vim.AttributeValueType.DoubleCubic;
                            storage.AddAttribute(itemId, att, property.DoubleValue / (cuPerMaster * scale * scale * scale));
                            break;
                        case "double":
                            // Case-sensitive check on the access string. Example: "GrossArea" 5e6
                            // with sqPerMaster 1e6 and scale 1 is stored as 5.0.
                            if (property.AccessString.Contains("Area"))
                            {
                                    att.value_type = (int)vim.AttributeValueType.DoubleSqyare;
                                    storage.AddAttribute(itemId, att, property.DoubleValue / (sqPerMaster * scale * scale));
                            }
                            else
                            {
                                att.value_type = (int)vim.AttributeValueType.DoubleGeneral;
                                storage.AddAttribute(itemId, att, property.DoubleValue);
                            }

                            break;
                        case "int":
                        case "long":
                            att.value_type = (int)vim.AttributeValueType.Int64;
                            // Nothing is stored for this property when the int conversion fails.
                            if (property.TryGetIntValue(out var intResult)) storage.AddAttribute(itemId, att, (long)intResult);
                            break;
                        case "bool":
                            att.value_type = (int)vim.AttributeValueType.Boolean;
                            // Booleans are stored as 1 or 0 in a long.
                            storage.AddAttribute(itemId, att, (long)((bool)property.NativeValue ? 1 : 0));
                            break;
                        default:
                        {
                                //Convert integer PropertyValue to int64 
                                bool success;
                                // Accepts the integer only if its text round-trips exactly: "42"
                                // passes, while "042" or "42 mm" falls through to the double and
                                // string checks.
                                if (property.TryGetIntValue(out int intValue))
                                {
                                    success = intValue.ToString() == property.StringValue;
                                }
                                else success = false;

                                if (success)
                                {
                                    att.value_type = (int)vim.AttributeValueType.Int64;
                                    storage.AddAttribute(itemId, att, (long)property.IntValue);
                            }
                            //Convert double PropertyValue to double 
                            else if (property.TryGetDoubleValue(out double doubleResult) && 
                                     (doubleResult.ToString(CultureInfo.InvariantCulture) == property.StringValue))
                            {
                                // Same round-trip rule using invariant culture: "2.5" is stored as
                                // a double, while "2,5" or "2.50" becomes a string property.
                                att.value_type = (int)vim.AttributeValueType.DoubleGeneral;
                                storage.AddAttribute(itemId, att, property.DoubleValue);
                            }
                            else
                            {
                                    // Any other value is stored as a string property in the group
                                    // from GroupNameByAccessString.
                                    AddGroupProperty(propertyName, property.StringValue, groupName, itemId);

                                // The first string value in this call that names a wall, slab,
                                // column, stair, ground or roof type flags the entity for
                                // collision typing.
                                if (!storedName && IsNameCollisionType(property.StringValue))
                                {
                                    storage.AddAttribute(itemId, EntityAttributes.EvvirelCollisionTypeAttrib, (long)1);
                                    storedName = true;
                                }
                        }
                        }
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per property and the loop goes on with the next one.
                        Log.Write("Exception occured in ExportDgnEcCollection: {0}", ex.Message);
                    }
                   
                }
            }
        }

        /// <summary>
        /// Level entity: allocate the id, write attributes, then push the path item.
        /// </summary>
        public int StartEntity(LevelHandle level)
        {
            var itemId = StartEntity();
            ExportEntityAttributes(itemId, level);
            _evvirelIdGenerator?.PushPathItemFor(itemId, level);
            return itemId;
        }

        public int StartFakeEntity()
        {
            var itemId = StartEntity();
            ExportFakeEntityAttributes(itemId);
            _evvirelIdGenerator?.PushFakePathItemFor(itemId);
            return itemId;
        }

        public int StartEntityPQ(Element element)
        {
            var itemId = StartEntity();
            ExportEntityAttributesPQ(itemId, element);
            _evvirelIdGenerator?.PushPathItemFor(itemId, element, null);
            return itemId;
        }

        /// <summary>
        /// Start new entity
        /// </summary>
        /// <param name="element">Element neeeded to create new entity</param>
        /// <param name="objectHierarchyPath">Is a list of string elements like Instance names that represent structure of Element</param>
        /// <returns></returns>
        public int StartEntity(Element element, List<string> objectHierarchyPath)
        {
            var currentScene = Export.instance.GetCurrentScene();
            // Creates the layer event before the entity id is allocated.
            currentScene?.CreateEventForLayer();

            int id = StartEntity();
        
            // For Bentley API we use attribute values copier to hide/show instances
            // Things like properties should be copies only once
            if (element is CellHeaderElement || element is ParametricCellElement)
            {
                // Cell instances are cached by ElementId and model for the lifetime of this object. The
                // first occurrence becomes the root whose properties later ones copy.
                var cellId = element.ElementId;
                // Key built from file name and model name. Example: "a.dgn|Default".
                var cellModel = element.DgnModel.GetDgnFile().GetFileName() + "|" + element.DgnModel.ModelName;

                // Copies only when a root exists for this ElementId and was exported from the same
                // file and model. Otherwise the full export below runs.
                if (_cellsAttributes.TryGetValue(cellId, out var rootId) &&
                    _cellsRootModels.TryGetValue(rootId, out var rootModel) && rootModel == cellModel)
                {
                    // The copy replaces a full export, but the path item is still pushed so the
                    // instance keeps its own place in the hierarchy.
                    storage.CopyEntityProperties(id, rootId);
                    _evvirelIdGenerator?.PushPathItemFor(id, element, objectHierarchyPath);
                    return id;
                }

                // A cell whose ElementId already has a root in another model is fully exported but
                // does not become a root. Later occurrences in that second model are therefore
                // always fully exported.
                if (!_cellsAttributes.ContainsKey(cellId))
                {
                    _cellsAttributes.Add(cellId, id);
                    _cellsRootModels.Add(id, cellModel);
                }
            }

            ExportEntityAttributes(id, element);
            _evvirelIdGenerator?.PushPathItemFor(id, element, objectHierarchyPath);

            return id;
        }

        public int StartEntity(string level_name)
        {
            int id = StartEntity();
            ExportEntityAttributes(id, level_name);
            _evvirelIdGenerator?.PushPathItemFor(id, level_name);
            return id;
        }

        /// <summary>
        /// Does nothing when storage is null.
        /// </summary>
        private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
        {
            storage?.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// Forwards level and grid definitions to storage; does nothing without storage.
        /// </summary>
        public void StoreLevels(string gridSystemName, vim.LevelDefCollection levels, vim.GridDefCollection grids)
        {
            storage?.AddLevelsGrids(gridSystemName, levels, grids);
        }

        /// <summary>
        /// In case MicroStation is Open Building Designer we export properties that correspond to 
        /// Open Building Designer
        /// </summary>
        /// <param name="storage"></param>
        /// <param name="element"></param>
        /// <param name="itemId"></param>
        private void ExportOBDProperties(EntityStorage storage, Element element, int itemId)
        {
            // Nothing is written, not even a type attribute, when the component has no family
            // name.
            BMComponent component = new BMComponent(element);
            if (string.IsNullOrEmpty(component.FamilyName) == false)
            {
                var OpenBuildingDesigner = "OpenBuildingDesigner";
                AddGroupProperty("Family Name", component.FamilyName, OpenBuildingDesigner, itemId);
                AddGroupProperty("Part Name", component.PartName, OpenBuildingDesigner, itemId);
                AddGroupProperty("Discipline", component.Discipline.ToString(), OpenBuildingDesigner, itemId);
                AddGroupProperty("Element Type", component.ElementType.ToString(), OpenBuildingDesigner, itemId);

                // The family name becomes the type. For the "Space" family a flag is added and a
                // second type attribute "SpaceType" is written after it.
                storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, component.FamilyName);
                if (component.FamilyName != keySpace) return;
                storage.AddAttribute(itemId, EntityAttributes.AlvaTecaceFlagAttrib, (long)1);
                storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, "SpaceType");
            }
        }
        
        /// <summary>
        /// For the fast understanding of the room using by the non-room area, we check FamilySpace.
        /// </summary>
        /// <param name="element"></param>
        /// <returns>Returns true if the element's family is Space.</returns>
        public static bool IsElementSpaceOrRoom(Element element)
        {
            // Case-sensitive comparison of the component's family name with "Space".
            BMComponent component = new BMComponent(element);
            return component.FamilyName == keySpace;
        }
    }
}
