// Rest of AutoCADScene: the Civil 3D profile-view swap that ExportAutoCADEntity calls, missing from both
// copies (011 MeshExport.cs, 041 AutoCADScene.cs); and ExportLayers/ExportRegion that Export and the
// geometry callbacks call.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    public partial class AutoCADScene
    {
        /// <summary>
        /// Exports model space layer by layer: each layer that has a visible entity becomes a parent
        /// entity (made on its first entity through LayerCreatingEvent) with its entities as children.
        /// </summary>
        public void ExportLayers()
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database;
            var tr = Export.m_transaction;
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId layerId in layers)
            {
                layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                isLayerCreated = false;
                LayerCreatingEvent += AddLayertoHierarchy;
                foreach (ObjectId id in modelSpace)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent.LayerId == layerId)
                        EntityExport(id);
                }
                LayerCreatingEvent -= AddLayertoHierarchy;
                if (isLayerCreated)
                {
                    _entityExport.DoneEntity();
                    PopEntity();
                    isLayerCreated = false;
                }
            }
        }

        /// <summary>
        /// A region is exported through its boundary: the curves it explodes into go to ExportCurve
        /// in the region's entity and colour.
        /// </summary>
        public Cmesh ExportRegion(Region region, int entityId, TColor br_color, Cmesh mesh)
        {
            var curves = new DBObjectCollection();
            try
            {
                region.Explode(curves);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in ExportRegion: {0}", ex.ToString());
                return mesh;
            }
            foreach (DBObject obj in curves)
            {
                if (obj is Curve curve)
                    mesh = ExportCurve(curve, entityId, br_color, mesh) ?? mesh;
                obj.Dispose();
            }
            return mesh;
        }

        /// <summary>
        /// A pipe-network part drawn in a profile view is replaced by the network part it shows, so
        /// the part's own geometry and data are exported. Any other entity, or a profile-view part
        /// whose model part cannot be opened, is returned unchanged.
        /// </summary>
        private static Entity CivilProfileVieweInto_Part(Entity entity)
        {
            var profileViewPart = entity as Autodesk.Civil.DatabaseServices.ProfileViewPart;
            if (profileViewPart == null || profileViewPart.ModelPartId.IsNull)
                return entity;
            try
            {
                return Export.m_transaction.GetObject(profileViewPart.ModelPartId, OpenMode.ForRead) as Entity ?? entity;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured in CivilProfileVieweInto_Part: {0}", ex.ToString());
                return entity;
            }
        }
    }
}
