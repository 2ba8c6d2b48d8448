/*
 * Walks Inventor part, assembly and drawing documents and turns each visible surface body into a
 * material, a mesh and a scene node. Occurrences are visited recursively. For each one, the scene
 * builds its placement matrix and opens an entity in the export helper. It then exports the
 * occurrence's bodies and work surfaces and recurses into sub-occurrences before closing that
 * entity. On their normal return paths, entities opened by StartEntity are closed by DoneEntity.
 * Done releases the helper at the end.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using vimexp;
using vim;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;

namespace Evvirel
{
    // Handles the process of scene export.
    //
    // Scene holds meshes, materials and node hierarchy.
    internal class Scene : vimexp.Scene
    {
        public Dictionary<Int32, vimexp.Guid> m_mats;

        private InventorEntityExport _entityExport;

        public InventorUnitAndCsInfo UnitInfo { get; }

        private ProgressBar pb;

        public Scene(vimexp.Project.SceneStorageDesc sc, InventorUnitAndCsInfo unitInfo, ProgressBar _pb) : base (sc, unitInfo)
        {
            // Ensures the root node has a bounding box, so that bbox refers to the same box object
            // that is stored on the root node.
            if (sc.node.aabb == null) {
                sc.node.aabb = new BoundingBoxXYZ();
            }
            pb = _pb;
            bbox = sc.node.aabb;
            UnitInfo = unitInfo;
            _entityExport = new Evvirel.InventorEntityExport(sc.EntityStorage, unitInfo);
            m_mats = new Dictionary<Int32, vimexp.Guid>();
        }


        private void ExportSurfaceBody(Inventor.SurfaceBody sbody, vim.Transform_d parentMatrix)
        {
            // Hidden bodies are skipped before any material, mesh or entity is created.
            if (!sbody.Visible) { return; }

            var mat = new MaterialDesc(sbody.Appearance);
            Add(mat);
            // The material is added before the validity check, so a body whose mesh is invalid
            // still adds its material but opens no entity.
            var g = new Mesh(sbody, mat.Id, MaxFarSceneDistScaledSquared);
            if (!g.isValid) { return; }
            // The entity is opened only after the mesh is known to be valid, so there is no early
            // return between StartEntity and DoneEntity.
            var h = _entityExport.StartEntity(sbody);
            PushEntity();
            var docId = Add(g.m_ml);
            var meshId = Add(g, null);

            // The mesh's vOffset becomes a translation in geometryTransform, kept separate from
            // the placement matrix in transform. The mesh and skin ids come from the two Add calls
            // just above.
            var node = new vimexp.NodeData() { meshId = meshId, meshCount = 1, skinId = docId,
                geometryTransform = vim.Transform_d.CreateTranslation(g.vOffset.x, g.vOffset.y, g.vOffset.z),
                transform = parentMatrix };

            // The node is keyed by the body's hash code together with the handle returned by
            // StartEntity.
            Export.GetScene().AddNodeData(sbody.GetHashCode(), h, node);
            AddBBoxPoint(g, node?.transform);

            _entityExport.DoneEntity();
        }

        private bool ExportComponentOccurrence(Inventor.ComponentOccurrence co, MaterialDesc mat_parent = null)
        {
            if (!co.Visible) return true;

            // The placement starts from the default coordinate system and is post-multiplied by
            // the occurrence's Transformation. It is then converted to the scene's transform type
            // and used for every body of this occurrence.
            var coInvMat = Position.GetDefaultInventorCoordinateSystemInventor(Export.m_appSite, UnitInfo);
            coInvMat.PostMultiplyBy(co.Transformation);
            vim.Transform_d parentMatrix = Utils.ConvertTransformToEvvirel(coInvMat);

            _entityExport.StartEntity(co);
            PushEntity();

            MaterialDesc mat = null;
            // A child reuses the material passed down from its parent. Otherwise the occurrence's
            // appearance is read, and any failure falls back to a default material.
            try {
                mat = mat_parent ?? new MaterialDesc(co.Appearance);
            }
            catch (Exception) {
                mat = new MaterialDesc();
            }

            Add(mat);

            // Only the first visible body is acted on: all bodies of its component definition are
            // exported, then the loop breaks. A failure on a body is logged, and the loop moves on
            // to the next body.
            foreach (Inventor.SurfaceBody sbody in co.SurfaceBodies) {
                try {
                    if (!sbody.Visible) { continue; }
                    foreach (Inventor.SurfaceBody sb in sbody.ComponentDefinition.SurfaceBodies) {
                        ExportSurfaceBody(sb, parentMatrix);
                    }
                    break;
                }
                catch (Exception ex) {
                    Log.Write($"During Export surface body exception occurred: {ex} ");
                }
            }

            try {
                // Work surface bodies of a part definition are exported as well, each one
                // advancing the progress bar.
                if (co.Definition != null && co.Definition is Inventor.PartComponentDefinition def) {
                    foreach (Inventor.WorkSurface ws in def.WorkSurfaces) {
                        foreach (Inventor.SurfaceBody sb in ws.SurfaceBodies) {
                            pb.PerformStep($"Export: {co._DisplayName}");
                            ExportSurfaceBody(sb, parentMatrix);
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Write("During Export definition exception ocurred: ", ex.ToString());
            }

            try {
                // A suppressed occurrence keeps the geometry exported above, but its
                // sub-occurrences are not visited.
                if (!co.Suppressed) {
                    foreach (Inventor.ComponentOccurrence so in co.SubOccurrences) {
                        // This occurrence's material is passed down to its children. A false
                        // result closes this entity and returns false, so each level closes its
                        // own entity as the recursion unwinds.
                        if (ExportComponentOccurrence(so, mat)) {
                        } else {
                            _entityExport.DoneEntity();
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Write("During export ComponentOccurrence: exception occurred" + ex.ToString());
            }

            _entityExport.DoneEntity();

            return true;
        }

        public ResultInfo ExportPartDocument(Inventor.PartDocument partDoc, Inventor.ApplicationAddInSite appSite)
        {
            var result = ResultInfo.Ok;

            // Bodies of every component definition in the part are placed with the default
            // coordinate system matrix. The part has no occurrence level, so no entity is opened
            // for the part itself.
            var defaultMatrix = Position.GetDefaultInventorCoordinateSystem(appSite, UnitInfo);
            var partDef = partDoc.ComponentDefinition;

            foreach (Inventor.ComponentDefinition itemDef in partDoc.ComponentDefinitions) {
                foreach (Inventor.SurfaceBody sb in itemDef.SurfaceBodies) {
                    pb.PerformStep($"Export: {partDoc.DisplayName}");
                    ExportSurfaceBody(sb, defaultMatrix);
                }

                if (itemDef is Inventor.PartComponentDefinition def) {
                    foreach (Inventor.WorkSurface ws in def.WorkSurfaces) {
                        foreach (Inventor.SurfaceBody sb in ws.SurfaceBodies) {
                            pb.PerformStep($"Export: {partDoc.DisplayName}");
                            ExportSurfaceBody(sb, defaultMatrix);
                        }
                    }
                }
            }
            return result;
        }

        public ResultInfo ExportAssemblyDocument(Inventor.AssemblyDocument assDoc, Inventor.ApplicationAddInSite appSite)
        {
            var result = ResultInfo.Ok;
            Position.GetDefaultInventorCoordinateSystemInventor(appSite, UnitInfo);
            appSite.Application.TransientGeometry.CreateMatrix();

            // Each top-level occurrence is exported recursively. A false result stops the walk,
            // and the method still returns Ok.
            foreach (Inventor.ComponentDefinition itemDef in assDoc.ComponentDefinitions) {
                foreach (Inventor.ComponentOccurrence co in itemDef.Occurrences) {
                    if (!ExportComponentOccurrence(co)) {
                        return ResultInfo.Ok;
                    }
                }
            }
            return result;
        }

        public ResultInfo ExportDrawingDocument(Inventor.DrawingDocument drawDoc, Inventor.ApplicationAddInSite appSite)
        {
            var result = ResultInfo.Ok;
            Position.GetDefaultInventorCoordinateSystem(appSite, UnitInfo);
            Position.GetDefaultInventorCoordinateSystemInventor(appSite, UnitInfo);

            // Only block definitions that are component definitions are walked; any other item is
            // skipped.
            foreach (object item in drawDoc.AutoCADBlockDefinitions) {
                if (!(item is Inventor.ComponentDefinition itemDef)) { continue; }
                foreach (Inventor.ComponentOccurrence co in itemDef.Occurrences) {
                    if (!ExportComponentOccurrence(co)) {
                        return ResultInfo.Ok;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true no matter what was exported.
        /// </summary>
        public bool HasMeshes() { return true; }

        /// <summary>
        /// Must be the last call on this scene, because the helper is set to null afterwards.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
