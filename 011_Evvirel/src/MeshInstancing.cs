/*
 * Shares tessellated geometry between AEC multi-view block references that use the same block
 * definition. The first reference of a definition is drawn in its own local space, by applying the
 * inverse of its ECS, and stored under BlockDefId. Later references get that stored entry back
 * with their own ECS set as the instance transform.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    class MeshInstancing
    {
        public MeshInstancing() { }

        public bool FindInstance(Entity ent, ref Cmesh mesh, double scale, TColor br_color, int entityId)
        {
            MultiViewBlockReference blockReference = ent as MultiViewBlockReference;
            if (blockReference == null)
                return false;

            vim.Transform_d instTranform = Utils.ToInstanceTransformD(ent.Ecs, 1.0);

            if (m_vbInstances.TryGetValue(blockReference.BlockDefId, out var instance))
            {
                instance.meshInstanceInfo.inst_tranform = instTranform;
                mesh = instance;
                return true;
            }

            Drawable drawable = blockReference.GetTransformedCopy(blockReference.Ecs.Inverse());

            var changePathDefid = new EvvirelViewportDraw(br_color, entityId, ent, scale, mesh);
            drawable.ViewportDraw(changePathDefid);

            mesh.meshInstanceInfo = new MeshInstansInfo();

            m_vbInstances.Add(blockReference.BlockDefId, mesh);
            mesh.meshInstanceInfo.inst_tranform = instTranform;

            return true;
        }

        private Dictionary<ObjectId, Cmesh> m_vbInstances = new Dictionary<ObjectId, Cmesh>();


    }
}
