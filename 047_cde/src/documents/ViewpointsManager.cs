/*
 * Keeps an in-memory tree of saved 3D views and their folders in step with the loaded project, and
 * moves view state between the live scene and those documents. Capturing reads the camera, section
 * cut, sheet, walk/fly mode and visual operations into an SViewPoint5. That gives a viewer-space
 * copy, kept on the node, and a storage-space copy, written to the project. Applying loads the
 * stored data, converts it back with PrepareTransform and pushes it into the camera, clipping,
 * settings and scene. Two references are tracked: the home view, mirrored from the project, and
 * the applied view, whose raw data is kept only while it stays applied and which a periodic check
 * drops once the scene drifts from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Utils;
using vim;
using static SceneBuilder;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;

namespace documents
{
    /// <summary>   Менеджер 3d видов. Модель хранения данных в памяти: дерево DocumentNode.</summary>
    public sealed class ViewpointsManager : DocumentsManager
    {
        /// <summary>
        /// Current scene change filter; it is read and written only through SceneChangeTypeFilter,
        /// which raises notifications when it changes.
        /// </summary>
        private SceneChangeTypeEnum _sceneChangeTypeFilter;
        public SceneChangeTypeEnum SceneChangeTypeFilter
        {
            get => _sceneChangeTypeFilter;
            set
            {
                // Setting the same value returns early, so neither the filter event nor the
                // general change event fires; subscribers see only real transitions.
                if (_sceneChangeTypeFilter == value)
                {
                    return;
                }
                // The old value is kept so the event can pass both the old and the new filter, in
                // that order, before the general change notification.
                var oldFilter = _sceneChangeTypeFilter;
                _sceneChangeTypeFilter = value;
                // когда фильтры меняются, пользователь понимает, что он делает, при дополнительных уведомлениях получается рекурсия
                OnSceneChangeTypeFilterWasChanged?.Invoke(oldFilter, _sceneChangeTypeFilter);
                FireOnWasChanged();
            }
        }

        /// <summary>
        /// Raised with (old filter, new filter) from the SceneChangeTypeFilter setter, before
        /// FireOnWasChanged.
        /// </summary>
        public event Action<SceneChangeTypeEnum, SceneChangeTypeEnum> OnSceneChangeTypeFilterWasChanged;
        
        /// <summary>
        /// Backing field for the home view node; Add(ViewPoint) writes it directly while loading,
        /// which raises no change event, whereas the property setter does.
        /// </summary>
        private ViewpointNode _homeViewPoint;

        /// <summary>   Начальный вид. </summary>
        public ViewpointNode HomeViewPoint
        {
            get => _homeViewPoint;
            set
            {
                // Reference comparison: assigning the node already held is a no-op and raises no
                // change event.
                if (ReferenceEquals(_homeViewPoint, value))
                {
                    return;
                }

                _homeViewPoint = value;
                FireOnWasChanged();
            }
        }
        
        /// <summary>
        /// Node whose data is currently in the scene; only this node keeps its RawData5, which
        /// WasViewpointStateChanged needs in order to compare anything.
        /// </summary>
        private ViewpointNode _appliedViewPoint;

        /// <summary>
        /// Swaps the applied node without raising OnViewpointWasApplied; CreateNewViewpointAsync
        /// uses it directly because the scene already shows the new view, and ForciblyApply uses it
        /// before raising the event itself.
        /// </summary>
        private ViewpointNode AppliedViewPointSilent
        {
            get => _appliedViewPoint;
            set 
            {
                if (ReferenceEquals(_appliedViewPoint, value))
                {
                    return;
                }

                Debug.Log($"Applied viewpoint will be changed: '{_appliedViewPoint?.Document.FullPath()}' => '{value?.Document.FullPath()}'");
                
                // The outgoing node drops its RawData5, so at most one loaded view is held at a
                // time; applying that view again reloads it through
                // ApplySettingsStoredInViewpointAsync.
                if (_appliedViewPoint != null)
                {
                    _appliedViewPoint.RawData5 = null; // освобождаем память
                }

                _appliedViewPoint = value;
            }
        }

        /// <summary>   Применённый вид. </summary>
        public ViewpointNode AppliedViewPoint
        {
            // Public view of the applied node; its setter raises OnViewpointWasApplied only when
            // the reference actually changes.
            get => AppliedViewPointSilent;
            set
            {
                if (ReferenceEquals(AppliedViewPointSilent, value))
                {
                    return;
                }

                // A changed reference goes through ForciblyApply, so the event carries the new
                // node, or null when the applied view is cleared.
                ForciblyApply(value);
            }
        }

        /// <summary>
        /// Sets the applied node and raises OnViewpointWasApplied even when the reference is
        /// unchanged, so re-applying the same view still notifies listeners.
        /// </summary>
        private void ForciblyApply(ViewpointNode value)
        {
            AppliedViewPointSilent = value;
            FireOnViewpointWasApplied(AppliedViewPointSilent);
        }

        /// <summary>
        /// Applies a stored view to the scene and records it as applied only on success; a null
        /// value just clears the applied view and returns Ok.
        /// </summary>
        public async Task<ResultInfo> ApplyViewPointAsync(vim.AppOp.Context ctx, ViewpointNode value, ApplyViewParams applyViewParams)
        {
            if (value == null)
            {
                ForciblyApply(null);
                return ResultInfo.Ok;
            }

            // Loads, converts and pushes the stored settings into the scene; the flags in
            // applyViewParams select camera, section cut and visual operations.
            var resInfo = await ApplySettingsStoredInViewpointAsync(ctx, value, applyViewParams);

            if (resInfo.IsOk)
            {
                ForciblyApply(value);
            }
            else
            {
                // On failure the applied view is cleared through the public setter, which raises
                // the event only if something was applied before.
                AppliedViewPoint = null;
            }

            return resInfo;
        }

        /// <summary>
        /// Applies a stored view without its visual operations, then replaces them with the
        /// project's home appearance. The view is recorded as applied only when visual operations
        /// were requested and both steps returned Ok; every other path passes null to ForciblyApply
        /// while still returning the last ResultInfo.
        /// </summary>
        public async Task<ResultInfo> ApplyViewPointAndHomeAppearance(vim.AppOp.Context ctx, ViewpointNode value, ApplyViewParams applyViewParams)
        {
            if (value == null)
            {
                ForciblyApply(null);
                return ResultInfo.Ok;
            }

            // ApplyViewParams is a struct, so viewParams is an independent copy; turning off its
            // visual operations leaves the caller's flag intact for the check below.
            var viewParams = applyViewParams;
            viewParams.applyVisualOperations = false;
            var resInfo = await ApplySettingsStoredInViewpointAsync(ctx, value, viewParams);

            if (resInfo.IsOk && applyViewParams.applyVisualOperations)
            {
                var homeAppearanceRes = await HelperV5.ApplyHomeAppearanceAsync(ctx.CancellationToken, false);
                // The tree-model result of the home appearance is translated into a ResultInfo and
                // replaces the result of the first step.
                resInfo = new ResultInfo(HelperV5.TreeModelResult2amazonLibResult(homeAppearanceRes));

                if (!resInfo.IsOk)
                {
                    value = null;
                }
            }
            else
            {
                value = null;
            }

            // Listeners are notified on every path, with either the node or null.
            ForciblyApply(value);
            return resInfo;
        }

        /// <summary>
        ///  Применяет начальный вид. Если он не найден, то не делает ничего.
        /// </summary>
        public async Task<ResultInfo> ApplyHomeViewPointAsync(vim.AppOp.Context ctx, ApplyViewParams applyParams)
        {
            // The home view is looked up by the UUID stored in the loaded project, not through
            // HomeViewPoint.
            var homeViewPointUUID = LoadedProject.Instance.HomeViewPointUUID;
            var root = Root;

            var document = Find(homeViewPointUUID, root);

            if (document == null)
            {
                Debug.LogWarning($"Can't find home viewpoint with UUId: '{homeViewPointUUID}'");
                return ResultInfo.Ok;
            }
            // A document found under that UUID that is not a ViewpointNode becomes null here, and
            // ApplyViewPointAsync then only clears the applied view.
            return await ApplyViewPointAsync(ctx, document as ViewpointNode, applyParams);
        }

        // Written from its caller (ProjectOpener.ApplyHomeTemplateWithFallback, one operation at a time): the
        // operation is added to the scene as a template's operations are (AppearanceTemplatesManager).
        public async Task ExecuteVisualOperation(vim.AppOp.Context ctx, VisualOperation op)
        {
            // Cancellation is checked only before the operation is handed to the scene; once
            // handed over it is not interrupted here.
            if (ctx.CancellationToken.IsCancellationRequested)
                return;
            // The single operation is wrapped in a one-element list because the helper takes a
            // list.
            await HelperV5.AddVisualOperationsAsync(new List<VisualOperation> { op }, true);
        }

        /// <summary>
        /// Raised with the newly applied node, or null, whenever ForciblyApply runs.
        /// </summary>
        public event Action<ViewpointNode> OnViewpointWasApplied;

        private void FireOnViewpointWasApplied(ViewpointNode node)
        {
            OnViewpointWasApplied?.Invoke(node);
        }

        /// <summary>
        /// Besides the base subscriptions, follows the project's home view changes; without a
        /// ProjectManager instance only the base part runs. Unsubscribe mirrors this.
        /// </summary>
        public override void Subscribe()
        {
            base.Subscribe();
            if (ProjectManager.Instance == null)
            {
                return;
            }
            ProjectManager.Instance.Prj4_ChangedHomeViewPoint += ChangeHomeViewPoint;
        }

        public override void Unsubscribe()
        {
            base.Unsubscribe();
            if (ProjectManager.Instance == null)
            {
                return;
            }
            ProjectManager.Instance.Prj4_ChangedHomeViewPoint -= ChangeHomeViewPoint;
        }

        /// <summary>
        /// Clears the tree through the base class, then both references; each setter raises its
        /// event only if a node was set, and clearing the applied node also frees its RawData5.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            HomeViewPoint = null;
            AppliedViewPoint = null;
        }

        /// <summary>
        /// Seconds between two comparisons of the applied view in CheckAppliedViewpointState.
        /// </summary>
        const float checkViewpointStateModificationInterval = 0.4f;
        /// <summary>
        /// Countdown in seconds; starting at the interval means the first comparison runs about 0.4
        /// s after creation.
        /// </summary>
        private float checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;

        /// <summary>
        /// Largest per-axis camera position difference, in scene units, still treated as unchanged.
        /// </summary>
        const float movementDelta = 0.1f;
        /// <summary>
        /// Largest per-component difference of the camera forward vector still treated as
        /// unchanged; a y difference of 0.003, for example, counts as a change.
        /// </summary>
        const float rotationDelta = 0.002f;

        /// <summary>
        /// Compares the live scene with the node's loaded RawData5; a null node or a node without
        /// loaded data always counts as unchanged.
        /// </summary>
        public bool WasViewpointStateChanged(ViewpointNode node)
        {
            if (node == null || node.RawData5 == null)
            {
                return false;
            }

            // The checks run in this order and stop at the first that reports a change, so only
            // that check writes its log line.
            return CheckCameraPosition(node) ||
                   CheckSectionCut(node) ||
                   CheckObjectVisibility(node) ||
                   CheckFlyMode(node) ||
                   CheckSheet(node);
        }

        /// <summary>
        /// Проверяет, и сбрасывает применённый вид, если его состояние изменили.
        /// </summary>
        public void CheckAppliedViewpointState()
        {
            // Frame-time countdown: at 60 frames per second deltaTime is about 0.0167, so the
            // comparison runs roughly every 24 frames instead of every frame.
            checkViewpointStateModificationCurrentTime -= Time.deltaTime;
            if (checkViewpointStateModificationCurrentTime > 0f)
            {
                return;
            }

            checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;

            // Once the scene has drifted from the applied view, clearing it raises
            // OnViewpointWasApplied(null) and frees the node's RawData5, so later calls return
            // false until a view is applied again.
            if (WasViewpointStateChanged(AppliedViewPoint))
            {
                AppliedViewPoint = null;
            }
        }

        /// <summary>
        /// Reports a change when the live camera is more than movementDelta away from the stored
        /// position on any axis, or its forward vector differs by more than rotationDelta on any
        /// component. Example: a stored x of 10.0 and a live x of 10.15 differ by 0.15 &gt; 0.1, so
        /// the camera counts as moved.
        /// </summary>
        private static bool CheckCameraPosition(ViewpointNode node)
        {
            if (UnityHelpersShared.Camera3d == null)
            {
                return false;
            }
            if (LSingleton<FlyCameraShared>.Instance.IsFlyCoroutineRunning) //  если корутина с полетом камеры исполняется, значит камера в анимации и состояние не определено
                return false; 

            var camT = UnityHelpersShared.Camera3d.transform;

            var viewpointCameraTransform = node.RawData5.camera;
            // Views saved without a camera are never reported as moved.
            if (viewpointCameraTransform == null)
            {
                return false;
            }

            // Positions are compared in viewer space, the form RawData5 holds after loading
            // through PrepareTransform or after capture.
            var diffPosion = camT.position - viewpointCameraTransform.position.toUnity2();
            var diffForward = camT.forward - viewpointCameraTransform.forward.toUnity2();

            var hasMovementDelta = Mathf.Abs(diffPosion.x) > movementDelta ||
                                   Mathf.Abs(diffPosion.y) > movementDelta ||
                                   Mathf.Abs(diffPosion.z) > movementDelta;

            var hasRotationDelta = Mathf.Abs(diffForward.x) > rotationDelta ||
                                   Mathf.Abs(diffForward.y) > rotationDelta ||
                                   Mathf.Abs(diffForward.z) > rotationDelta;

            if (hasMovementDelta || hasRotationDelta)
            {
                Debug.LogFormat("{0} (id: {1}) - camera was changed", node.Title, node.Id);
            }

            return hasMovementDelta || hasRotationDelta;
        }

        /// <summary>
        /// Delegates to TestSection.Test with the stored section planes; without a SceneBuilder no
        /// comparison is made and false is returned.
        /// </summary>
        private static bool CheckSectionCut(ViewpointNode node)
        {
            if (SceneBuilder.Instance == null)
            {
                return false;
            }

            var result = TestSection.Test(node.RawData5.sections);
            if (result)
            {
                Debug.LogFormat("{0} (id: {1}) - section cut was changed", node.Title, node.Id);
            }

            return result;
        }


        private static bool CheckObjectVisibility(ViewpointNode node)
        {
            var result = false; // Так как это часто меняющаяся вещь, но на данном этапе не понятно, какие алгоритмы 
            // сравнения применивать, то эта проверка отключена.
            if (result)
            {
                Debug.LogFormat("{0} (id: {1}) - visibility was changed", node.Title, node.Id);
            }

            return result;

        }

        /// <summary>
        /// In fly mode only the mode itself is compared; in walk mode the stored camera height must
        /// also match the current setting within Mathf.Approximately tolerance.
        /// </summary>
        private static bool CheckFlyMode(ViewpointNode node)
        {
            var result = flyAndCollisions.FlyMode != node.FlyMode ||
                    (!flyAndCollisions.FlyMode && !Mathf.Approximately(node.CameraHeight, SettingsServiceBase.Instance.CurrentSettings.CameraHeight));
            if (result)
            {
                Debug.LogFormat("{0} (id: {1}) - scene fly mode was changed", node.Title, node.Id);
            }
            return result;
        }


        /// <summary>
        /// A view counts as sheet-bound through its stored sheet GUID; when no sheet is visible the
        /// live GUID and viewport id are empty strings.
        /// </summary>
        private static bool CheckSheet(ViewpointNode node)
        {
            var currentSheet =
                Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.currentSSheet : null;
            var currentSheetGuid = currentSheet != null ? currentSheet.guid : string.Empty;
            var currentSheetPort =
                Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.sheetPort : null;
            var currentSheetViewportId = currentSheetPort != null ? currentSheetPort.Id : string.Empty;
            // Null and empty stored values are both normalized to empty, so they compare equal to
            // the state where no sheet is visible.
            var currentSheetGuidLocal = 
                string.IsNullOrEmpty(node.RawData5.sheetGuid) ? string.Empty : node.RawData5.sheetGuid;
            var currentSheetViewportIdLocal = 
                string.IsNullOrEmpty(node.RawData5.sheetViewPortId) ? string.Empty : node.RawData5.sheetViewPortId;
            // Any mismatch in sheet GUID or viewport id counts as a change; string != compares
            // ordinally.
            var result = currentSheetGuid != currentSheetGuidLocal;
            result |= currentSheetViewportId != currentSheetViewportIdLocal;

            var currentPlane = Singleton<SceneSheet>.Instance.GetPlane();
            var viewpointSheetPosition = node.RawData5.sheetPosition.toUnity2();
            // Position is checked only when the same sheet and viewport are shown: the stored
            // sheet position must lie within 0.03 of the current sheet plane. A distance of 0.05
            // marks the sheet as changed, 0.02 does not.
            if (!result && !string.IsNullOrEmpty(node.RawData5.sheetGuid))
            {
                var distance = Mathf.Abs(currentPlane.GetDistanceToPoint(viewpointSheetPosition));
                result |= distance > 0.03f;
            }
            if (result)
            {
                Debug.LogFormat("{0} (id: {1}) - sheet was changed", node.Title, node.Id);
            }
            
            return result;
        }
        #region load/save

        /// <summary>   Перезагружает иерархию. </summary>
        public void ReinitHierarhy()
        {
            // Only raises the general change event so listeners rebuild from the current tree; no
            // data is reloaded.
            FireOnWasChanged();
        }
        /// <summary>   Загрузка папок и узлов с видами. </summary>
        public bool LoadViewpointDescriptors()
        {
            // Starts from an empty tree, with home and applied references cleared too, so the
            // loops below rebuild everything from the project.
            Reset();

            var project = LoadedProject.Instance;
            if (project == null)
            {
                // Without a loaded project the tree stays empty and false is returned.
                return false;
            }
            using (new LogStopwatch("ViewpointsManager:LoadViewpointDescriptors"))
            {
                // Collects every catalog whose children were added, so each is reordered once
                // after both loops, however many documents landed in it.
                var isRootChanged = new HashSet<CatalogNode>(); // НЕ сортированы узлы каталогов
                foreach (var folder in project.GetFolders(true)) // папки НЕ сортированы
                {
                    // Documents already in the tree are skipped, so a UUID met twice adds one
                    // node.
                    if (Find(folder.UUID, Root) == null)
                    {
                        // A folder document becomes a fake node; its parent is the catalog it
                        // stands for, and that catalog's parent is the catalog whose child order
                        // changed.
                        var catalog = Add(folder)?.Parent as CatalogNode;
                        var fakeProvider = catalog?.Parent as CatalogNode;
                        if (fakeProvider != null)
                        {
                            isRootChanged.Add(fakeProvider);
                        }
                    }
                }
                // Viewpoints are added after all folders; the catalog directly holding each new
                // view is queued for reordering.
                foreach (var viewpoint in project.GetViewPoints(true)) // узлы видов НЕ сортированы
                {
                    if (Find(viewpoint.UUID, Root) == null)
                    {
                        var catalog = Add(viewpoint)?.Parent as CatalogNode;
                        if (catalog != null)
                        {
                            isRootChanged.Add(catalog);
                        }
                    }
                }
                foreach (var node in isRootChanged)
                {
                    node.ReorderChildrenContainer();
                }
                // True when at least one document was placed under a catalog, that is, when the
                // rebuilt hierarchy is not empty.
                return isRootChanged.Count > 0;
            }
        }
        #endregion


        #region change home viewpoint
        /// <summary>
        /// Handler for the project's home view change event. A null payload is searched as an empty
        /// UUID; if no ViewpointNode matches, HomeViewPoint keeps its old value.
        /// </summary>
        private void ChangeHomeViewPoint(ViewPoint data)
        {
            var uuid = data?.UUID ?? String.Empty;
            var viewpoint = Find(uuid, Root) as ViewpointNode;

            if (viewpoint == null)
            {
                return;
            }

            HomeViewPoint = viewpoint;
        }

        #endregion

        #region add

        /// <summary>
        /// Routes by document type; anything that is not a ViewPoint is cast to Folder, and a
        /// document of neither type reaches Add(Folder) as null and yields null.
        /// </summary>
        protected override DocumentNode Add(IDocument item)
        {
            if (item is ViewPoint)
            {
                return Add(item as ViewPoint);
            }
            return Add(item as Folder);
        }     

        private DocumentNode Add(ViewPoint item)
        {
            if (item == null)
            {
                return null;
            }
            // The base class builds and inserts the node; the cast gives null if it built
            // something other than a ViewpointNode.
            var result = base.Add(item) as ViewpointNode;

            // During loading, the node whose UUID matches the project's home UUID is remembered
            // through the field, so no change event fires per node.
            var uuid = LoadedProject.Instance?.HomeViewPointUUID;

            if (uuid != null && item.UUID == uuid)
            {
                _homeViewPoint = result;
            }

            return result;
        }

        /// <summary>
        /// Accepts only folders of the View subtype, whose path must end in the "." component that
        /// marks a fake folder node.
        /// </summary>
        private DocumentNode Add(Folder item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.SubType != Folder.SubTypeEnum.View)
            {
                return null;
            }

            // item.path is the document's own list, so the repair below edits the folder's path
            // itself.
            var fullPath = item.path;
           
            if (fullPath.Count < 2)  // - имя папки и идентификатор папки
            {
                Debug.LogWarningFormat("incorrect document folder path: {0}",
                    String.Join("/", fullPath));
                return null;
            }

            var lastPathComponentPath = fullPath.Count - 1;
            var identifier = fullPath[lastPathComponentPath];
            // A path not ending in "." is logged and then repaired in place, e.g.
            // ["Views","Floor1"] becomes ["Views","Floor1","."], before the base class adds it.
            if (identifier != ".")
            {
                Debug.LogWarningFormat("incorrect document folder path: {0}",
                    String.Join("/", fullPath));
                fullPath.Add(".");
            }

            return base.Add(item);
        }
        #endregion

        #region  remove

        /// <summary>
        /// Same routing as Add: non-ViewPoint documents are treated as folders, and folders of
        /// another subtype are not removed.
        /// </summary>
        protected override bool Remove(IDocument item)
        {
            if (item is ViewPoint)
            {
                return Remove(item as ViewPoint);
            }
            return Remove(item as Folder);
        }

        /// <summary>
        /// Viewpoints are handed straight to the base class with no type or null check here.
        /// </summary>
        private bool Remove(ViewPoint item)
        {
            return base.Remove(item);
        }

        private bool Remove(Folder item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.SubType != Folder.SubTypeEnum.View)
            {
                return false;
            }

            return base.Remove(item);
        }
        #endregion

        #region change

        /// <summary>
        /// Same routing as Add and Remove; only View folders and non-null viewpoints reach the base
        /// Change.
        /// </summary>
        protected override DocumentNode Change(IDocument item, DocumentChange.Field chageType)
        {
            if (item is ViewPoint)
            {
                return Change(item as ViewPoint, chageType);
            }
            return Change(item as Folder, chageType);
        }

        private DocumentNode Change(ViewPoint item, DocumentChange.Field chageType)
        {
            if (item == null)
            {
                return null;
            }
            
            return base.Change(item, chageType);
        }

        private DocumentNode Change(Folder item, DocumentChange.Field chageType)
        {
            if (item == null)
            {
                return null;
            }
            if (item.SubType != Folder.SubTypeEnum.View)
            {
                return null;
            }

            return base.Change(item, chageType);
        }
        #endregion

        #region new folder
        /// <summary>
        /// Creates a uniquely titled folder under parent at the given position, backed by a new
        /// fake "." folder in the project. Returns null when parent or project is missing or when
        /// any step throws; the exception is logged.
        /// </summary>
        public DocumentNode CreateNewFolder(ViewpointCatalogNode parent, int order)
        {
            if (parent == null)
            {
                return null;
            }

            try
            {
                var project = LoadedProject.Instance;
                if (project == null)
                {
                    return null;
                }

                // path to new Folder
                var pathToNew = new List<string>();

                // Ids are split on '/' and empty parts dropped, so "Views//Floor1/" gives
                // ["Views","Floor1"].
                var parentIdComponents = parent.Id.Split('/');
                foreach (var path in parentIdComponents)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        pathToNew.Add(path);
                    }
                }

                // The title is the default folder title made unique among parent's children, so it
                // can serve directly as the last path component.
                var newFolderId = ValidateNewTitle(UserText.DefaultFolderTitle, parent);
                pathToNew.Add(newFolderId);

                // fake folder
                var pathToFake = new List<string>(pathToNew) { "." };
                // The project folder document is created here through CreateFakeFolderNode; the
                // fake node carries the requested order.
                var fakeFolderNode = CreateFakeFolderNode(pathToFake);
                fakeFolderNode.Order = order;

                // The catalog node for the new path is found or created by the base class with the
                // fake node attached, then inserted into parent at order.
                var newFolderNode = FindOrCreateCatalog(pathToNew, fakeFolderNode);

                parent.AddChild(newFolderNode, order);
                // Renumbers parent's children, with CreateNewFakeCatalog passed as the callback
                // that takes a CatalogNode.
                parent.ReasignOrder(CreateNewFakeCatalog);

                return newFolderNode;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }
        #endregion new folder

        #region create view point

        /// <summary>
        /// Outcome of a view create or update: a ResultInfo plus the affected node, which stays
        /// null on failure.
        /// </summary>
        public struct ViewpointOperationResult
        {
            public ResultInfo resInfo;
            public DocumentNode document;
            /// <summary>
            /// Builds a failed result from an exception through
            /// RevisionControl.ProcessAsyncExceptionInfo; document is left null.
            /// </summary>
            public static ViewpointOperationResult From(Exception e)
            {
                var result = new ViewpointOperationResult
                {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e)
                };
                return result;
            }
        }

        /// <summary>
        /// Input to CreateOrUpdateViewpointAsync: a path relative to parent plus the camera and
        /// section planes to store, given explicitly instead of being read from the live camera.
        /// </summary>
        public struct ParametersOfViewpointCreation
        {
            public string viewpointPath;
            public ViewpointCatalogNode parent;
            public int order;
            public Vector3 cameraPosision;
            public Vector3 cameraForward;
            public Vector3 cameraUp;
            public float cameraFOV;
            /// <summary>   Null or 6 planes or sectionCutPlane.  </summary>
            public IReadOnlyList<Plane> sectionCutPlanes;
        }

        /// <summary>
        /// Captures the given camera and section state, then either adds a new view at parent plus
        /// viewpointPath or overwrites the view already at that path. A missing parent, project or
        /// SceneBuilder gives Result.BadPath; exceptions are logged and returned as ErrorInCode.
        /// The applied view is not changed here.
        /// </summary>
        public async Task<ViewpointOperationResult> CreateOrUpdateViewpointAsync(vim.AppOp.Context ctx, ParametersOfViewpointCreation parameters)
        {
            ViewpointOperationResult resultEr = new ViewpointOperationResult 
            { 
                resInfo = ResultInfo.Ok
            };
            var viewpointCatalog = parameters.parent;
            if (viewpointCatalog == null)
            {
                resultEr.resInfo = new ResultInfo(Result.BadPath);
                return resultEr;
            }

            try
            {
                var project = LoadedProject.Instance;
                if (project == null || SceneBuilder.Instance == null)
                {
                    resultEr.resInfo = new ResultInfo(Result.BadPath);
                    return resultEr;
                }

                var viewpointPath = new List<string>();
                // не выбрасывает null enumerator'ов, но может содержать пустые строки.
                var parentIdComponents = viewpointCatalog.Id.Split('/');
                foreach (var path in parentIdComponents)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        viewpointPath.Add(path);
                    }
                }
                // The view name is the last non-empty component of viewpointPath; parent
                // "Views/Floor1" with viewpointPath "/North/" gives the path
                // ["Views","Floor1","North"] and the name "North".
                var viewpointName = string.Empty;
                var newViewpointIdComponents = parameters.viewpointPath.Split('/');
                foreach (var path in newViewpointIdComponents)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        viewpointPath.Add(path);
                        viewpointName = path;
                    }
                }

                var saveData = new FillSViewpointParameters 
                { 
                    cameraPosision = parameters.cameraPosision,
                    cameraForward = parameters.cameraForward,
                    cameraUp = parameters.cameraUp,
                    cameraFOV = parameters.cameraFOV,
                    sectionCutPlanes = parameters.sectionCutPlanes
                };
                // Capture happens before the path lookup, so a failed or cancelled capture leaves
                // both project and tree untouched.
                var saveResult = await FillSViewpointAsync(ctx, saveData);
                if (!saveResult.resInfo.IsOk)
                {
                    resultEr.resInfo = saveResult.resInfo;
                    return resultEr;
                }

                // An existing node at the same path is updated in place instead of a second one
                // being created.
                var node = Find(viewpointPath) as ViewpointNode;
                if (node == null)
                {
                    // создаем новый вид
                    var viewpointId = Guid.NewGuid().ToString("N");
                    ViewPoint viewpoint = null;
                    // The project document receives the storage-space data; its id is a new GUID
                    // in "N" format, 32 hex digits without hyphens.
                    var result = project.AddUserViewPoint(viewpointId, viewpointPath, parameters.order, saveResult.saveSViewPoint5, out viewpoint);

                    if (!result.IsOk)
                    {
                        Trace.Error(string.Format(UserText.ErrorWhileAddingViepoint, viewpointName));
                        resultEr.resInfo = result;
                        return resultEr;
                    }

                    // The node enters the tree only after the project accepted the document; then
                    // the catalog is renumbered and the node keeps the viewer-space data.
                    node = Add(viewpoint) as ViewpointNode;
                    viewpointCatalog.ReasignOrder(CreateNewFakeCatalog);
                    node.RawData5 = saveResult.viewSViewPoint5;
                }
                else
                {
                    // For an existing view, UpdateSceneData saves the storage data and stores the
                    // viewer data on the node.
                    var updateResult = UpdateSceneData(node, saveResult);

                    if (!updateResult.IsOk)
                    {
                        Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, viewpointName));
                        resultEr.resInfo = updateResult;
                        return resultEr;
                    }
                }

                resultEr.document = node;
                return resultEr;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                resultEr.resInfo = new ResultInfo(Result.ErrorInCode, e.Message, e);
                return resultEr;
            }
        }

        /// <summary>
        /// Adds a view under parent from the live camera, clip planes and scene state, titled with
        /// the unique default title. On success the new node becomes the applied view silently,
        /// without OnViewpointWasApplied.
        /// </summary>
        public async Task<ViewpointOperationResult> CreateNewViewpointAsync(
            vim.AppOp.Context ctx, ViewpointCatalogNode parent, int order)
        {
            ViewpointOperationResult resultEr = new ViewpointOperationResult
            {
                resInfo = ResultInfo.Ok
            };
            if (parent == null)
            {
                resultEr.resInfo = new ResultInfo(Result.BadPath);
                return resultEr;
            }

            try
            {
                var project = LoadedProject.Instance;
                if (project == null || SceneBuilder.Instance == null)
                {
                    resultEr.resInfo = new ResultInfo(Result.BadPath);
                    return resultEr;
                }

                // An empty title makes ValidateNewTitle use the default view title, made unique
                // with a ".n" suffix.
                var newViewpointName = ValidateNewTitle(string.Empty, parent);
                var newViewpointPath = new List<string>();
                var parentIdComponents = parent.Id.Split('/');
                foreach (var path in parentIdComponents)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        newViewpointPath.Add(path);
                    }
                }
                newViewpointPath.Add(newViewpointName);

                // Captures from the current camera and clipping state; cancellation during
                // preparation comes back as Result.UserCancel.
                var saveResult = await FillSViewpointAsync(ctx);
                if (!saveResult.resInfo.IsOk)
                {
                    resultEr.resInfo = saveResult.resInfo;
                    return resultEr;
                }

                // создаем новый вид
                var viewpointId = Guid.NewGuid().ToString("N");
                ViewPoint viewpoint = null;
                var result = project.AddUserViewPoint(viewpointId, newViewpointPath, order, saveResult.saveSViewPoint5, out viewpoint);

                if (!result.IsOk)
                {
                    var log = string.Format(UserText.ErrorWhileAddingViepoint, newViewpointName);
                    Debug.LogError(log);
                    Trace.Error(log);
                    resultEr.resInfo = result;
                    return resultEr;
                }

                var node = Add(viewpoint) as ViewpointNode;
                parent.ReasignOrder(CreateNewFakeCatalog);
                node.RawData5 = saveResult.viewSViewPoint5;
                // The scene already shows this view, so it is marked applied without an event; the
                // previously applied node loses its RawData5.
                AppliedViewPointSilent = node;                

                resultEr.document = node;
                return resultEr;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                resultEr.resInfo = new ResultInfo(Result.ErrorInCode, e.Message, e);
                return resultEr;
            }
        }       

        #endregion
        #region create fake

        /// <summary>
        /// Creates the fake "." folder for a catalog and appends it as the catalog's last child;
        /// used as the ReasignOrder callback. Returns null when the catalog is null, when creation
        /// gives null, or after logging an exception.
        /// </summary>
        public DocumentNode CreateNewFakeCatalog(CatalogNode parent)
        {
            if (parent == null)
            {
                return null;
            }
            try
            {
                var pathToNew = new List<string>();
                var parentIdComponents = parent.Id.Split('/');
                foreach (var path in parentIdComponents)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        pathToNew.Add(path);
                    }
                }
                // The "." component turns the catalog path into the path of its fake folder, e.g.
                // ["Views","Floor1"] becomes ["Views","Floor1","."].
                pathToNew.Add(".");
                var fakeFolderNode = CreateFakeFolderNode(pathToNew);
                if (fakeFolderNode != null)
                {
                    parent.AddChild(fakeFolderNode);
                }
                return fakeFolderNode;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        #endregion

        #region update

        /// <summary>
        /// Builds a view record from explicit camera and plane parameters plus live scene state and
        /// returns it twice: viewSViewPoint5 in viewer coordinates for the node, and
        /// saveSViewPoint5 converted to project coordinates for storage. After a failed or
        /// cancelled preparation only resInfo is set.
        /// </summary>
        private async Task<FillSViewpointResult> FillSViewpointAsync(vim.AppOp.Context ctx, FillSViewpointParameters parameters)
        {
            using (var fillViewpoint = LogStopwatch.New("FillSViewpointAsync"))
            {
                var data = new vim.SViewPoint5
                {
                    camera = new CameraTransform5
                    {
                        type = CameraTransform5.CameraType.Perspective
                    }
                };
                // The camera is always stored as perspective, filled from the given position,
                // forward, up and field of view.
                UnityHelpersShared.FillCameraTransform(data.camera, parameters.cameraPosision, parameters.cameraForward, parameters.cameraUp, parameters.cameraFOV);
                
                // With a null list the null-conditional gives null > 0, which is false, so null
                // and empty lists both mean no clipping.
                var hasClippingFromager = parameters.sectionCutPlanes?.Count > 0;

                if (hasClippingFromager)
                {
                    // Six planes are stored as a box, each negated: a Unity plane with normal
                    // (0,1,0) and distance -2 is stored as normal (0,-1,0) and dist 2.
                    // ApplySectionCut negates them back.
                    if (parameters.sectionCutPlanes.Count == 6)
                    {
                        List<SPlane5> splanes = new List<SPlane5>(parameters.sectionCutPlanes.Count);
                        foreach (var clippingPlane in parameters.sectionCutPlanes)
                        {
                            var p = new SPlane5
                            {
                                normal = (-clippingPlane.normal).ToVimVector3(),
                                dist = (-clippingPlane.distance)
                            };
                            splanes.Add(p);
                        }
                        data.sections = splanes;
                    }
                    else
                    {
                        // Any count other than six is stored as a single section cut built from
                        // the first plane only; with two planes the second is dropped.
                        var clippingPlane = parameters.sectionCutPlanes[0];
                        var sectionCut = new SPlane5
                        {
                            normal = (clippingPlane.normal * -1f).ToVimVector3(),
                            dist = (-clippingPlane.distance),
                        };
                        data.sections = new List<SPlane5> { sectionCut };
                    }
                }
                else
                {
                    data.sections = null;
                }

                // Sheet data is recorded only when a section exists and the sheet is visible;
                // otherwise empty strings and a zero position are stored, which CheckSheet reads
                // as no sheet.
                if (hasClippingFromager && Singleton<SceneSheet>.Instance.IsVisible())
                {
                    var sheet = Singleton<SceneSheet>.Instance.currentSSheet;
                    var sheetPort = Singleton<SceneSheet>.Instance.sheetPort;
                    data.sheetGuid = sheet.guid;
                    data.sheetViewPortId = sheetPort.Id;
                    data.sheetPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position.ToVimVector3d();
                }
                else
                {
                    data.sheetGuid = string.Empty;
                    data.sheetViewPortId = string.Empty;
                    data.sheetPosition = default(Vector3d);
                }

                // Walk mode is stored as the inverse of the fly flag; the camera height is stored
                // in either mode, though ApplyView uses it only in walk mode.
                data.walkMode = !RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode;
                data.cameraHeight = SettingsServiceBase.Instance.CurrentSettings.CameraHeight;

                var result = new FillSViewpointResult
                {
                    resInfo = ResultInfo.Ok
                };
                if (SceneBuilder.Instance != null)
                {
                    var ops = SceneBuilder.Instance.TreeModel.GetVisualOperations();
                    //filtr
                    ops = SceneBuilder.Instance.TreeModel.RemoveIgnoredVisualOperations(ops, false); // hack: при выгрузке несохраненного 3д вида возникает рассинхронизация стэка применения визуальных операций с исходными данными.

                    // Если last был SceneReset, то его не бросаем, так как он имеет собственную семантику сохранения, которую здесь переносить нельзя, ибо Owner:(FireApplyDefaultAppearance или SetVisualOperations)
                    for (int n = ops.Count - 1; n >= 0; --n)
                    {
                        // Scanning backwards removes only the last VisualReset in the list;
                        // earlier ones are kept.
                        if (ops[n].Op == SceneBuilder.VisualOperationEnum.VisualReset)
                        {
                            ops.RemoveAt(n);
                            break;
                        }
                    }
                    // The linked token ties tree-model preparation to the operation's cancellation
                    // token and is disposed after the operations are converted.
                    using (var prepareCancelToken = new SceneBuilder.TreeModelCancelTokenLinked(ctx.CancellationToken))
                    {
                        var prepareRes = await SceneBuilder.Instance.TreeModel.PrepareForSaveAsync(ops, false, prepareCancelToken);
                        if (prepareRes != SceneBuilder.TreeModelResult.OK)
                        {
                            // Preparation failures map to UserCancel when the user cancelled and
                            // to ErrorInCode otherwise; both return before any view data is
                            // attached to the result.
                            result.resInfo = prepareRes == SceneBuilder.TreeModelResult.UserCancel ?
                                new ResultInfo(Result.UserCancel) :
                                new ResultInfo(Result.ErrorInCode);
                            return result;
                        }
                        data.visualOperations = new List<vim.SearchProto.VisualOperation>();
                        foreach (var visualOperation in ops)
                        {
                            // Each prepared operation is converted into its stored form with
                            // create(), keeping the list order.
                            data.visualOperations.Add(visualOperation.create());
                        }
                    }
                }

                // Both fields start as the same object; each branch below then replaces
                // saveSViewPoint5 with a clone before transforming it, so the transform is never
                // applied to data itself.
                result.viewSViewPoint5 = data;
                result.saveSViewPoint5 = data;
                // немного магии в координысах при сохранении вида в проекте
                // в случае если вид был создан на еденичке объекта, то нужно привязать камеру к еденичке
                // во время сохранения
                var binding = new SceneBinding(data);
                // The scene entity is taken from the view data by SceneBinding; an empty id, a
                // missing instance transform or an entity without a persistent binding all lead to
                // the project-offset conversion below.
                var sceneEntityID = binding.SceneEntityID;
                bool hasInstanceBinding = false;
                if (!sceneEntityID.IsEmpty &&
                    SceneBuilder.Instance.TreeModel.GetInstanceCadPartTransform(sceneEntityID, out Transform_d transformInstance) &&
                    SceneBuilder.Instance.project.bind3D.Find(sceneEntityID, out PermanentInstanceCadPartId persistentId))
                {
                    result.saveSViewPoint5 = customClone(data); //  клонирование нужно для сохранения в лог

                    // преобразуем координаты в еденичную координату
                    var m = transformInstance.ToMatrix4(true, false);
                    // The inverted instance matrix maps scene positions into the instance's local
                    // frame; RelToAbs then combines it with the project offset, so the stored
                    // camera is relative to the bound instance.
                    m.inverse();
                    var localToIdentityInstance = new Transform_d(m, true, false);
                    var absoluteToIdentityInstance = 
                        Transform_d.RelToAbs(localToIdentityInstance, SceneBuilder.Instance.project.bind3D.projectOffset);
                    result.saveSViewPoint5.ApplyTransform(absoluteToIdentityInstance);

                    Debug.Log($"pos: virt: {data.camera.position} -> real : {result.saveSViewPoint5.camera.position}");
                    // The instance transform and the persistent ids are stored with the view so
                    // PrepareTransform can find the same instance later and place the camera
                    // relative to its transform at that time.
                    result.saveSViewPoint5.rel_to_abs = transformInstance;
                    result.saveSViewPoint5.cad_id = persistentId.cad_id;
                    result.saveSViewPoint5.instance_cad_part_id = persistentId.instance_cad_part_id;
                    result.saveSViewPoint5.sceneBindUniqueId = persistentId.sceneBindUniqueId;
                    hasInstanceBinding = true;
                }
                
                if (!hasInstanceBinding)
                {
                    // Views not bound to an instance are stored shifted by the project offset
                    // only; PrepareTransform undoes this with the inverse offset for data without
                    // rel_to_abs.
                    result.saveSViewPoint5 = customClone(data);
                    result.saveSViewPoint5.ApplyTransform(SceneBuilder.Instance.project.bind3D.projectOffset);
                }

                return result;
            }
        }

        /// <summary>
        /// Captures the current camera, clipping and scene state and returns the result with the
        /// storage-space copy, which is null if capture failed.
        /// </summary>
        public async Task<(ResultInfo, vim.SViewPoint5)> SaveCurrentView(vim.AppOp.Context ctx)
        {
            var result = await FillSViewpointAsync(ctx);
            return (result.resInfo, result.saveSViewPoint5);
        }

        /// <summary>
        ///     Генерирует параметры вида из текущей камеры (также включает отрисовку объектов и сечения модели).
        /// </summary>
        /// <returns>Результат исполнения запроса. Если успешен, то 'viewSViewPoint5' содержит параметры вида для оболочки, а 'saveSViewPoint5' - для ядра.
        /// Они содержат разные матриицы перобразвоаний координат.</returns>
        private async Task<FillSViewpointResult> FillSViewpointAsync(vim.AppOp.Context ctx)
        {
            // Section planes come from the live clipping state and the camera fields from
            // Camera3d; without a camera the vectors are zero.
            var parameters = new FillSViewpointParameters
            {
                sectionCutPlanes = GetClippingPlanes()
            };
            FillDefaultParametersFromTransform(ref parameters);
            return await FillSViewpointAsync(ctx, parameters);
        }
        /// <summary>
        /// The camera and the sections list are new objects, while the sheet, walk mode and height
        /// values are copied across; visualOperations is assigned by reference, so both records
        /// share one list.
        /// </summary>
        private vim.SViewPoint5 customClone(vim.SViewPoint5 from)
        {
            var result = new vim.SViewPoint5();
            if (from.camera != null)
            {
                result.camera = new CameraTransform5 {forward = from.camera.forward, up = from.camera.up, position = from.camera.position, fov = from.camera.fov, type = from.camera.type, viewToWorldScale = from.camera.viewToWorldScale};
            }

            if (from.sections != null)
            {
                result.sections = new List<SPlane5>(from.sections.Count);
                foreach (var clippingPlane in from.sections)
                {
                    result.sections.Add(clippingPlane);
                }
            }

            result.sheetGuid = from.sheetGuid;
            result.sheetViewPortId = from.sheetViewPortId;
            result.sheetPosition = from.sheetPosition;

            result.walkMode = from.walkMode;
            result.cameraHeight = from.cameraHeight;
            result.visualOperations = from.visualOperations;

            return result;
        }

        /// <summary>   Обновляет данные вида. </summary>
        public async Task<ResultInfo> UpdateSceneDataAsync(vim.AppOp.Context ctx, ViewpointNode node)
        {
            // Returns BadPath without a node or loaded project; otherwise captures the live scene,
            // saves it into node and on success makes node the applied view, raising the event
            // only if it was not applied already.
            if (node == null || LoadedProject.Instance == null )
            {
                return new ResultInfo(Result.BadPath);
            }

            var resultFillViwepoint = await FillSViewpointAsync(ctx);

            if (!resultFillViwepoint.resInfo.IsOk)
            {
                return resultFillViwepoint.resInfo;
            }

            var resInfo = UpdateSceneData(node, resultFillViwepoint);

            if (resInfo.IsOk)
            {
                AppliedViewPoint = node;
            }

            return resInfo;
        }

        /// <summary>
        /// Writes the storage-space data to the node's ViewPoint document first; only after the
        /// project accepted it does the node get the viewer-space data as RawData5, so a failed
        /// save leaves RawData5 as it was.
        /// </summary>
        private ResultInfo UpdateSceneData(ViewpointNode node, FillSViewpointResult data)
        {
            if (node == null || LoadedProject.Instance == null)
            {
                return new ResultInfo(Result.BadPath);
            }

            // A failed capture result is returned as it is, before the document is touched.
            if (!data.resInfo.IsOk)
            {
                return data.resInfo;
            }
            try
            {
                var result = (node.Document as ViewPoint).SaveChanges(data.saveSViewPoint5);
                if (!result.IsOk)
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, node.Title));
                    return result;
                }
                node.RawData5 = data.viewSViewPoint5;
                Debug.LogFormat("data of '{0}' was updated, {1}", node.Id, data.viewSViewPoint5);
                // result.IsOk is already true here, so the shared Ok instance is returned.
                return result.IsOk ? ResultInfo.Ok : result;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return new ResultInfo(Result.ErrorInCode, e.Message, e);
            }
        }
        #endregion update

        #region set home
        /// <summary>
        /// Makes node's document the project's home view and returns true; false when node or
        /// project is missing, when it already is the home view, or when the project did not keep
        /// the new value.
        /// </summary>
        public bool SetHome(ViewpointNode node)
        {
            if (node == null)
            {
                return false;
            }

            var viewpoint = node.Document as ViewPoint;
            var project = LoadedProject.Instance;

            if (project == null || ReferenceEquals(project.HomeViewPoint, viewpoint))
            {
                return false;
            }

            project.HomeViewPoint = viewpoint;
            // The property is read back to confirm the project kept the assignment; a missing
            // value or a different UUID is reported as a failure and HomeViewPoint is left
            // unchanged.
            if (project.HomeViewPoint == null || project.HomeViewPoint.UUID != viewpoint.UUID)
            {
                Debug.LogError("Can't change home view point");
                var name = viewpoint != null ? node.Title : string.Empty;
                Trace.Error(string.Format(UserText.ErrorWhileSettingHomeViepoint, name));
                return false;
            }
            HomeViewPoint = node;
            return true;
        }

        /// <summary>
        /// Runs before deletion: if the home view's document is among the deleted ones, it is taken
        /// out of that set, so the loop in DeleteNodes does not remove it, and the view is moved
        /// out of any catalogs being deleted.
        /// </summary>
        private void RelocateHomeViewpointIfNeeded(ICollection<IDocument> deletedDocuments, ICollection<DocumentNode> selectedNodes)
        {
            if (HomeViewPoint == null || deletedDocuments == null || !deletedDocuments.Contains(HomeViewPoint.Document))
            {
                return;
            }

            deletedDocuments.Remove(HomeViewPoint.Document);

            var homeParent = HomeViewPoint.Parent as CatalogNode;
            var prevInnerCatalog = homeParent;
            var curInnerCatalog = homeParent;

            // Walks up while the catalog is going away, either because its fake folder document is
            // deleted or because the catalog itself was selected. Example: home in Views/A/B with
            // B selected ends with prev = B and cur = A.
            while (curInnerCatalog != null && 
                    ((curInnerCatalog.FakeNode != null && deletedDocuments.Contains(curInnerCatalog.FakeNode.Document)) ||
                     (selectedNodes != null && selectedNodes.Contains(curInnerCatalog))))
            {
                prevInnerCatalog = curInnerCatalog;
                curInnerCatalog = curInnerCatalog.Parent as CatalogNode;
            }

            if (ReferenceEquals(curInnerCatalog, prevInnerCatalog)) // parent exists, nothing changed
            {
                return;
            }

            (HomeViewPoint.Parent as CatalogNode).RemoveChild(HomeViewPoint);

            // The home view takes the position of the topmost deleted catalog inside the surviving
            // ancestor, then its project path is rewritten under that ancestor's id.
            var index = curInnerCatalog.IndexOf(prevInnerCatalog);
            curInnerCatalog.AddChild(HomeViewPoint, index);

            var parentUuid = curInnerCatalog.Id;
            ChangePath(HomeViewPoint, parentUuid);
        }
        #endregion set home

        #region delete

        /// <summary>
        /// Deletes the documents under the selected nodes from the project and their nodes from the
        /// tree, returning the removed nodes; null when nothing was selected, no project is loaded,
        /// or nothing was removed.
        /// </summary>
        public override IList<DocumentNode> DeleteNodes(IList<DocumentNode> nodes)
        {
            if (nodes.Count == 0)
            {
                return null;
            }

            if (LoadedProject.Instance == null)
            {
                Debug.LogError("loaded project is null, can't delete viewpoints");
                return null;
            }
            var deletedDocuments = GetHierarchyDocuments(nodes);

            // Must run before the loop below, because it edits deletedDocuments to keep the home
            // view.
            RelocateHomeViewpointIfNeeded(deletedDocuments, nodes);

            // When no documents are left, for example when only the home view was selected, the
            // base implementation handles the nodes.
            if (deletedDocuments == null || deletedDocuments.Count == 0)
            {
                return base.DeleteNodes(nodes);
            }
            // A set, so a node returned by more than one DeleteChild call is listed once.
            var deletedNodes = new HashSet<DocumentNode>();
            foreach (var document in deletedDocuments)
            {
                try
                {
                    var uuid = document.UUID;
                    var pathAsString = document.FullPath();
                    // The project document is removed first; when that fails the tree node is kept
                    // and the next document is processed.
                    if (!document.Remove())
                    {
                        Debug.LogErrorFormat("Can't delete document: {0}", pathAsString);
                        continue;
                    }
                    var node = (DocumentNode)Find(uuid, Root);
                    if (node == null)
                    {
                        Debug.LogErrorFormat("can't find node for delete: {0}", pathAsString);
                        continue;
                    }
                    var parent = node.Parent as CatalogNode;
                    if (parent == null)
                    {
                        Debug.LogErrorFormat("can't get parent for node to delete child, id: {0}", node.Id);
                        continue;
                    }
                    // The parent's DeleteChild result is merged in, so the returned list holds
                    // every node it reports as removed.
                    deletedNodes.UnionWith(parent.DeleteChild(node));

                }
                catch (Exception e)
                {
                    // A failing document is logged and does not stop the others.
                    Debug.LogException(e);
                }
            }

            if (deletedNodes.Count == 0)
            {
                return null;
            }
            // Listeners are notified once, with the whole set.
            FireOnWasDeleted(deletedNodes);

            return new List<DocumentNode>(deletedNodes);
        }

        /// <summary>
        /// Возвращает документы из иерархии подчиняющиеся узлам из параметра nodes.
        /// </summary>
        public ICollection<IDocument> GetHierarchyDocuments(IList<DocumentNode> nodes)
        {
            if (nodes.Count ==0)
            {
                return null;
            }
            // A set, so a document reachable from two selected nodes appears once: selecting
            // folder Views/A and view Views/A/v1 adds v1 a single time.
            var result = new HashSet<IDocument>();
            foreach (var node in nodes)
            {
                // Nodes with neither a document nor children are skipped.
                if (node.Document != null || node.ChildrenCount != 0)
                {
                    CollectDocuments(node, result);
                }
            }
            return result;
        }
        /// <summary>
        /// Depth-first, pre-order: adds the node's own document, then recurses into each child; a
        /// child that is not a DocumentNode becomes null and ends that branch.
        /// </summary>
        private void CollectDocuments(DocumentNode node, HashSet<IDocument> documents)
        {
            if (node == null)
            {
                return;
            }
            if (node.Document != null)
            {
                documents.Add(node.Document);
            }
            for (var i = 0; i < node.ChildrenCount; i++)
            {
                CollectDocuments(node.GetChild(i) as DocumentNode, documents);
            }
        }
        #endregion

        #region change title

        /// <summary>
        /// Renames a view or a catalog; an unchanged title, a null node or any other node type does
        /// nothing, and the change event fires only after a successful rename.
        /// </summary>
        public void ChangeTitle(DocumentNode node, string newTitle)
        {
            if (node == null ||
                node.Title == newTitle)
            {
                return;
            }

            // Watcher scope labelled with the old and new title around the rename.
            using (new Watcher($"title will be changed {node.Title} => {newTitle}"))
            {
                switch (node.NodeType)
                {
                    case DocumentNodeTypeEnum.Item:
                        if (ChangeTitle(node as ViewpointNode, newTitle))
                        {
                            FireOnWasChanged();
                        }
                        break;
                    case DocumentNodeTypeEnum.Catalog:
                        if (ChangeTitle(node as ViewpointCatalogNode, newTitle))
                        {
                            FireOnWasChanged();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The title is made unique among the view's siblings before saving, so renaming to "North"
        /// beside an existing "North" gives "North.1".
        /// </summary>
        private bool ChangeTitle(ViewpointNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;
                // The document is saved after the title is set; a failed save is reported to the
                // trace and returns false.
                if (!node.Document.SaveChanges())
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, newTitle));
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Renames a catalog, then rewrites the project path of each direct child under the
        /// catalog's id, read after the rename.
        /// </summary>
        private bool ChangeTitle(ViewpointCatalogNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;
                var parentUuid = node.Id;
                for (int i = 0; i < node.ChildrenCount; i++)
                {
                    var chNode = node.GetChild(i) as DocumentNode;
                    if (chNode != null)
                    {
                        ChangePath(chNode, parentUuid);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Replaces empty input with the default view title and '/' with '.', then appends ".n", n
        /// counting from 1, until no sibling has that title. Example: "Plan" with siblings "Plan"
        /// and "Plan.1" gives "Plan.2".
        /// </summary>
        private string ValidateNewTitle(string value, INode parent)
        {
            string proposedTitle = String.IsNullOrEmpty(value) ? UserText.DefaultViewpointTitle : ReplaceWrongSymbols(value);
            var title = proposedTitle;
            var index = 0;
            while (DoesTitlePresent(title, parent))
            {
                title = $"{proposedTitle}.{++index}";
            }
            return title;
        }

        static private string ReplaceWrongSymbols(string value)
        {
            // Ids and paths in this class are split on '/', so a slash left in a title would
            // become an extra path component.
            value = value.Replace('/', '.');

            return value;
        }

        /// <summary>
        /// Case-sensitive comparison against each direct child's title; a null parent means no
        /// conflict.
        /// </summary>
        private bool DoesTitlePresent(string title, INode parent)
        {
            if (parent == null)
            {
                return false;
            }
            for (int i = 0; i < parent.ChildrenCount; i++)
            {
                if (String.Equals((parent.GetChild(i) as DocumentNode).Title, title, StringComparison.InvariantCulture))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region interaction with outer system
        /// <summary>
        /// Shortcut to the runtime fly/collision state, read by CheckFlyMode and
        /// FillSViewpointAsync and written by ApplyView.
        /// </summary>
        static private FlyAndCollisions flyAndCollisions => RuntimePropertiesShared.Instance.flyAndCollisions;

        /// <summary>
        /// Loads a view's stored data, converts it to viewer coordinates, keeps it as the node's
        /// RawData5 and applies it to the scene according to applyViewParams.
        /// </summary>
        async private Task<ResultInfo> ApplySettingsStoredInViewpointAsync(vim.AppOp.Context ctx, ViewpointNode node, ApplyViewParams applyViewParams)
        {
            // перерисовка превью камеры на панели, которая может быть открыта на момент ее применения
            V50.UndoRedo3D.Instance.NotifyCameraChanged(true);
            // The using declaration keeps the undo accumulator open until the method returns,
            // including across the awaits below.
            using var undoAccumulator = V50.UndoRedo3D.AccumulateChangesS();

            using var loadState = LogStopwatch.New("ApplyViewpoint");
            // A missing node or scene root, or a node whose document is not a ViewPoint, gives
            // BadPath.
            if (node == null || Scene.vimRoot == null)
            {
                return new ResultInfo(Result.BadPath);
            }

            var viewpoint = node.Document as ViewPoint;
            if (viewpoint == null)
            {
                return new ResultInfo(Result.BadPath);
            }

            // перевод всех ошибок в результат в Document, но возможны и ошибки загрузки дочерних данных. 
            // Их следует обрабатывать отдельно.
            var loadResult = await viewpoint.LoadRawData5Async(async (content, indx) =>
                    (await RevisionControl.RequestContentByIndexAsync(ctx, null, content, indx)).Item1);

            // loadResult pairs a ResultInfo with the loaded data; the data may still be null when
            // the result is OK or ErrorInCode.
            var data = loadResult.Item2;
            var resulst = loadResult.Item1.res;

            if (resulst != Result.ErrorInCode && resulst != Result.OK)
            {
                return loadResult.Item1; // результат любой, кроме ошибки данных, т.к. файл может быть в сети
            }

            // Unreadable data marks the view: the marker text is appended to the last path
            // component, with Contains preventing a second append, and the node is flagged as
            // invalid.
            if (data == null)
            {
                var documentPath = viewpoint.path;
                var lastItem = documentPath.Count - 1;
                var lastPath = documentPath[lastItem];
                var invalidDataFoler = "(old format or broken raw data)*";
                if (!lastPath.Contains(invalidDataFoler))
                {
                    // documentPath is the document's own path list, so the edit is made to the
                    // view's path itself.
                    documentPath[lastItem] = string.Concat(lastPath, " ", invalidDataFoler);
                }
                node.IsRawDataValid = false;
                return new ResultInfo(Result.ErrorInCode);
            }

            // Converts the stored data to viewer coordinates before it is kept or applied; the
            // object is modified in place.
            PrepareTransform(data);

            node.RawData5 = data; // говорит о том, что данные вида были: прочитаны ОК или прочитаны с ошибкой
            var result = await ApplyView(ctx, data, applyViewParams);

            return result;
        }

        /// <summary>
        /// Восстанавливает вид.
        /// </summary>
        /// <param name="savedView">
        /// Вид, который будет применен.
        /// </param>
        /// <returns>
        /// Возвращает результат восстановления вида.
        /// </returns>
        public async Task<ResultInfo> RestoreView(vim.AppOp.Context ctx, vim.SViewPoint5 savedView)
        {
            // savedView is transformed in place and applied with an immediate camera move and its
            // visual operations.
            PrepareTransform(savedView);
            return await ApplyView(ctx, savedView, new ViewpointsManager.ApplyViewParams(true, true));
        }

        /// <summary>
        /// Reverses the conversion done when saving. Instance-bound data, with rel_to_abs set, is
        /// placed relative to the bound instance's current transform found through the persistent
        /// ids, or failing that relative to the stored rel_to_abs. Other data gets the inverse of
        /// the project offset.
        /// </summary>
        private void PrepareTransform(vim.SViewPoint5 data)
        {
            if (data.rel_to_abs != null)
            {
                Transform_d identityToInstanceTransform = null;
                var persistentId = new PermanentInstanceCadPartId
                {
                    sceneBindUniqueId = data.sceneBindUniqueId,
                    cad_id = data.cad_id,
                    instance_cad_part_id = data.instance_cad_part_id,
                };
                if (SceneBuilder.Instance.project.bind3D.Find(persistentId, out ralveto.Project.Props5.EntityID sceneEntityID))
                {
                    if (SceneBuilder.Instance.TreeModel.GetInstanceCadPartTransform(sceneEntityID, out Transform_d realToAbsoluteInstanceTrans))
                    {
                        // отнимем абсолютную позицию проекта у тех точек, в которых одинаковые локальные координаты,
                        // но разные экранные (относительно их исходной инстанции в проекте в момент сохранения этого вида)
                        identityToInstanceTransform = SceneBuilder.Instance.project.bind3D.ConvertWorldToViewer(realToAbsoluteInstanceTrans);
                    }
                }
                else
                {
                    Debug.Log("can't find binding");
                }

                if (identityToInstanceTransform == null)
                {
                    // Fallback when the binding or the instance transform cannot be found: the
                    // transform stored at save time is used.
                    identityToInstanceTransform = SceneBuilder.Instance.project.bind3D.ConvertWorldToViewer(data.rel_to_abs);
                }

                var posiOldDebug = new Vector3d(data.camera.position);
                data.ApplyTransform(identityToInstanceTransform);
                Debug.Log($"vp pos: real: {posiOldDebug} -> virt : {data.camera.position}");
            }
            else
            {
                // для старых проектов добавляем трансформацию к записанной позиции камеры
                var m = SceneBuilder.Instance.project.bind3D.projectOffset.ToMatrix4(true, false);
                // Inverting the offset matrix undoes the offset that FillSViewpointAsync applied
                // to views not bound to an instance.
                m.inverse();
                Transform_d identityToInstanceTransform = new Transform_d(m, true, false);
                data.ApplyTransform(identityToInstanceTransform);
            }
        }

        /// <summary>
        /// Pushes data into the scene in a fixed order: camera, section cut, fly mode and camera
        /// height, then visual operations. Only camera, section cut and visual operations depend on
        /// the flags; fly mode and height are always set.
        /// </summary>
        async private Task<ResultInfo> ApplyView(vim.AppOp.Context ctx, vim.SViewPoint5 data, ApplyViewParams applyViewParams)
        {
            if (applyViewParams.applyCamera)
            {
                ApplyCamera(data.camera, applyViewParams.cameraAppliedImmediately);
            }

            if (applyViewParams.applySectionCut)
            {
                ApplySectionCut(data);
            }

            flyAndCollisions.FlyMode = !data.walkMode;

            // In walk mode the stored height is used; in fly mode the height the user set is
            // restored instead.
            SettingsServiceBase.Instance.CurrentSettings.CameraHeightSilence = !flyAndCollisions.FlyMode ? data.cameraHeight : SettingsServiceBase.Instance.CurrentSettings.CameraHeightSetByUser;

            if (applyViewParams.applyVisualOperations && SceneBuilder.Instance != null)
            {
                var visualOperations = new List<VisualOperation>();
                // A view without stored operations still calls SetVisualOperationsAsync, with an
                // empty list.
                if (data.visualOperations != null)
                {
                    foreach (var visualOperationData in data.visualOperations)
                    {
                        visualOperations.Add(new VisualOperation(visualOperationData));
                    }
                }
                using (var setVisualCancelToken = new SceneBuilder.TreeModelCancelTokenLinked(ctx.CancellationToken))
                {
                    await HelperV5.SetVisualOperationsAsync(false, visualOperations, setVisualCancelToken);
                }
            }
            // Returns Ok once the awaited steps finish.
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Converts the stored camera to Unity vectors and hands position, forward and up to
        /// FlyCamera, passing immediately through; the stored fov and camera type are not applied
        /// here. A null camera leaves the view unchanged.
        /// </summary>
        private void ApplyCamera(CameraTransform5 data, bool immediately)
        {
            if (data == null)
            {
                return;
            }
            var position = data.position.toUnity2();
            var forward = data.forward.toUnity2();
            var up = data.up.toUnity2();
            LSingleton<FlyCameraShared>.Instance.FlyCamera(position, forward, up, immediately);
        }

        /// <summary>
        /// Restores clipping from the stored planes: none disables clipping, six become a section
        /// box, one becomes a section plane with its optional sheet, any other count disables
        /// clipping. The sheet is cleared on every path except a single plane whose sheet and
        /// viewport are both found.
        /// </summary>
        private void ApplySectionCut(SViewPoint5 rawData5)
        {
            var clippingPlane = rawData5.sections;
            if (clippingPlane == null)
            {
                SceneBuilder.Instance?.DisableClipping(false);
                Singleton<SectionPlaneModel>.Instance.ClearSheet();
                return;
            }

            if (clippingPlane.Count == 6)
            {
                // fit normals
                var nos = new List<int>(6);
                // Pairs opposite faces: each plane not yet paired takes the first other plane with
                // |dot| > 0.8. For Top, Bottom, Right, Left, Front, Back with normals ±y, ±x, ±z
                // this gives nos = [0,1,2,3,4,5].
                for (int i = 0; i < 6; i++)
                {
                    if (!nos.Contains(i))
                    {
                        var iPlane = clippingPlane[i];
                        for (int opo = 0; opo < 6; opo++)
                        {
                            if (opo != i && Mathf.Abs(Vector3.Dot(iPlane.normal.ToV3(), clippingPlane[opo].normal.ToV3())) > 0.8f)
                            {
                                nos.Add(i);
                                nos.Add(opo);
                                break;
                            }
                        }
                    }
                }
                // load v
                var attanchedNormals = new List<Vector3>();
                var attanchedOffsets = new List<float>();
                foreach (var plane in clippingPlane)
                {
                    // Normals and offsets keep the stored order; nos maps pair positions to these
                    // indices.
                    attanchedNormals.Add(plane.normal.toUnity2());
                    attanchedOffsets.Add((float)plane.dist);
                }

                // Three pairs are needed; with fewer, the box is not set and an error is logged.
                if (nos.Count == 6)
                {
                    Debug.LogFormat("_____________ set section ___________\nplane 1, n: {0} d: {1}\nplane 2, n: {2} d: {3}\nplane 3, n: {4} d: {5}\nplane 4, n: {6} d: {7}\nplane 5, n: {8} d: {9}\nplane 6, n: {10} d: {11}",
              clippingPlane[0].normal.ToV3(),
             clippingPlane[0].dist,
              clippingPlane[1].normal.ToV3(),
              clippingPlane[1].dist,
             clippingPlane[2].normal.ToV3(),
             clippingPlane[2].dist,
              clippingPlane[3].normal.ToV3(),
              clippingPlane[3].dist,
             clippingPlane[4].normal.ToV3(),
            clippingPlane[4].dist,
             clippingPlane[5].normal.ToV3(),
              clippingPlane[5].dist);

                    Debug.LogFormat("_____________ transformed ___________\nplane 1, n: {0} d: {1}\nplane 2, n: {2} d: {3}\nplane 3, n: {4} d: {5}\nplane 4, n: {6} d: {7}\nplane 5, n: {8} d: {9}\nplane 6, n: {10} d: {11}",
              attanchedNormals[nos[0]],
              attanchedOffsets[nos[0]],
              attanchedNormals[nos[1]],
              attanchedOffsets[nos[1]],
              attanchedNormals[nos[2]],
              attanchedOffsets[nos[2]],
              attanchedNormals[nos[3]],
              attanchedOffsets[nos[3]],
              attanchedNormals[nos[4]],
              attanchedOffsets[nos[4]],
              attanchedNormals[nos[5]],
              attanchedOffsets[nos[5]]);

                    // Each pair passes the negated normal of its first plane and the negated
                    // offsets of both planes, undoing the negation applied when saving.
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(
                     -attanchedNormals[nos[0]],
                     -attanchedOffsets[nos[0]],
                     -attanchedOffsets[nos[1]],
                     -attanchedNormals[nos[2]],
                     -attanchedOffsets[nos[2]],
                     -attanchedOffsets[nos[3]],
                     -attanchedNormals[nos[4]],
                     -attanchedOffsets[nos[4]],
                     -attanchedOffsets[nos[5]]);
                }
                else
                {
                    UnityEngine.Debug.LogError("invalid cut form");
                }
                Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }
            else if (clippingPlane.Count == 1)
            {
                var plane = clippingPlane[0];
                var d = (float)plane.dist;
                var n = plane.normal.toUnity2();
                // Negating again restores the Unity plane: a stored normal (0,-1,0) with dist 2
                // gives Plane((0,1,0), -2).
                var clippingPlane3 = new Plane(-n, -d);
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(clippingPlane3, Vector3.zero);
                var hasSheet = false;
                // The sheet is restored only if both the sheet document and its viewport are found
                // by the stored ids.
                var doc = SheetsHelper.GetSheetDocByUnknownId(rawData5.sheetGuid);
                if (doc != null && doc.sheet != null)
                {
                    var sheetPort = SheetsHelper.GetViewPort(doc.sheet, rawData5.sheetViewPortId);
                    if (sheetPort != null)
                    {
                        Singleton<SceneSheet>.Instance.SetSheet(doc, sheetPort, rawData5.sheetPosition.toUnity2(), false);
                        hasSheet = true;
                    }
                }
                if (!hasSheet)
                {
                    Singleton<SectionPlaneModel>.Instance.ClearSheet();
                }
            }
            else
            {
                SceneBuilder.Instance?.DisableClipping(false);
                Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }

        }
        /// <summary>
        /// Returns null unless section clipping is on; a single plane comes back in a new
        /// one-element list, a box as the scene's own clippingBoxPlanes list.
        /// </summary>
        internal static IReadOnlyList<Plane> GetClippingPlanes()
        {
            var s = SceneBuilder.Instance;
            var hasClipping = s.Clipping && s.IsSectionClipping;

            if (!hasClipping)
            {
                return null;
            }

            if (!SceneBuilder.Instance.IsClippingCube)
            {
                var clippingPlanes = new List<Plane>();
                var plane = s.ClippingPlane;
                clippingPlanes.Add(new Plane(plane.normal, plane.distance));
                return clippingPlanes;
            }
            else
            {
                return s.clippingBoxPlanes;
            }
        }

        /// <summary>
        /// Fills the camera part of parameters from Camera3d, using zero vectors when there is no
        /// camera, and the field of view from the current settings.
        /// </summary>
        private static void FillDefaultParametersFromTransform(ref FillSViewpointParameters parameters)
        {
            var cameraTransform = UnityHelpersShared.Camera3d?.transform;
            parameters.cameraPosision = cameraTransform?.position ?? Vector3.zero;
            parameters.cameraForward = cameraTransform?.forward ?? Vector3.zero;
            parameters.cameraUp = cameraTransform?.up ?? Vector3.zero;
            parameters.cameraFOV = SettingsServiceBase.Instance.CurrentSettings.FOV;
        }

        private struct FillSViewpointParameters
        {
            public Vector3 cameraPosision;
            public Vector3 cameraForward;
            public Vector3 cameraUp;
            public float cameraFOV;
            /// <summary>  Null or 6 planes or sectionCutPlane. Planes arranged: "Top, Bottom, Right, Left, Front, Back". </summary>
            public IReadOnlyList<Plane> sectionCutPlanes;
        }

        /// <summary>
        /// viewSViewPoint5 holds viewer coordinates for the node's RawData5; saveSViewPoint5 holds
        /// project coordinates for storage. Both stay null when capture failed.
        /// </summary>
        private struct FillSViewpointResult
        {
            public ResultInfo resInfo;
            public vim.SViewPoint5 viewSViewPoint5;
            public vim.SViewPoint5 saveSViewPoint5;
        }

        /// <summary>
        /// Flags selecting which parts of a stored view are applied; default(ApplyViewParams) has
        /// every flag false.
        /// </summary>
        public struct ApplyViewParams
        {
            public bool applyCamera;
            public bool applySectionCut;
            public bool applyVisualOperations;
            public bool cameraAppliedImmediately;

            /// <summary>
            /// This constructor always enables camera and section cut; only immediacy and visual
            /// operations are chosen.
            /// </summary>
            public ApplyViewParams(bool cameraAppliedImmediately, bool applyVisualOperations)
            {
                applyCamera = true;
                applySectionCut = true;
                this.applyVisualOperations = applyVisualOperations;
                this.cameraAppliedImmediately = cameraAppliedImmediately;
            }

            /// <summary>
            /// Enables all three parts; the camera is animated unless cameraAppliedImmediately is
            /// passed as true.
            /// </summary>
            static public ApplyViewParams ApplyAll(bool cameraAppliedImmediately = false)
            {
                return new ApplyViewParams
                {
                    applyCamera = true,
                    applySectionCut = true,
                    applyVisualOperations = true,
                    cameraAppliedImmediately = cameraAppliedImmediately
                };
            }

            override public string ToString()
            {
                return $"applyCamera: {applyCamera}, applySectionCut: {applySectionCut}, applyVisualOperations: {applyVisualOperations}, cameraAppliedImmediately: {cameraAppliedImmediately}";
            }
        }
        #endregion

        /// <summary>
        /// Adds a View-subtype folder with the given path to the project and wraps it in a
        /// FakeCatalogNode; null for a null or empty path or without a loaded project.
        /// </summary>
        internal override FakeCatalogNode CreateFakeFolderNode(List<string> fullPath)
        {
            if (fullPath == null || fullPath.Count == 0)
            {
                return null;
            }
            var project = LoadedProject.Instance;

            if (project == null)
            {
                return null;
            }

            var folder = project.AddFolder(fullPath, Folder.SubTypeEnum.View);

            return Build(DocumentNodeTypeEnum.FakeCatalog, folder) as FakeCatalogNode;
        }


        /// <summary>
        /// Node factory used by the base class; without a title or document only a root can be
        /// built, and other types throw NotImplementedException.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.Root: return new ViewpointRootNode();
                default: throw new NotImplementedException();
            }
        }
        /// <summary>
        /// With a title, root and catalog nodes are built; catalogs get the given title.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, string title)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.Root: return new ViewpointRootNode();
                case DocumentNodeTypeEnum.Catalog: return new ViewpointCatalogNode(title);
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// With a document, fake catalog nodes wrap folders and item nodes wrap views; other types
        /// throw NotImplementedException.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, IDocument rawData)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.FakeCatalog: return new FakeCatalogNode(rawData);
                case DocumentNodeTypeEnum.Item: return new ViewpointNode(rawData);
                default: throw new NotImplementedException();
            }
        }
    }
}
