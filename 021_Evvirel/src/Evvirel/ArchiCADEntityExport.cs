/*
 * Writes exported entities into an EntityStorage as attributes and keeps the Evvirel id
 * generator's path in step with entity nesting. Each StartComponent or StartEntity opens an entity
 * through the base StartEntity, writes its attributes, then pushes a path item; DoneEntity closes
 * the entity and pops the item, so every Start must be paired with one DoneEntity. Property arrays
 * are flat: names at even indices and their values at the following odd index. A name may carry a
 * category in angle brackets, as in "<Zone>Zone Name".
 */
using System;
using System.IO;
using ralveto.db;
using vimexp;
using vim;
using Array = System.Array;
using ValueTypes = ralveto.db.AttribBase.ValueType;

namespace Evvirel
{
    public sealed class ArchiCADEntityExport : EntityExport
    {
        /// <summary>
        /// Every use goes through ?., so a null generator just skips path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public ArchiCADEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static ArchiCADEntityExport Create(EntityStorage storage)
        {
            return new ArchiCADEntityExport(storage);
        }

        /// <summary>
        /// Records the source file first, then runs the general property export with no story.
        /// </summary>
        public void ExportEntityAttributesPointCloud(int itemId, string fileName, Array propsArray)
        {
            storage.AddAttribute(itemId, EntityAttributes.NwSourceFileNameAttrib, fileName);

            ExportEntityAttributes(itemId, propsArray, null);
        }

        public void ExportEntityAttributes(int item_id, Arch_Project ap, string story)
        {
            // GetFileNameWithoutExtension already drops the folder, so "C:\p\a.pln" gives "a".
            string filename = Path.GetFileName(Path.GetFileNameWithoutExtension(ap.path));
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib,             filename);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, ap.path);
        }

        /// <summary>
        /// The story text serves as both name and type.
        /// </summary>
        public void ExportEntityAttributes(int item_id, string story)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib,             story);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib,             story);
        }

        public void ExportGeometryAttributes(int item_id, string geometryName)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib,             geometryName);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib,             HierarchyNodeType.Component.ToString());
        }

        /// <summary>
        /// Every element, names and values alike, is compared exactly with "IfcSpace".
        /// </summary>
        private bool iSRoom(Array parray)
        {
            foreach (string v in parray)
            {
                if (v.Equals("IfcSpace"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks names only at even indices and returns the value after the first match, or null.
        /// For ["Type","Wall","Id","7"] and "Id", i=2 matches and "7" is returned. A trailing name
        /// with no value is never matched.
        /// </summary>
        public static string getPropertyValue(Array parray, string propertyName)
        {
            for (int i = 0; i < parray.Length - 1; i+=2)
            {
                if (((string)parray.GetValue(i)).Equals(propertyName))
                {
                    return (string)parray.GetValue(++i);
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the value of the last "Id" property, or an empty string if there is none.
        /// </summary>
        public string ExportEntityAttributes(int item_id, Array parray, string story)
        {
            string global_id = string.Empty;
            string ifc_item_id = null;
            bool isRoom = iSRoom(parray);

            // get name
            string name = getPropertyValue(parray, "<IFC Attributes>Name") ?? getPropertyValue(parray, "ElementInfoStringID");

            string type = getPropertyValue(parray, "Type");

            bool collision = false;

            if (isRoom)
            {
                var zoneName = getPropertyValue(parray, "<Zone>Zone Name");
                var zoneNum = getPropertyValue(parray, "<Zone>Zone Number");
                storage.AddAttribute(item_id, EntityAttributes.EvvirelRoomFlagAttrib, 1L);
               
                // Concatenating two nulls gives "", which selects the fallback name; if only one
                // part exists, the name is half-filled, e.g. zone name "Hall" with no number gives
                // "Hall - ".
                if (!string.IsNullOrEmpty(zoneName + zoneNum))
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, zoneName + " - " + zoneNum);
                }
                else
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrWhiteSpace(name) ? "NoName" : name);
            }
            else
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, string.IsNullOrWhiteSpace(name) ? "NoName" : name);

            // Rooms always get type "Zone"; other entities use the Type property or "Object".
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, isRoom == false ? (type ?? "Object") : "Zone");

            // Walks Length/2 pairs, so a trailing odd element is ignored.
            for (int i = 0; i < parray.Length/2; ++i)
            {
                // "<Zone>Zone Name" splits into "", "Zone", "Zone Name", giving category "Zone";
                // any other number of pieces keeps the whole string as the property name with no
                // category.
                var categoryName = ((string) parray.GetValue(i*2)).Split('<', '>');
                var category = categoryName.Length==3? categoryName[1]:null;
                var propertyName = categoryName.Length==3? categoryName[2]:(string) parray.GetValue(i * 2);
                var value = (string) parray.GetValue(i*2 + 1);

                // Reassigned on each match, so the last "Id" pair wins.
                global_id = propertyName == "Id"
                    ? (string)parray.GetValue(i * 2 + 1)
                    : global_id;

                ifc_item_id = propertyName == "GlobalId"
                    ? (string)parray.GetValue(i * 2 + 1)
                    : ifc_item_id;

                if (propertyName == "Category name")
                {
                    // The category name is stored in the same category as the name attribute,
                    // under a fixed attribute name.
                    var attrib = TempAttrib;

                    attrib.category_name = EntityAttributes.NwNameAttrib.category_name;
                    attrib.category_display_name= EntityAttributes.NwNameAttrib.category_display_name;

                    attrib.name = "LcRevitPropertyElementCategory";
                    attrib.display_name = "Category name";
                    attrib.value_type = (int)ValueTypes.String;

                    storage.AddAttribute(item_id, attrib, value);
                }
                else
                {
                    //exclude properties duplication with EntityAttributes.NwNameAttrib and EntityAttributes.NwTypeAttrib
                    if (propertyName == "Type" || propertyName == "ElementInfoStringID")
                        continue;

                    AddGroupProperty(propertyName, value, category, item_id);
                }

                // ToLower makes the keyword test case-insensitive, e.g. "Basic Wall" matches
                // "wall". The flag adds the collision attribute at most once, and pairs skipped by
                // continue above are not tested.
                var lowerValue = value.ToLower();
                if (!collision)
                {
                    if (lowerValue.Contains("wall")||
                        lowerValue.Contains("slab")||
                        lowerValue.Contains("column")||
                        lowerValue.Contains("stair")||
                        lowerValue.Contains("roof"))
                    {
                        storage.AddAttribute(item_id, EntityAttributes.EvvirelCollisionTypeAttrib, 1L);
                        collision = true;
                    }
                }
            }

            return global_id;
        }

        public int StartComponent(string componentName)
        {
            int item = StartEntity();

            ExportGeometryAttributes(item, componentName);

            _evvirelIdGenerator?.PushPathItemFor(item, componentName,  HierarchyNodeType.Component);

            return item;
        }

        public int StartEntity(string story)
        {
            var item = StartEntity();

            ExportEntityAttributes(item, story);

            _evvirelIdGenerator?.PushPathItemFor(item, story, HierarchyNodeType.Story);

            return item;
        }

        public int StartEntity(Array array, string story)
        {
            var item = StartEntity();

            ExportEntityAttributes(item, array, story);

            _evvirelIdGenerator?.PushPathItemFor(item, array,  HierarchyNodeType.Entity);

            return item;
        }

        public void DoneEntity()
        {
            base.DoneEntity();

            // Pops the path item pushed by the matching Start call.
            _evvirelIdGenerator?.PopPathItem();
        }

        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            // Grids come from Export.m_grids rather than the grids argument, and that field is
            // then cleared, so a second call passes null unless it is set again.
            storage.AddLevelsGrids(gridSystemName, levels, Export.m_grids);
            Export.m_grids = null;
        }
    }
}
