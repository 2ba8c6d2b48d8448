/*
 * Builds export models from a project's CAD links and computes positions for issue markers.
 * ReadModels groups optional per-object hidden states by CAD. It then walks each CAD's node tree
 * depth-first, giving every node an id, and turns each kept node that has a scene into a
 * point-cloud or regular model with a unique file name. ProjectOffsetContext reads these models
 * and averages the world positions of their scene centres into one offset translation. It uses
 * that offset and each model's CAD matrix to place markers bound to a scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.ProjectExtensions.CadParts;
using ralveto.ProjectExtensions.CadParts.PointCloud;
using ralveto.ProjectExtensions.CadParts.Regular;
using ralveto.ProjectExtensions.Models;
using static ralveto.Project.Props5;
using vim;
using amazon.lib;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using RVector3f = vim.Vector3;
using Path = System.IO.Path;
using Evvirel.Clashes;


namespace ralveto.ProjectExtensions.Extensions
{
    public static class ProjectExtensions
    {
        public static ProjectOffsetContext GetProjectOffset(this Project project)
        {
            return new ProjectOffsetContext(project);
        }

        public static List<IModel> ReadModels(this Project project, List<vim.ArrayStates> hiddenObjects = null)
        {
            var result = new List<IModel>();
            try
            {
                var cadStates = ReadCadStates(hiddenObjects);

                // State groups are handed out in order, one per CAD that has a hierarchy; CADs
                // skipped above do not use up a group, and CADs past the last group get null
                // states.
                var modelCadStateIterator = cadStates.Count > 0 ? ((IEnumerable<Dictionary<int, ArrayStates>>)cadStates).GetEnumerator() : null;
                // Shared by every model in this call, so generated file names are unique across
                // all CADs.
                var uniqueNamesSet = new HashSet<string>();
                var projectCads = project.Prj4_GetCads(null);
                foreach (var projectCad in projectCads)
                {
                    if (projectCad.link?.HasHierarchy != true)
                        continue;
                    
                    var currentCadStates = modelCadStateIterator != null && modelCadStateIterator.MoveNext() ? modelCadStateIterator.Current : null;
                    // Every group holds a key 0 entry, because ReadCadStates creates each group
                    // with one, so this indexer does not miss.
                    var cadHiddenStates = currentCadStates?[0];
                    // Bit 1 of the CAD-level state hides the whole CAD and all its models.
                    if (cadHiddenStates?.IsSet(1) == true)
                        continue;
                    
                    var nodes = TraverseNodes(project, projectCad, projectCad.link.roots, vim.Transform_d.CreateIdentity(), out var models, currentCadStates, cadHiddenStates, uniqueNamesSet);
                    result.AddRange(models);
                }
            }
            catch(Exception ex)
            {
                // Any exception ends reading; models added before it are still returned.
                Log.WriteException($"ReadModels failed", ex);
            }
            return result;
        }

        /// <summary>
        /// Splits the flat list into groups: an entry with IdInFactory 0 starts a new group under
        /// key 0, and each following nonzero entry joins that group under its own id. For ids [0,
        /// 5, 7, 0, 3] this gives {0, 5, 7} and {0, 3}.
        /// </summary>
        private static List<Dictionary<int, ArrayStates>> ReadCadStates(List<vim.ArrayStates> hiddenObjects)
        {
            if(hiddenObjects == null)
                return new List<Dictionary<int, ArrayStates>>();

            var cadStates = new List<Dictionary<int, ArrayStates>>();
            Dictionary<int, ArrayStates> stateById = null;
            foreach (var objectState in hiddenObjects)
            {
                if (objectState.IdInFactory != 0)
                {
                    // Entries before the first zero entry have no group and are dropped; a
                    // repeated id in one group makes Add throw.
                    stateById?.Add(objectState.IdInFactory, ArrayStates.ConvertFromProto(objectState));
                    continue;
                }
                stateById = new Dictionary<int, ArrayStates>()
                {
                    { 0, ArrayStates.ConvertFromProto(objectState) }
                };
                cadStates.Add(stateById);
            }

            return cadStates;
        }

        /// <summary>
        /// Numbers nodes in depth-first pre-order starting at nodeId and returns the next unused
        /// id. For roots A (children B, C) and D, A gets 1, B 2, C 3, D 4, and 5 is returned. Key 0
        /// in the state dictionary is left for the CAD itself.
        /// </summary>
        private static int TraverseNodes(Project project, Project.Cad cad, IEnumerable<VimedTreeNode> nodes, Transform_d worldTransform, out List<IModel> models, IDictionary<int, ArrayStates> currentCadStates, ArrayStates cadHiddenStates,
            HashSet<string> uniqueNamesSet, int nodeId = 1)
        {
            models = new List<IModel>();
            
            foreach (var node in nodes)
            {
                // A node with children composes its own transform onto the parent's world
                // transform; a leaf keeps the parent's world transform as given.
                node.worldTransform = node.childs.Any() ? Transform_d.RelToAbs(worldTransform, node.transform) : worldTransform;
                // Only nodes with a scene name can produce a model, but every node still takes an
                // id.
                if (node.SceneName != null)
                {
                    if (TryGetModel(project, cad, node, cadHiddenStates, currentCadStates, nodeId, uniqueNamesSet, out var model))
                        models.Add(model);
                }

                if (node.childs != null && node.childs.Count > 0)
                {
                    // Children start at nodeId + 1, and the returned value continues numbering
                    // after the whole subtree.
                    nodeId = TraverseNodes(project, cad, node.childs, node.worldTransform, out var nodeModels, currentCadStates, cadHiddenStates, uniqueNamesSet, nodeId + 1);
                    models.AddRange(nodeModels);
                }
                else
                {
                    nodeId++;
                }
            }
            return nodeId;
        }

        private static bool TryGetModel(Project project, Project.Cad cad, VimedTreeNode node, ArrayStates cadHiddenStates, IDictionary<int, ArrayStates> currentCadStates, int nodeId,
            HashSet<string> uniqueNamesSet, out IModel model)
        {
            try
            {
                var nodeHiddenStates = currentCadStates != null && currentCadStates.ContainsKey(nodeId) ? currentCadStates[nodeId] : null;
                // isHidden is true when the node should be kept. An invisible node is never kept,
                // and without CAD states every other node is kept. With CAD states, a node is kept
                // only if those states have a nonzero Count, bit nodeId is not set, and its own
                // entry is absent or has a nonzero Count.
                var isHidden = !node.invisible && cadHiddenStates != null
                    ? cadHiddenStates.Count > 0 && !cadHiddenStates.IsSet(nodeId) && nodeHiddenStates?.Count != 0
                    : !node.invisible;
                if (!isHidden)
                {
                    Log.Write($"- Skipping model \"{node.DisplayName}\": model is hidden");
                    model = null;
                    return false;
                }

                var result = TryGetModel(project, cad, node, nodeHiddenStates, nodeId, uniqueNamesSet, out model);
                if (result.IsOk)
                {
                    Log.Write($"- Model \"{node.DisplayName}\" will be saved to \"{model.FileName}\"");
                    return true;
                }

                if (result.res == Result.NoScenes)
                {
                    Log.Write($"- Skipping model \"{node.DisplayName}\": CadPart isn't found");
                    return false;
                }

                Log.Warning($"- Skipping model \"{node.DisplayName}\": {result.info}");
                return false;
            }
            catch(Exception ex)
            {
                Log.WriteException($"TryGetModel failed", ex);
                model = null;
                return false;
            }
        }

        private static ResultInfo TryGetModel(Project project, Project.Cad cad, VimedTreeNode node, ArrayStates hiddenStates, int nodeId, HashSet<string> uniqueNamesSet, out IModel model)
        {
            var projectCadPart = project.Prj5_GetCadPart(node.ExternalUuid, project.currentProjectRev);
            if (projectCadPart == null)
            {
                model = null;
                return new ResultInfo(Result.IOError, $"Link {node.DisplayName} has no description and cannot be exported");
            }

            // Both database connections must open, part first and then CAD; the first failure's
            // result is returned unchanged.
            var opened = DBConnection.Open(projectCadPart, null, false, out var projectCadPartDbConnection);
            if (!opened.IsOk)
            {
                model = null;
                return opened;
            }
            opened = DBConnection.Open(cad, null, false, out var cadDbConnection);
            if (!opened.IsOk)
            {
                model = null;
                return opened;
            }

            // Uses the first scene path; a missing scene definition gives an empty path, which
            // File.Exists rejects, so the result is NoScenes.
            var modelLocation = projectCadPart.scene_definition?.FullLocalPathByIndex(0) ?? string.Empty;
            if (!File.Exists(modelLocation))
            {
                model = null;
                return new ResultInfo(Result.NoScenes);
            }

            var storage = FolderStorage3.Open(modelLocation);
            // Uses the same point-cloud test as CadPart.Get.
            model = storage.IsPointCloud()
                ? new PointCloudModel(nodeId, node, cad, hiddenStates, projectCadPart, cadDbConnection, projectCadPartDbConnection, storage)
                : (IModel)new RegularModel(nodeId, node, cad, hiddenStates, projectCadPart, cadDbConnection, projectCadPartDbConnection, storage);

            model.GenerateUniqueFilename(project, uniqueNamesSet);
            return ResultInfo.Ok;
        }
    }

    public class ProjectOffsetContext
    {
        private readonly List<IModel> Models;
        private readonly Transform_d Offset;
        /// <summary>
        /// Filled in the constructor and cleared once the offset is computed, so it is empty
        /// afterwards.
        /// </summary>
        private readonly Dictionary<VimedTreeNode, vim.Vector3d> NodesWorldTransform = new Dictionary<VimedTreeNode, vim.Vector3d>();

        public ProjectOffsetContext(Project project)
        {
            // Reads models with no hidden-state list, so only node invisibility decides which
            // models are included.
            Models = project.ReadModels();
            foreach (var model in Models)
            {
                var cadPart = model.GetCadPart();
                var position = Matrices_d(model.CoordinatesSystem.Matrix, cadPart.CombinedMatrix, model.Node.worldTransform, model.SceneCenter, model.Node.invisible);
                NodesWorldTransform.Add(model.Node, position);
            }
            Offset = DoOffsetProject();
        }

        /// <summary>
        /// Places the scene centre as a translation inside the node's world transform, passes it
        /// through makeMatrix with the CAD matrix and the model coordinate matrix, and returns the
        /// resulting position.
        /// </summary>
        private static vim.Vector3d Matrices_d(Matrix4 modelMatrix, Transform_d cad_matrix, Transform_d node_tr, vim.Vector3d sceneCenter, bool invisible)
        {
            var sceneCenter_viewer = vim.Vector3.ConvertToViewerD(sceneCenter);
            var localCenterPos = Transform_d.CreateTranslation(sceneCenter.x, sceneCenter.y, sceneCenter.z);
            var transformedLocalCenterPos = Transform_d.RelToAbs(node_tr, localCenterPos);
            var viewMtx = makeMatrix(modelMatrix, cad_matrix, transformedLocalCenterPos);
            var position = viewMtx.GetPosition(false);
            return position;
        }

        /// <summary>
        /// Tries sources in a fixed order: clash with contacts, plain clash, camera target, camera
        /// position. Only when none of these exists does it return false with a default position.
        /// </summary>
        public bool TryGetIssuePosition(SMarker sm, out vim.Vector3 position)
        {
            if (sm.rclash != null)
            {
                var s = new vim.Vector3d();
                var count = 0;
                // Averages item centres and all their contacts together: one centre at (0,0,0)
                // with a contact at (2,0,0) gives (1,0,0). With nothing to average, the zero
                // vector is returned.
                foreach (var item in sm.rclash.items)
                {
                    s += item.center.Abs;
                    ++count;
                    foreach (var center in item.Contacts)
                    {
                        s += center.Abs;
                        ++count;
                    }
                }

                position = count > 0 ? (s / count).ToVector3() : s.ToVector3();
                return true;
            }
            if (sm.clash != null)
            {
                var s = new vim.Vector3d();
                foreach (var item in sm.clash.items)
                {
                    s += item.center;
                }

                position = sm.clash.items.Count > 0 ? (s / sm.clash.items.Count).ToVector3() : s.ToVector3();
                return true;
            }

            if (sm.camera != null && sm.camera.exist_target)
            {
                // A bound position is preferred, and the stored raw target is the fallback.
                if (GetIssueBindedPosition(sm.bind3d, sm.camera.target_bind, out position))
                    return true;
                position = sm.camera.target;
                return true;
            }

            if (sm.camera != null)
            {
                if (GetIssueBindedPosition(sm.bind3d, sm.camera.position_bind, out position))
                    return true;
                position = sm.camera.position;
                return true;
            }

            position = default(RVector3f);
            return false;
        }

        private bool GetIssueBindedPosition(Bind3d bind3d, vim.Vector3d binded, out vim.Vector3 issuePos)
        {
            if (bind3d != null)
            {
                // Only the first model whose node id equals the bound scene id is used.
                foreach (var model in Models.Where(model => bind3d.scene_id == model.Node?.EvvirelId))
                {
                    var cad = model.GetCadPart();
                    var viewMtxN = cad.CombinedMatrix.ConvertCADToViewerCS();
                    // Expresses the model's viewer-space CAD matrix relative to the offset, maps
                    // the bound point through it, then applies the offset again to get a world
                    // position.
                    var rltTr = Transform_d.AbsToRel(Offset, viewMtxN);

                    var bindedPos = rltTr.TransformPoint(binded).ToVector3();
                    issuePos = Offset.TransformPoint(bindedPos);
                    return true;
                }
            }

            issuePos = default(RVector3f);
            return false;
        }

        private Transform_d DoOffsetProject()
        {
            // No models gives an identity offset.
            if (NodesWorldTransform.Count <= 0)
                return Transform_d.CreateIdentity();

            var result = new vim.Vector3d();
            var count = 0;
            // Averages the visible node positions: (0,0,0) and (4,2,0) give a translation of
            // (2,1,0).
            foreach (var it in NodesWorldTransform.Where(it => !it.Key.invisible))
            {
                ++count;
                result += it.Value;
            }
            if (count == 0)
            {
                Log.Write("  no visible scenes");
                NodesWorldTransform.Clear();
                return Transform_d.CreateIdentity();
            }

            result /= count;
            var nT = Transform_d.CreateTranslation(result.x, result.y, result.z);
            NodesWorldTransform.Clear();
            return nT;
        }

        /// <summary>
        /// Multiplies the CAD matrix by the node matrix, then wraps the product as
        /// transpose(modelMatrix) * product * modelMatrix. When modelMatrix is a pure rotation, its
        /// transpose is its inverse, so this re-expresses the product in that basis.
        /// </summary>
        private static Matrix4 makeMatrix(Matrix4 modelMatrix, Transform_d cad_matrix, Transform_d node_tr)
        {
            var tr1 = node_tr.ToMatrix4(true, false, null);
            var tr2 = cad_matrix.ToMatrix4(true, false, null);
            var tr3 = modelMatrix;
            var vt1 = tr2 * tr1;
            var nMtx = tr3.transpose() * vt1 * tr3;
            return nMtx;
        }
    }
}
