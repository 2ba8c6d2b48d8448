/*
 * Draws each `MultiViewBlockReference` block definition into a mesh once and caches it by
 * definition id. Later references to the same definition reuse that mesh and only update its
 * instance transform.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
    internal class MeshInstancing
    {
        private Dictionary<ObjectId, Cmesh> m_vbInstances = new Dictionary<ObjectId, Cmesh>();

        /// <summary>
        /// Returns false and leaves `mesh` untouched for any other entity type. On the first hit,
        /// the reference is drawn after applying its inverse ECS, so the cached geometry sits in
        /// the block's own coordinates.
        /// </summary>
        public bool FindInstance(Entity ent, ref Cmesh mesh, double scale, TColor br_color, int entityId)
        {
            var blockRef = ent as Autodesk.Aec.DatabaseServices.MultiViewBlockReference;
            if (blockRef == null)
                return false;

            vim.Transform_d instTransform = Utils.ToInstanceTransformD(ent.Ecs, 1d);
            Cmesh cachedMesh;
            if (m_vbInstances.TryGetValue(blockRef.BlockDefId, out cachedMesh))
            {
                cachedMesh.meshInstanceInfo.inst_tranform = instTransform;
                mesh = cachedMesh;
                return true;
            }

            blockRef.GetTransformedCopy(blockRef.Ecs.Inverse()).ViewportDraw(new EvvirelViewportDraw(br_color, entityId, ent, scale, mesh));
            mesh.meshInstanceInfo = new MeshInstansInfo();
            m_vbInstances.Add(blockRef.BlockDefId, mesh);
            mesh.meshInstanceInfo.inst_tranform = instTransform;
            return true;
        }
    }
}
