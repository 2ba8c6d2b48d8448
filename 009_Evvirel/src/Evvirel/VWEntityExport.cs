/*
 * Vectorworks-specific entity export that writes attributes into EntityStorage. Each entity is
 * opened with StartEntity, from either a story name or a mesh, which records its attributes and
 * pushes a path item on the id generator. DoneEntity closes the entity and pops that item, so
 * every StartEntity must be paired with DoneEntity. Mesh properties use "Category>Name" keys and
 * can mark the entity as a collider by name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using DorviLin;
using vim;
using ralveto;
using Trace = System.Diagnostics.Trace;
using amazon;
using vimexp;
using ralveto.db;

namespace Evvirel
{
    public sealed class VWEntityExport : EntityExport
    {
        /// <summary>
        /// Used through ?. everywhere, so a null generator just skips path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public VWEntityExport(EntityStorage storage) : base(storage) {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static VWEntityExport Create(EntityStorage storage) {
            return new VWEntityExport(storage);
        }
        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids) {
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }

        /// <summary>
        /// Names the item after the project file without folder or extension: "C:\p\House.vwx"
        /// gives "House", and the full path is stored as the source file.
        /// </summary>
        public void ExportEntityAttributes(int item_id, VW_Project ap) {
            string level_name = Path.GetFileName(Path.GetFileNameWithoutExtension(ap.path));
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, level_name);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, ap.path);
        }

        public void ExportEntityAttributes(int item_id, string story) {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, story);
        }

        /// <summary>
        /// Every entity is typed "Object". Each key is split on '&gt;': "Wall&gt;Height" gives
        /// category "Wall" and name "Height". A plain "Name" key becomes the entity name. A key
        /// with two or more '&gt;' gives no category and uses its first part as the name.
        /// </summary>
        public void ExportEntityAttributes(int item_id, System.Collections.Generic.Dictionary<string, string> props) {
            bool isImportAsCollider = false;
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Object");
            foreach (var p in props)
            {
                var propListSplit = p.Key.Split('>');
                string rawCategoryName = propListSplit.Length == 2 ? propListSplit[0] : null;
                string prop_name = propListSplit.Length == 2 ? propListSplit[1] : propListSplit[0];
                if (rawCategoryName == null && prop_name == "Name")
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, p.Value);
                }
                else
                {
                    AddGroupProperty(prop_name, p.Value, rawCategoryName, item_id);
                }

                // The first "Name" or "Category name" property whose value contains wall, slab,
                // column, stair, site or roof, in any case, marks the entity as collision type 1.
                // Later matches are ignored.
                if (!isImportAsCollider)
                {
                    if (prop_name.Contains("Category name") || prop_name == "Name")
                    {
                        if (p.Value.ToLower().Contains("wall") || p.Value.ToLower().Contains("slab") ||
                            p.Value.ToLower().Contains("column") || p.Value.ToLower().Contains("stair") ||
                            p.Value.ToLower().Contains("site") || p.Value.ToLower().Contains("roof"))
                        {
                            storage.AddAttribute(item_id, EntityAttributes.EvvirelCollisionTypeAttrib, 1L);
                            isImportAsCollider = true;
                        }
                    }
                }
            }
        }

        private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
        {
            storage.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// Opens an entity named after a story and pushes it on the id path.
        /// </summary>
        public int StartEntity(string story)
        {
            int entId = base.StartEntity();
            ExportEntityAttributes(entId, story);
            _evvirelIdGenerator?.PushPathItemFor(entId, story);
            return entId;
        }

        /// <summary>
        /// Opens an entity for a mesh, writing all its properties before pushing its path item.
        /// </summary>
        public int StartEntity(Mesh mesh)
        {
            int entId = base.StartEntity();
            ExportEntityAttributes(entId, mesh.m_porps);
            _evvirelIdGenerator?.PushPathItemFor(entId, mesh);
            return entId;
        }

        /// <summary>
        /// Hides the base method rather than overriding it, so the pop only happens when called
        /// through a VWEntityExport reference.
        /// </summary>
        public new void DoneEntity() {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
