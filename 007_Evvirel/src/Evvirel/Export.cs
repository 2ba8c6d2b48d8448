/*
 * Exports the active design and its reference attachments into a vimexp project, one scene part
 * per DGN file, model, attachment and point cloud. DoExport drives a run: the constructor records
 * options and the selection, Init opens the project with a file scene and the root model scene
 * under it, Start sizes the progress bar and walks the attachment tree, and Close finishes all
 * scenes and commits. Static state tracks the current scene, a stack of open scenes that mirrors
 * the recursion, all scenes by document id, and a stack of path names for merge data; each scene
 * push is undone by one PopScene.
 */
using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using PellaTia;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ralveto;
using ralveto.Utility;
using vim;
using vimexp;
using static vimexp.Project;
using Project = vimexp.Project;
using static Bentley.MstnPlatformNET.InteropServices.Utilities;

namespace Evvirel
{
    internal class Export
    {
        /// <summary>
        /// Options of the current run, set by the constructor and read statically by
        /// isElementSelected, ExportGridsAndLevels and ExportHierarchy.
        /// </summary>
        public static ExportArgs exportArgs;
        /// <summary>
        /// Triangulation quality copied from the export parameters in Init.
        /// </summary>
        public static ExportParams.TriangQual m_triangulQual;
        /// <summary>
        /// Opened in Init; receives every scene part and is committed by Close.
        /// </summary>
        private vimexp.Project project;

        /// <summary>
        /// Names of the file, model and attachment levels from the root down to the scene being
        /// built; merge data for each new scene is derived from it, and PopScene removes one entry
        /// per scene.
        /// </summary>
        private Stack<string> _currentItemPath = new Stack<string>();

        private DgnModel m_model;

        public static ViewInformation m_view_info;
        /// <summary>
        /// Every scene created in this run, keyed by document id; a repeated id marks an attachment
        /// as an instance of an already exported model, and Close finishes all entries.
        /// </summary>
        private static Dictionary<string, BentleyScene> m_scenes;
        /// <summary>
        /// Keys of models already counted by GetElementsContInProject, so each model adds to the
        /// progress total once.
        /// </summary>
        private static List<String> m_logic_scenes_names;

        /// <summary>
        /// Scenes currently open along the recursion, root at the bottom; AddAttachmentAsScene
        /// scans it to detect reference loops and PopScene returns its new top.
        /// </summary>
        private static Stack<BentleyScene> m_scenePartsStack;

        public static DgnModelRef CurrentModelRef { get; private set; }

        /// <summary>
        /// Scene receiving elements; reassigned on every push and from each PopScene result.
        /// </summary>
        private static BentleyScene CurrentScenePart { get; set; }

        /// <summary>
        /// Entity exporter created through the project callback in Init; the attribute exporter
        /// lambdas read this field when they are invoked.
        /// </summary>
        private BentleyEntityExport nodesEntities;
        /// <summary>
        /// Progress bar of the run, set by DoExport and handed to each BentleyScene.
        /// </summary>
        private static ProgressBar pb;
        public static Export instance;
        /// <summary>
        /// DGN file path mapped to the ids of selected elements in that file; filled only when
        /// only_selected is set.
        /// </summary>
        public static Dictionary<string, List<ElementId>> selectedElements;

        /// <summary>
        /// Set by Init from the host executable's name; gates ExportGridsAndLevels.
        /// </summary>
        public static bool isOpenBuilding;

        /// <summary>
        /// Document id mapped to the ExternalUuid of the first scene part made for it; instance
        /// scene parts for attachments pass that uuid.
        /// </summary>
        public static Dictionary<string, string> evvirelSceneIdByDocId;

        /// <summary>
        /// Native query on a point cloud element ref; isPointCloudExist treats a return of 0 as
        /// present.
        /// </summary>
        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int iSPointCloudFileExist(IntPtr elementRef);

        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetLevelId(IntPtr elementRef);

        /// <summary>
        /// Result of AddAttachmentAsScene that decides how ExportHierarchy treats an attachment:
        /// EXPORT exports its elements, SKIP_AND_CHECK_CHILD only walks its children because the
        /// model was already exported, and DONT_EXPORT and ERROR make ExportHierarchy neither
        /// recurse into nor pop it.
        /// </summary>
        private enum ExpLinkCode
        {
            DONT_EXPORT,
            EXPORT,
            SKIP_AND_CHECK_CHILD,
            ERROR,
        }

    /// <summary>
    /// Records the options, resets the document id map and publishes the instance; when only
    /// selected elements are exported, it snapshots the selection set grouped by DGN file.
    /// </summary>
    private Export(ExportArgs export_args)
        {
            Export.exportArgs = export_args;
            evvirelSceneIdByDocId = new Dictionary<string, string>();

            instance = this;
            if (export_args.only_selected)
            {
                selectedElements = new Dictionary<string, List<ElementId>>();
                DgnModelRef currentModelRef = null;
                // Walks selection indices 0 to NumSelected-1; GetElement fills both the element
                // and the model ref it lives in, and its status is not checked.
                for (uint i = SelectionSetManager.NumSelected(), j = 0; j < i; ++j)
                {
                    Element element = null;
                    List<ElementId> listValue = null;
                    StatusInt status = SelectionSetManager.GetElement(j, ref element, ref currentModelRef);


                    // Grouping is by file path, so selected elements from different models of one
                    // file share a single list.
                    string dgnFileName = currentModelRef.GetDgnFile().GetFileName();
                    if(!selectedElements.TryGetValue(dgnFileName, out listValue))
                    {
                        listValue = new List<ElementId>();
                    }
                    listValue.Add(element.ElementId);
                    selectedElements[dgnFileName] = listValue;
                }
            }
        }

        /// <summary>
        /// Builds the project and the first two scenes in a fixed order: the project must exist
        /// before any scene part is created, and the path stack must hold the file name before the
        /// file scene and the model name before the model scene, because merge data is read from
        /// it.
        /// </summary>
        private void Init(ExportParams exportParams)
        {
            m_model = Session.Instance.GetActiveDgnModel();
            m_triangulQual = exportParams.Triangulation_Quality;
            _currentItemPath = new Stack<string>();
            m_scenes = new Dictionary<string, BentleyScene>();
            m_scenePartsStack = new Stack<BentleyScene>();


            BentleyUnitInfo unit_info = BentleyUnitInfo.Create(m_model);

            // documentName is the full path, modelName only its file name part.
            string documentName = ((DgnModelRef)m_model).GetDgnFile().GetFileName();
            string modelName = System.IO.Path.GetFileName(((DgnModelRef)m_model).GetDgnFile().GetFileName());
            // Holds the host executable's file name without extension, used for the authoring tool
            // string and the product check below.
            var exeDirectory = System.IO.Path.GetFileNameWithoutExtension(ComApp.FullName);

            isOpenBuilding = exeDirectory == "OpenBuildingsDesigner";

            var project_context = new Project.ExportContext
            {
                AuthoringToolName = String.Format("{0} : {1}", exeDirectory, ComApp.Version),
                CadModelFilePath = documentName,
                CadModelName = modelName,
                ExportArgs = exportArgs
            };

            
            // The callback stores the entity exporter the project creates, which the attribute
            // exporters of every scene rely on.
            project = Project.OpenProject(project_context, (EntityStorage storage) => nodesEntities = BentleyEntityExport.Create(storage), new MicroStationLinkMergerFactory());

            // Id of the root model: the hash of its file stem plus model id.
            string mainSceneId = GetDocId(m_model, null);
            _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(new DGNPair(((DgnModelRef)m_model).GetDgnFile())));
            // The file-level scene becomes CurrentScenePart, so the model scene created below is
            // nested under its node.
            CreateFakeScene(((DgnModelRef)m_model).GetDgnFile());

            var xform = vim.Transform_d.CreateIdentity();
            var globalOrigin = ((DgnModelRef)m_model).GetModelInfo().GlobalOrigin;
            var scale = unit_info.Scale;
            // Storage units per meter times the unit scale; the origin is divided by it.
            var unitsPerMeter = ((DgnModelRef)((DgnModelRef)m_model).GetDgnModel()).GetModelInfo().UorPerStorage * scale;
            // Shifts by the negated global origin in X and Y and keeps the sign of Z; for example
            // an origin of (1000, 2000, 0) with 10000 units per meter gives (-0.1, -0.2, 0).
            xform.Orig = new Vector3d(-globalOrigin.X, -globalOrigin.Y, globalOrigin.Z) / unitsPerMeter;

            var sceneName = GetSceneName(m_model, null);
            _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(new DGNPair(m_model, null)));
            var sup = MicroStationLinkMerger.GetLeafModelMergeData(new DGNPair(m_model), _currentItemPath, false);

            var scenePart = project.CreateScenePart(mainSceneId, sceneName, CurrentScenePart?.Node, xform, sceneName, sup, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, m_model)));
            CurrentScenePart = new BentleyScene(scenePart, sceneName, mainSceneId, pb, m_model);

            // Add throws on a duplicate id; the map was recreated by the constructor, so only the
            // file scene id precedes this one.
            evvirelSceneIdByDocId.Add(mainSceneId, scenePart.ExternalUuid);
            // The open stack is now file scene then model scene; Start pops the model scene and
            // Close pops the file scene.
            PushScene(CurrentScenePart, mainSceneId);
        }

        /// <summary>
        /// Creates a scene part for the DGN file itself with an identity transform, parented to
        /// whatever CurrentScenePart holds, makes it current and pushes it; its id hashes only the
        /// file stem, so it differs from the ids of the file's models, which append the model id.
        /// </summary>
        private void CreateFakeScene(DgnFile dgnFile)
        {
            string sceneName = System.IO.Path.GetFileName(dgnFile.GetFileName());
            var mainSceneId = GetDocId(dgnFile);
            var sup = MicroStationLinkMerger.GetLeafModelMergeData(new DGNPair(dgnFile), _currentItemPath, false);

            var scenePart = project.CreateScenePart(mainSceneId, sceneName, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(), sceneName, sup, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, ((DgnModelRef)m_model).GetDgnFile())));
            CurrentScenePart = new BentleyScene(scenePart, sceneName, mainSceneId, pb, m_model);
            evvirelSceneIdByDocId.Add(mainSceneId, scenePart.ExternalUuid);

            PushScene(CurrentScenePart, mainSceneId);
        }

        public BentleyScene GetCurrentScene()
        {
            return CurrentScenePart;
        }

        /// <summary>
        /// Pushes and registers CurrentScenePart under docId, so callers set CurrentScenePart to
        /// the new scene first; m_scenes.Add throws if the id is already registered.
        /// </summary>
        public void PushScene(BentleyScene scene, string docId)
        {
            m_scenePartsStack.Push(CurrentScenePart);
            m_scenes.Add(docId, CurrentScenePart);
        }

        /// <summary>
        /// Undoes one push: drops a path name, finishes and closes the current scene, pops it from
        /// the open stack and ends the current entity; returns the parent scene, or null when the
        /// stack is empty, which callers assign to CurrentScenePart.
        /// </summary>
        public BentleyScene PopScene()
        {
            if (_currentItemPath.Count > 0)
                _currentItemPath.Pop();
            // When CurrentScenePart is null the open stack is left unchanged, but DoneEntity still
            // runs.
            if (CurrentScenePart != null)
            {
                CurrentScenePart.Done();
                CurrentScenePart.Close(false);
                m_scenePartsStack.Pop();
            }
            project.nodesEntities.DoneEntity();
            return m_scenePartsStack.Count == 0
               ? null : m_scenePartsStack.Peek();
        }

        public static String GetDgnFileName(DgnFile dgnFile)
        {
            return System.IO.Path.GetFileName(dgnFile.GetFileName());
        }

        /// <summary>
        /// Display name from the model name, the file name and the attachment's logical name when
        /// it is not blank; for model "Default" in site.dgn with no attachment the formatted text
        /// is "Default site.dgn " before PathHelper.SanitizeFileName.
        /// </summary>
        public static String GetSceneName(DgnModel model, DgnAttachment attach = null)
        {
            string file_path = model.GetDgnFile().GetFileName();
            ModelInfo model_info = model.GetModelInfo();
            String modelId = model.GetModelId().ToString();

            string sanitized_file_path = string.Concat(file_path.Split(System.IO.Path.GetInvalidPathChars()));
            string attach_model_name = attach?.AttachModelName;
            string attach_logical_name = (attach != null && !String.IsNullOrWhiteSpace(attach.LogicalName)) ? attach.LogicalName : null;

            string name = string.Format("{0} {1} {2}",
                model_info.Name, // Original model name.
                System.IO.Path.GetFileName(sanitized_file_path), // File path.
                attach_logical_name);

            return PathHelper.SanitizeFileName(name);
        }

        /// <summary>
        /// Returns true for every element unless only_selected is set; then the element must be in
        /// the list kept for its file, matched by ElementId with a linear scan.
        /// </summary>
        public static bool isElementSelected(Element element)
        {
            if (!exportArgs.only_selected)
                return true;

            List<ElementId> eIds = null;
            if (selectedElements.TryGetValue(element.DgnModelRef.GetDgnFile().GetFileName(), out eIds))
            {
                if (eIds.Contains(element.ElementId))
                    return true;
            }

            return false;
        }

        public static bool isPointCloudExist(PointCloudQuery pq)
        {
            if (iSPointCloudFileExist(pq.GetNativeElementRef()) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Names the point cloud scene after the file name in its description, or after the model's
        /// DGN file when the description is empty; description "D:\scans\site.pod" gives
        /// "PointCloudsForModel site.pod", so clouds with the same description file name share one
        /// id.
        /// </summary>
        public static String GetPointCloudSceneName(DgnModel model, PointCloudQuery pq)
        {
            if (string.IsNullOrEmpty(pq.Description))
                return string.Format("PointCloudsForModel {0}", System.IO.Path.GetFileName(model.GetDgnFile().GetFileName()));

            return string.Format("PointCloudsForModel {0}", System.IO.Path.GetFileName(pq.Description));

        }
        /// <summary>
        /// Hashes the sanitized file stem plus model id; the attachment is not part of the key, so
        /// every attachment of the same model yields the same id, which AddAttachmentAsScene treats
        /// as an instance. For site.dgn and model id 0 the hashed string is "site0".
        /// </summary>
        private string GetDocId(DgnModel model, DgnAttachment attach)
        {
            string file_path = model.GetDgnFile().GetFileName();
            var modelName = System.IO.Path.GetFileNameWithoutExtension(PathHelper.SanitizeFileName(file_path)) + model.GetModelId().ToString();
            vim.Hash.State64 md5 = Hash.Reset();
            md5.Update(modelName);
            // The id comes from Hash.Long over the string; the md5 state above does not feed it.
            return Hash.Long(modelName).ToString();
        }

        /// <summary>
        /// File-level id from the stem alone, "site" for site.dgn.
        /// </summary>
        private string GetDocId(DgnFile dgnFile)
        {
            string file_path = dgnFile.GetFileName();
            var modelName = System.IO.Path.GetFileNameWithoutExtension(PathHelper.SanitizeFileName(file_path));
            vim.Hash.State64 md5 = Hash.Reset();
            md5.Update(modelName);
            return Hash.Long(modelName).ToString();
        }

        /// <summary>
        /// Runs one export: construction, Init, view points and sheet planes, the hierarchy walk,
        /// thumbnail and sheets, then waiting for previews and Close. Exceptions are logged and
        /// rethrown while the finally block still closes the project; isCanceled stays false when
        /// an exception escapes, so that path waits for previews and closes without cancel.
        /// </summary>
        static public void DoExport(ExportArgs export_args, ProgressBar _exportProgress)
        {

            pb = _exportProgress;
            bool isCanceled = false;
            using (new ralveto.Utils.LogStopwatch("DoExport"))
            {
                // The constructor must run before Init: it sets exportArgs, which Init puts into
                // the project context.
                var prog = new Export(export_args);
                try
                {
                    prog.Init(export_args.export_params);

                    var export_context = new List<SViewPoint5Import>();

                    // Collects view points into export_context; the returned view supplies the
                    // root model for the walk.
                    var view_info = ViewPoints.ExportViewPoints(export_args.export_params, export_context, 0);
                    VSHEETS sheetsExp = new VSHEETS(prog.project);

                    if (export_args.export_params.model3d)
                        ViewPoints.UpdateVSHEETS(sheetsExp, export_context);

                    // Start walks from the view's root model, or from the active model when there
                    // is no view; the scenes made in Init stay based on the active model.
                    prog.m_model = view_info?.GetRootModel(false) ?? Session.Instance.GetActiveDgnModel();

                    prog.Start(view_info);
                    // Cancellation is sampled once after the walk; thumbnail, sheets and plane
                    // assignment are skipped when canceled.
                    isCanceled = pb.isCanceled;
                    if (!isCanceled)
                        Utils.CreateThumbnail(prog.project);

                    if (export_args.export_params.sheets && !isCanceled)
                    {
                        BenlteySheets bs = new BenlteySheets(pb);
                        bs.ExportSheets(sheetsExp, export_args.export_params);
                    }

                    if (!isCanceled)
                        prog.project.planesExp = sheetsExp;
                }
                catch (Exception ex)
                {
                    Log.Write("Exception occured during the export: {0}", ex.ToString());
                    throw;
                }
                finally
                {
                    if ( !isCanceled && pb != null)
                        Export.Previews_WaitUntilFinished(pb);

                    // Runs even after an exception and receives the cancel state, which selects
                    // cleanup or commit.
                    prog.Close(isCanceled);
                }
            }
        }

        /// <summary>
        /// Blocks until the preview service reports completion, unless the run was already
        /// canceled.
        /// </summary>
        public static void Previews_WaitUntilFinished(ProgressBar pb)
        {
            {
                if (pb.isCanceled)
                    return;

                bool finished = false;
                Thread.Sleep(500);

                AppCadMasterClient cadMaster = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                // The callback sets finished; the flag is captured by the lambda and polled below.
                cadMaster.CmdWaitPreview(
                   () =>
                   {
                       finished = true;
                   });

                // Polls once a second, stepping the progress bar by 0 with the waiting message;
                // cancellation is not checked inside this loop.
                while (!finished)
                {
                    Thread.Sleep(1000);
                    pb.Step(0, Resources.WaitingForThumbnails);
                }
            }
        }

        /// <summary>
        /// Recursively totals graphic elements plus one per model over all displayed attachments,
        /// to size the progress bar. A model is counted once per key: its hash code when the
        /// logical name is empty, otherwise model name plus logical name. For a root of 100
        /// graphics with one displayed attachment of 40 the total is 100+1+40+1 = 142.
        /// </summary>
        public uint GetElementsContInProject(uint element_count, DgnModel model, string logic_name)
        {
            // Only the outermost call passes 0: each visited model adds at least 1, so nested
            // calls never reset the list.
            if (element_count == 0)
                m_logic_scenes_names = new List<String>();

            try
            {
                var model_name = String.IsNullOrEmpty(logic_name) ? model.GetHashCode().ToString() : model.ModelName + logic_name;

                if (m_logic_scenes_names.Contains(model_name))
                {
                    return element_count;
                }

                // Loads attachments so GetDgnAttachments below returns them; the status is not
                // checked.
                var stat = ((DgnModelRef)model).ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));

                m_logic_scenes_names.Add(model_name);

                element_count += model.GetElementCount(DgnModelSections.GraphicElements);

           

                element_count += 1;
              
                var attachs = ((DgnModelRef)model).GetDgnAttachments();

                // Attachments without a loaded model or not displayed are skipped, as
                // AddAttachmentAsScene also does.
                foreach (var attach in attachs)
                {
                    if (((DgnModelRef)attach).GetDgnModel() == null || !attach.IsDisplayed)
                    {
                        continue;
                    }

                    element_count = GetElementsContInProject(element_count, ((DgnModelRef)attach).GetDgnModel(), attach.LogicalName);
                }

            }
            catch (Exception ex)
            {
                // Errors end the count for this model; the partial total is returned and the
                // export continues.
                Log.Write(String.Format("On GetElementsContInProject exception occurred: {0}", ex));
            }
            return element_count;
        }

        /// <summary>
        /// Only for the building host and 3D export: stores levels and grids on the current scene's
        /// entity, which is the root model scene when Start calls this.
        /// </summary>
        private void ExportGridsAndLevels()
        {
            if (!isOpenBuilding || !exportArgs.export_params.model3d)
                return;

            Grids obGrids = new Grids(BentleyUnitInfo.Create(m_model));

            Floors obLevels = new Floors(BentleyUnitInfo.Create(m_model));

            CurrentScenePart.GetSceneEntity().StoreLevels(CurrentScenePart.SceneName, obLevels.vimLevels, obGrids.vimGrids);

            if (!CurrentScenePart.IsSceneHasMeshes && (obGrids.vimGrids.grids.Count > 0 || obLevels.vimLevels.levels.Count > 0))
            {
                Log.Write("Scene " + CurrentScenePart.SceneName + " is empty, but has grids. Add fake object to the scene");
                CurrentScenePart.CreateFakeObject();
            }
        }

        /// <summary>
        /// Sets the progress maximum from the element count, walks the hierarchy from m_model with
        /// EXPORT, adds grids and levels, then pops the root model scene so the file scene becomes
        /// current.
        /// </summary>
        private void Start(ViewInformation view_info)
        {
            pb.SetInfo("Counting elements in the model", true);
            pb.Maximum = (int)GetElementsContInProject(0, m_model, null);

            // Clears the names collected by the count.
            m_logic_scenes_names = new List<String>();

            ExportHierarchy(m_model, true, view_info, ExpLinkCode.EXPORT, pb);

            ExportGridsAndLevels();

            CurrentScenePart = PopScene();
        }

        public static BentleyScene GetScene()
        {
            return CurrentScenePart;
        }

        /// <summary>
        /// Depth-first walk of one model ref: exports its point clouds and, for EXPORT, its
        /// elements into CurrentScenePart, then for each attachment pushes a scene through
        /// AddAttachmentAsScene, recurses and pops it. Attachments returning DONT_EXPORT or ERROR
        /// are neither walked nor popped, so each recursion is paired with exactly one PopScene.
        /// </summary>
        void ExportHierarchy(DgnModelRef model, bool isExportNested, ViewInformation view_info, ExpLinkCode exp_link_code, ProgressBar pb)
        {
            m_view_info = view_info;
            CurrentModelRef = model;

            // Null or non-normal models return before any export; the caller still pops the scene
            // it pushed for them.
            if (model == null || model.ModelType != DgnModelType.Normal)
                return;

            // Make sure DgnAttachments are properly loaded.
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(false, false, false));

            {
                // Fill state is read from m_model, the root model, so the same check governs every
                // level of the walk.
                var fillLevel = m_model.IsFilled(Bentley.DgnPlatformNET.DgnModelSections.All);
                bool isModelFilled = ((fillLevel & Bentley.DgnPlatformNET.DgnModel.DgnFillLevel.GraphicElementsLoaded) != 0 ||
                                     (fillLevel & Bentley.DgnPlatformNET.DgnModel.DgnFillLevel.ModelRangeCalculated) != 0);
                if (isModelFilled && exportArgs.export_params.point_cloud && exportArgs.export_params.model3d)
                    ExportModelAsPointCloud(model.GetDgnModel());

                // SKIP_AND_CHECK_CHILD arrives here with a model already exported elsewhere, so
                // its elements are not exported again.
                if (isModelFilled && exportArgs.export_params.model3d && exp_link_code == ExpLinkCode.EXPORT)
                {
                    view_info?.EnsureLevelMaskCoverage();

                    CurrentScenePart.ExportElements(model.GetDgnModel(), model.GetLevelCache());
                }

                // Nested attachments are followed only when requested; for attachments this is
                // NestDepth != 0.
                if (!isExportNested)
                    return;

                var attachs = model.GetDgnAttachments();

                foreach (var attach in attachs)
                {
                    // Cancel stops the walk before another scene is pushed; scenes still open are
                    // popped by the callers' loops, Start and Close.
                    if (pb.isCanceled) return;

                    ExpLinkCode ret = AddAttachmentAsScene(attach);

                    if (ret != ExpLinkCode.EXPORT && ret != ExpLinkCode.SKIP_AND_CHECK_CHILD)
                        continue;

                    ExportHierarchy(attach, attach.NestDepth != 0, view_info, ret, pb);
                    CurrentScenePart = PopScene();
                }
            }
        }

        /// <summary>
        /// Gives each existing point cloud in the model its own scene part, keyed by a hash of its
        /// scene name, and exports the cloud into it. A name seen before produces only an instance
        /// scene part under the current node, with no new BentleyScene.
        /// </summary>
        private void ExportModelAsPointCloud(DgnModel model)
        {
            var pointClouds = from e in model.GetGraphicElements() where e is PointCloudElement select e;
            foreach (var pc in pointClouds)
            {
                PointCloudQuery pq = PointCloudQuery.GetAsPointCloudQuery(pc);
                var pair = new DGNPair(model, null, pq);
                if (pq != null && isPointCloudExist(pq))
                {
                    var scenePartName = GetPointCloudSceneName(pq.DgnModel, pq);
                    vim.Hash.Reset().Update(scenePartName);
                    var mainSceneId = Hash.Long(scenePartName).ToString();
                    var xform = vim.Transform_d.CreateIdentity();

                    // Known id: if that scene is open on the stack the method returns, otherwise
                    // an instance part is created; either return leaves the method, so later point
                    // clouds in this model are not visited.
                    if (m_scenes.ContainsKey(mainSceneId))
                    {
                        foreach (var scene in m_scenePartsStack)
                        {
                            if (scene.m_docId == mainSceneId)
                                return;
                        }

                        _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                        var mergeData = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);

                        var sceneId = project.CreateScenePart(mainSceneId, scenePartName, CurrentScenePart?.Node, xform, scenePartName, mergeData, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq)));
                        // No BentleyScene was pushed here, so the entity and the path entry are
                        // closed directly instead of through PopScene.
                        project.nodesEntities.DoneEntity();
                        _currentItemPath.Pop();
                        return;
                    }

                    _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                    var sup = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);

                    if(sup == null)
                    {
                        Log.Write("MergeData is null for PointCloud isn't Found:  " + scenePartName);
                    }
                    var scenePart = project.CreateScenePart(mainSceneId, scenePartName, CurrentScenePart?.Node, xform, scenePartName, sup, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq)));
                    evvirelSceneIdByDocId.Add(mainSceneId, scenePart.ExternalUuid);
                    CurrentScenePart = new BentleyScene(scenePart, scenePartName, mainSceneId, pb, pq.DgnModel);
                    PushScene(CurrentScenePart, mainSceneId);

                    Log.Write("Getting attach file attached file: {0}", scenePartName);

                    if (exportArgs.export_params.model3d)
                        CurrentScenePart.ExportPointCloudElement(pq);

                    // Pops the point cloud scene right away, returning to the model's scene before
                    // the next cloud.
                    CurrentScenePart = PopScene();
                }
            }
        }

        /// <summary>
        /// Decides how an attachment enters the hierarchy and pushes its scene. Unloaded or hidden
        /// attachments, and nested ones flagged not to display as nested, get DONT_EXPORT. An id
        /// already open on the stack means the references lead back to an ancestor and gives ERROR.
        /// A known id gets an instance scene part reusing the first part's uuid and the existing
        /// BentleyScene, returning SKIP_AND_CHECK_CHILD; a new id gets a fresh scene and EXPORT.
        /// </summary>
        ExpLinkCode AddAttachmentAsScene(DgnAttachment attach)
        {
            vim.CadModelMergeData leaf;
            try
            {
                DgnModel att_model = attach.GetDgnModel();
                if (att_model == null || !attach.IsDisplayed ||
                    (attach.DoNotDisplayAsNested && attach.GetParentDgnAttachment() != null))
                    return ExpLinkCode.DONT_EXPORT;

                leaf = null;

                // Loads all sections before naming and transforming the model.
                att_model.FillSections(DgnModelSections.All);
                string sceneName = GetSceneName(att_model, attach);
                string mainSceneId = GetDocId(att_model, attach);

                // Transform to the parent, converted for the vim scene; it places the part
                // relative to CurrentScenePart's node.
                attach.GetTransformToParent(out var attachTransf, false);
                vim.Transform_d xform = Utils.BentleyToVIMTransform(attachTransf, att_model);

                var pair = new DGNPair(att_model, attach);
                if (m_scenes.ContainsKey(mainSceneId))
                {
                    Log.Write("Scene {0} is instance", sceneName);

                    foreach (var scene in m_scenePartsStack)
                    {
                        if (scene.m_docId == mainSceneId)
                        {
                            Log.Write("Possible link loop!: {0}", sceneName);
                            return ExpLinkCode.ERROR;
                        }
                    }

                    // The uuid recorded for the first part of this id is passed to CreateScenePart
                    // so the instance refers to it.
                    evvirelSceneIdByDocId.TryGetValue(mainSceneId, out string existingSceneUuid);

                    _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                    leaf = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);

                    if(leaf == null)
                    {
                        Log.Write("MergeData is null for attach logic name  " + attach.LogicalName);
                    }
                    var scenePart = project.CreateScenePart(mainSceneId, sceneName, CurrentScenePart?.Node, xform, sceneName, leaf, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach)), false, null, existingSceneUuid);
                    // The existing scene goes on the open stack only, since m_scenes already holds
                    // the id; PopScene will still Done and Close it when this attachment is
                    // finished.
                    CurrentScenePart = m_scenes[mainSceneId];

                    m_scenePartsStack.Push(CurrentScenePart);

                    return ExpLinkCode.SKIP_AND_CHECK_CHILD;
                }

                _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                leaf = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);
                
                if(leaf == null)
                {
                    Log.Write("MergeData is null for attach logic name  " + attach.LogicalName);
                }
                
                var newScenePart = project.CreateScenePart(mainSceneId, sceneName, CurrentScenePart?.Node, xform, sceneName, leaf, new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach)));
                evvirelSceneIdByDocId.Add(mainSceneId, newScenePart.ExternalUuid);
                CurrentScenePart = new BentleyScene(newScenePart, sceneName, mainSceneId, pb, att_model);
                PushScene(CurrentScenePart, mainSceneId);

                Log.Write("Getting attach file attached file: " + sceneName);
            }
            catch (Exception ex)
            {
                // Any failure yields ERROR, so ExportHierarchy neither recurses into nor pops this
                // attachment.
                Log.Write(String.Format("On AddAttachmentAsScene exception occurred: {0}", ex));
                return ExpLinkCode.ERROR;
            }

            return ExpLinkCode.EXPORT;
        }

        /// <summary>
        /// Pops the remaining file-level scene, then finishes and closes every scene in m_scenes
        /// with the cancel flag, and finally closes the project with the commit progress handler
        /// attached. An exception from the scenes stops that loop and is kept as the result, taking
        /// precedence over the project's own result.
        /// </summary>
        public ResultInfo Close(bool cancel)
        {
            PopScene();

            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
            {
                ResultInfo res = new ResultInfo();

                try
                {
                    foreach (KeyValuePair<string, BentleyScene> entry in m_scenes)
                    {
                        entry.Value.Done();
                        entry.Value.Close(cancel);
                    }
                }
                catch (Exception ex)
                {
                    // Store exception to get back to calling code later.
                    res = new ResultInfo(Result.Failure, ex.Message);
                }

                if(pb != null)
                {
                    // The handler is attached only around project.Close and removed after it.
                    project.OnProgress += pb.updateCommitSceneMsg;
                    pb.SetInfo(Resources.CommittingScenes);
                }

                ResultInfo result = project.Close();

                if (res.IsOk && !result.IsOk)
                    res = result;

                if (pb != null)
                    project.OnProgress -= pb.updateCommitSceneMsg;

                return res;
            }
        }

    }
}
