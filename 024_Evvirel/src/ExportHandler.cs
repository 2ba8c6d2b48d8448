/*
 * Exports the active Navisworks document into a Project. Init opens the project and its entity
 * storage, StartExport3D walks the model tree, and CloseAsync closes the scene parts and commits
 * the project. During the walk, an item that carries a model becomes a scene part pushed on a
 * stack, and ordinary items below it export into whichever part is on top. Leaving a node either
 * ends an entity in the current part or, once that part reports it is finished, closes and pops it
 * along with its item path. Init must run first, because it sets UnitInfo, Project and the entity
 * exporter.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;
using vimexp;
using System.Collections.Generic;
using System;
using amazon.lib;
using PellaTia;
using ralveto;
using static ralveto.Utils;
using System.Linq;
using System.Threading.Tasks;
using Application = Autodesk.Navisworks.Api.Application;
using BoundingBox3D = Autodesk.Navisworks.Api.BoundingBox3D;
using Model = Autodesk.Navisworks.Api.Model;
using Project = vimexp.Project;
using Guid = System.Guid;

namespace Evvirel
{
    internal class ExportHandler
    {
        private readonly IReadOnlyList<Plane3d> _clippingPlanes;
        private readonly ModelStateHashCalculators.AppearanceOverrideItems  _appliedAppearanceOverride;
        private readonly ModelStateHashCalculators.VisibilityOverridesPaths _appliedVisibility;
        /// <summary>
        /// Link keys of the enclosing scene parts. CreateScenePart pushes one and DoneWithScenePart
        /// pops one, so this stays in step with _scenePartsStack and gives the link merger the path
        /// of the current model.
        /// </summary>
        private readonly Stack<string>        _currentItemPath = new Stack<string>();
        /// <summary>
        /// The top entry is the part that receives geometry from non-model items; an empty stack
        /// means no model has been entered yet.
        /// </summary>
        private readonly Stack<NavisworksScene> _scenePartsStack = new Stack<NavisworksScene>();
        /// <summary>
        /// Holds every scene part created, including ones already popped, so CloseAsync can close
        /// them all and can treat an empty list as an aborted export.
        /// </summary>
        private readonly List<NavisworksScene>  _mScenes         = new List<NavisworksScene>();
        /// <summary>
        /// Assigned by the storage callback passed to Project.OpenProject in Init, so it is null
        /// until Init has run.
        /// </summary>
        private          NavisworksEntityExport _nodesEntities;
        /// <summary>
        /// Set only when ExportLevels is on, and CreateScenePart reads it only under that same
        /// condition.
        /// </summary>
        private          NavisworksLevels       _levels;
        private readonly ProgressBar            _mProgressBar;
        private readonly NavisworksExportOptions _options;

        public ExportHandler(ExportArgs exportArgs, IReadOnlyList<Plane3d> clippingPlanes, ModelStateHashCalculators.AppearanceOverrideItems ao, ModelStateHashCalculators.VisibilityOverridesPaths vo, ProgressBar pb)
        {
            _options = new NavisworksExportOptions(exportArgs);
            _clippingPlanes = clippingPlanes;

            _appliedAppearanceOverride = ao;
            _appliedVisibility         = vo;

            _mProgressBar = pb;
        }

        public NwUnitInfo UnitInfo { get; private set; }
        /// <summary>
        /// Static, so the value created by the latest StartExport3D is shared by every instance.
        /// </summary>
        internal static Utils.ExportSettings ExportSettings { get; private set; }
        internal VSHEETS PlanesExp { get; private set; }

        internal Project Project { get; private set; }
        /// <summary>
        /// Returns null outside any model, which makes the Hidden and Skipped flags below read as
        /// false at top level.
        /// </summary>
        private NavisworksScene CurrentScenePart => _scenePartsStack.Count > 0 ? _scenePartsStack.Peek() : null;
        private bool CurrentModelIsHidden => CurrentScenePart?.IsHidden ?? false;
        private bool CurrentModelIsSkipped => CurrentScenePart?.IsSkipped ?? false;

        internal void Init()
        {
            // init
            Log.Write("modelPath: '" + Application.ActiveDocument.FileName + "'");

            InwOaPartition3 partition = (InwOaPartition3) ComApiBridge.State.CurrentPartition;
            UnitInfo = new NwUnitInfo(partition.AngularUnits);

            Project.ExportContext exportContext = new Project.ExportContext()
            {
                AuthoringToolName = Application.Version.RuntimeProductName,
                CadModelFilePath  = Application.ActiveDocument.FileName,
                CadModelName      = Application.ActiveDocument.Title,
                ExportArgs        = _options.ExportArgs,
            };
            // The callback receives the project's storage and builds the entity exporter from it,
            // so _nodesEntities exists only after this call.
            Project = Project.OpenProject(exportContext, storage => _nodesEntities = NavisworksEntityExport.Create(storage, true), new NavisworksLinkMergeFactory());
            Project.planesExp = PlanesExp = new VSHEETS(Project);
        }


        /// <summary>
        /// Closes each scene with the cancel flag, then commits the project. A project failure is
        /// reported only when every scene closed without error, so the first scene error is the one
        /// returned.
        /// </summary>
        internal async Task<ResultInfo> CloseAsync(bool cancel)
        {
            using (new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
            {
                // to give Result.Aborted result
                if (_mScenes.Count == 0)
                {
                    return new ResultInfo(Result.Aborted, null);
                }

                ResultInfo res = ResultInfo.Ok;

                foreach (NavisworksScene scene in _mScenes)
                {
                    try
                    {
                        scene.Close(cancel);
                    }
                    catch (Exception ex)
                    {
                        res = new ResultInfo(Result.InternalError, ex.Message);
                        // After one scene throws, the remaining scenes are closed as cancelled;
                        // the stopwatch label chosen above keeps the caller's original flag.
                        cancel = true;
                    }
                }
                // The commit-message handler is attached only around the commit and is detached
                // before returning.
                Project.OnProgress += _mProgressBar.updateCommitSceneMsg;
                _mProgressBar.SetInfo(Resources.CommittingScenes, true);
                // ConfigureAwait(false) lets the rest of the method continue off the calling
                // context.
                var resClose = await Project.CloseAsync(_mProgressBar.ProgressAsync).ConfigureAwait(false);

                if (res.IsOk && !resClose.IsOk)
                {
                    res = resClose;
                }
                Project.OnProgress -= _mProgressBar.updateCommitSceneMsg;
                return res;
            }
        }

        /// <summary>
        /// Copies the root items and counts them with all their descendants to size the progress
        /// bar. For example, roots with 3 and 4 descendants give 4 + 5 = 9.
        /// </summary>
        private static IEnumerable<ModelItem> GetRootModelItems(out int totalItemsCount)
        {
            var rootItems = new List<ModelItem>();
            Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems.CopyTo(rootItems);

            totalItemsCount = 0;
            foreach (ModelItem rootItem in rootItems)
            {
                totalItemsCount += rootItem.DescendantsAndSelf.Count();
            }

            return rootItems;
        }

        internal ResultInfo StartExport3D()
        {
            var resultInfo = ResultInfo.Ok;
            try
            {
                _mProgressBar.Value = 0;
                _mProgressBar.Begin("Start export");
                var modelItem = GetRootModelItems(out var totalItemsCount);
                ExportStats.init(totalItemsCount);

                _mProgressBar.Maximum = totalItemsCount;

                Log.Write("render_appearance : {0}", _options.RenderAppearance);

                ExportSettings = Utils.ExportSettings.Create();


                // Levels are exported before traversal because CreateScenePart looks them up for
                // each new model.
                if (_options.ExportLevels)
                    _levels = NavisworksLevels.Export(_mProgressBar, UnitInfo);

                /* CoordinateSystem */
                ((ralveto.Project)Project).LinkLoc.coordinate_system = Utils.GetCoordinateSystem();
                
                // Runs the whole tree walk; cancellation stops it but is not treated as an error,
                // so the result stays Ok in that case.
                ExportModelItems(modelItem); // exporting the selected Model Items
                ExportStats.finish();

                if (_mProgressBar.isCanceled)
                {
                    Log.Write("Export of the scene was aborted.");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Export Scene", ex);
                resultInfo = ResultInfo.FromException(ex, "Export Scene");
            }
            finally
            {
                // Runs on success, failure and cancel alike, leaving the bar full.
                _mProgressBar.Value = _mProgressBar.Maximum;
                _mProgressBar.PerformStep("Completed");
            }

            return resultInfo;
        }

        /// <summary>
        /// The item itself was already stepped in ProcessModelItem, so adding its descendant count
        /// keeps the bar in line with the total when its subtree is not exported.
        /// </summary>
        private void ProgressSkippedNode(ModelItem modelItem)
        {
            var descendantsProgressStep = modelItem.Descendants.Count();
            _mProgressBar.Value += descendantsProgressStep;
        }


        /// <summary>
        /// Collections are never treated as clipped; other items are clipped when their bounding
        /// box is clipped out by the planes.
        /// </summary>
        private bool IsClipped(ModelItem modelItem)
        {
            return modelItem.IsCollection == false && Utils.IsBBoxClippedOut(_clippingPlanes, modelItem.BoundingBox(true));
        }

        /// <summary>
        /// The traversal stops as soon as the progress bar reports cancellation.
        /// </summary>
        private void ExportModelItems(IEnumerable<ModelItem> sourceItems)
        {
            var treeTraverser     = new ModelItemTreeTraverser(sourceItems);
            treeTraverser.OnNodeEnter += ProcessModelItem;
            treeTraverser.OnNodeLeave += DoneWithModelItem;
            treeTraverser.Traverse(() => _mProgressBar.isCanceled);
        }

        /// <summary>
        /// Returns whether the item was exported. An item with a model always opens a scene part
        /// and counts as exported; any other item goes through the skip checks in ExportModelItem.
        /// </summary>
        private bool ProcessModelItem(ModelItem modelItem)
        {
            // The step label is the enclosing part's name, or "ModelItem" before any part exists.
            _mProgressBar.PerformStep(CurrentScenePart?.DisplayName ?? "ModelItem");
            ExportStats.step(1);

            bool exported;
            
            if (modelItem.HasModel)
            {
                CreateScenePart(modelItem);
                exported = true;
            }
            else
            {
                exported = ExportModelItem(modelItem);
            }

            if (exported)
            {
                ExportStats.num_modelitems++;
            }
            else
            {
                ProgressSkippedNode(modelItem);
            }

            return exported;
        }

        /// <summary>
        /// When DoneEntity returns false, the current part is finished and is closed and popped.
        /// </summary>
        private void DoneWithModelItem()
        {
            if (CurrentScenePart.DoneEntity())
                return;
            DoneWithScenePart();
        }

        /// <summary>
        /// The part stays on the stack until after Done and Close, so CurrentScenePart still refers
        /// to it during those calls; the item path is popped last to match the push in
        /// CreateScenePart.
        /// </summary>
        private void DoneWithScenePart()
        {
            CurrentScenePart.Done();
            _nodesEntities.DoneEntity();
            CurrentScenePart.Close(_mProgressBar.isCanceled);
            PopCurrentScenePart();
            _currentItemPath.Pop();
        }

        private void PushCurrentScenePart(NavisworksScene navisworksScene)
        {
            _scenePartsStack.Push(navisworksScene);
            Log.Write("Create scene part for '" + navisworksScene.SceneName + " " + (navisworksScene.IsHidden ? " (hidden)" : "") + "' {");
            // The indent pushed here is undone in PopCurrentScenePart, which keeps log nesting
            // matched to the scene stack.
            Log.PushIndent();
        }

        private void PopCurrentScenePart()
        {
            Log.PopIndent();
            Log.Write("}");
            _scenePartsStack.Pop();
        }

        private Transform_d GetScenePartTransform(ModelItem modelItem)
        {
            Transform_d tr = Utils.GetTransform(modelItem.Transform);
            // The origin is divided by the unit scale. For example, a scale of 1000 turns an
            // origin coordinate of 5000 into 5.
            tr.Orig /= UnitInfo.Scale;
            return tr;
        }

        /// <summary>
        /// Chooses how IFC GUIDs are read for each source format. Revit and AutoCAD use neither an
        /// attribute nor a format, IFC uses the attribute only, DWF and DGN use both, and any other
        /// type uses the GUID format only.
        /// </summary>
        private static (VimedTreeNode.IfcGuidAttribs Props, VimedTreeNode.IfcGuidFormat Format) GetModelIfcGuidProps(ModelItem modelItem)
        {
            switch (ClashUtils.GetModelType(modelItem))
            {
                case SceneType.REVIT:   return (VimedTreeNode.IfcGuidAttribs.None, VimedTreeNode.IfcGuidFormat.None);
                case SceneType.AUTOCAD: return (VimedTreeNode.IfcGuidAttribs.None, VimedTreeNode.IfcGuidFormat.None);
                case SceneType.IFC:     return (VimedTreeNode.IfcGuidAttribs.IfcExporterEvvirelId, VimedTreeNode.IfcGuidFormat.None);
                case SceneType.DWF:
                case SceneType.DGN:
                    return (VimedTreeNode.IfcGuidAttribs.IfcExporterEvvirelId, VimedTreeNode.IfcGuidFormat.Guid);
                default:                return (VimedTreeNode.IfcGuidAttribs.None, VimedTreeNode.IfcGuidFormat.Guid);
            }
        }

        /// <summary>
        /// Starts from an all-default state. Leaf models add hashes for sectioning, transform
        /// overrides, visibility, appearance and export options, and root models add a transform
        /// hash. An item can be both, and an item that is neither keeps the default state.
        /// </summary>
        private NavisworksModelState GetModelState(ModelItem modelItem)
        {
            NavisworksModelState modelState = default;

            if (Utils.IsModelItemALeafModel(modelItem))
            {
                BoundingBox3D bb = modelItem.BoundingBox(true);
                // Only planes that intersect the model's box feed the hash, so planes away from
                // the model leave its state unchanged.
                modelState.SectioningHash = Utils.GetClippingPlanesHash(Utils.GetClippingPlanesIntersectingBBox(_clippingPlanes, bb));
                modelState.TransformOverrideHash = ModelStateHashCalculators.GetGeometryTransformOverridesHash(modelItem);
                // The index path locates the item in the document so its visibility and appearance
                // overrides can be looked up.
                var indexPath = Application.ActiveDocument.Models.CreateIndexPath(modelItem).ToArray();
                modelState.VisibilityHash = ModelStateHashCalculators.GetVisibilityHash(_appliedVisibility, indexPath);
                modelState.AppearenceOverrideHash = ModelStateHashCalculators.GetAppearanceOverridesHash(_appliedAppearanceOverride, indexPath);

                modelState.ExportOptions = _options.AsModelStateMember;
            }

            if (Utils.IsModelItemARootModel(modelItem))
            {
                modelState.TransformHash = ModelStateHashCalculators.GetTransformHash(modelItem);
            }

            return modelState;
        }

        private void CreateScenePart(ModelItem modelItem)
        {
            Transform_d     tr       = GetScenePartTransform(modelItem);

            Model     model          = modelItem.Model;
            string    modelId        = GetModelId(modelItem, model);
            string    sourceFileName = model.SourceFileName;
            string    name           = modelItem.DisplayName;

            var modelState = GetModelState(modelItem);


            DateTime? modifTime = NavisToEvvirel.InternalInstance.GetUpdatedModelFileModificationDate(model);

            // Hidden state is inherited from the enclosing part as well as taken from the item
            // itself.
            bool isModelHidden = modelItem.IsHidden || CurrentModelIsHidden;
            var canBeSkipped = new NwModelExportCanBeSkipped(modelItem, modelState, modifTime, CurrentModelIsSkipped, isModelHidden);
            (VimedTreeNode.IfcGuidAttribs ifcProps, VimedTreeNode.IfcGuidFormat ifcFormat) = GetModelIfcGuidProps(modelItem);

            string linkKey = NavisworksLinkMerger.GetNameForPath(modelItem);
            // The key is pushed before the merge data is computed, so the path includes this
            // model.
            _currentItemPath.Push(linkKey);
            CadModelMergeData mergeData = NavisworksLinkMerger.GetLeafModelMergeData(modelItem, _currentItemPath, isModelHidden);

            // The parent is the enclosing part's node, or null for a top-level model. Property
            // export is deferred through a lambda that captures this item, its state and its
            // modification time.
            Project.SceneStorageDesc item = Project.CreateScenePart(modelId, sourceFileName, CurrentScenePart?.Node, tr, name, mergeData,
                new DefaultModelAttributesExporter(nodeId => _nodesEntities.ExportModelProperties(nodeId, modelItem, modelState, modifTime)),
                isModelHidden, canBeSkipped, null, ifcProps, ifcFormat);

            var scene = new NavisworksScene(item, modelItem, CurrentScenePart, _options, UnitInfo);

            // Levels are stored only when the part is a new export.
            if (_options.ExportLevels && item.Status == Project.LinkExportStatus.NEW_EXPORT)
            {
                var levels = _levels.GetLevelsByModelId(modelItem.InstanceHashCode, out string fpath);
                scene.StoreLevels(fpath, levels);
            }

            _mScenes.Add(scene);
            // Pushed last, so this part becomes current for the item's descendants.
            PushCurrentScenePart(scene);

            if (scene.IsHidden == false && scene.IsSkipped == false)
            {
                Log.Write(modelItem.Transform.IsIdentity() ? "  Transform : Identity" : modelItem.Transform.Factor().ToString());
                Log.Write("mesh storage path = '" + item.MeshStorage.FilePath.ToShortPath() + "'");
            }
            else if (scene.IsSkipped)
            {
                Log.Write(string.Format("{0} is skipped, reason: {1}", scene.DisplayName, canBeSkipped.SkipReason));
            }
            else if (scene.IsHidden)
            {
                Log.Write(scene.DisplayName + " is hidden");
            }
        }

        /// <summary>
        /// Hashes the model GUID, or else the instance GUID, together with both file names and the
        /// parent part's id (or the project's scene id at top level). As a result, the same file
        /// loaded under different parents gets different ids.
        /// </summary>
        private string GetModelId(ModelItem modelItem, Model model)
        {
            var hash = Hash.Reset();


            if (model.Guid != Guid.Empty)
            {
                hash.Update(model.Guid.ToByteArray());
            }
            else if (modelItem.InstanceGuid != Guid.Empty)
            {
                hash.Update(modelItem.InstanceGuid.ToByteArray());
            }
            else
            {
                Log.Warning("No guid for Model '" + modelItem.DisplayName + "', using combined name only");
            }

            hash.Update(model.SourceFileName);
            hash.Update(model.FileName);

            if (CurrentScenePart != null)
            {
                ulong currentPartIdPart = Project.GetEvvirelIdFromSceneId(CurrentScenePart.Node.source_id);
                hash.Update(currentPartIdPart);
            }
            else
            {
                hash.Update(Project.CadSceneEvvirelId);
            }

            return hash.Get().ToString();
        }

        private bool ExportModelItem(ModelItem modelItem)
        {
            // Any of these conditions skips the item. The geometry check runs only when
            // CheckGeomExist is set.
            if (CurrentModelIsSkipped
                || CurrentModelIsHidden
                || modelItem.IsHidden
                || IsClipped(modelItem)
                || (ExportSettings.CheckGeomExist && Utils.HasGeometryInDescendants(modelItem) == false))
            {
                return false;
            }
            // isRepeated separates repeated instances from new nodes in the part's statistics.
            CurrentScenePart.ExportModelItem(modelItem, out bool isRepeated);
            if (isRepeated == false)
            {
                CurrentScenePart.stats.nodes++;
            }
            else
            {
                CurrentScenePart.stats.instance_repeat++;
            }

            return true;
        }
    }
}
