/*
 * Builds a 3D scene from a Revit view by implementing the Revit API IExportContext callbacks.
 * Revit calls Start, OnViewBegin and then nested begin/end pairs for elements, instances and
 * links. Material, face, polymesh and RPC callbacks arrive between those pairs. Each begin pushes
 * an ElementInfo onto _elementStack. Materials, faces and polymeshes add geometry to the MeshData
 * of the top entry, and the matching end pops it and passes it to FinishElement, which stores
 * meshes and node data in the current scene. DocumentStack holds the current document and scene
 * across links. Static properties expose the progress bar and tree flags to helpers that have no
 * instance.
 */
using amazon.lib;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using vim;
using vimexp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static amazon.lib.Log;

namespace GarveNia
{
    /// <summary>
    /// One instance serves one export run. The constructor also writes the static TreeFlags,
    /// WriteSubMeshAsNode and progress settings, so static helpers see the values of the most
    /// recently constructed instance.
    /// </summary>
    public class Export : IExportContext, IDisposable
    {
        /// <summary>
        /// Upper bound on UV0 entries in one open mesh. OnPolymesh counts 6 entries per facet, 3
        /// vertices with 2 coordinates each. A mesh already holding 134,000,000 entries plus
        /// 100,000 facets (600,000 entries) gives 134,600,000, which is over the cap, so the open
        /// mesh is closed first.
        /// </summary>
        private const int MaxUvCount = 134_217_728;
        /// <summary>
        /// Holds one entry per open element or instance callback. Begin handlers push before any
        /// skip decision so that end handlers can pop unconditionally. OnMaterial, OnFaceBegin,
        /// OnPolymesh and OnRPC write into the entry on top.
        /// </summary>
        private readonly Stack<ElementInfo> _elementStack = new();
        /// <summary>
        /// Elements that have seen a second mesh-less child instance. It blocks NoMeshInstanceId
        /// from being set again, and OnElementEnd removes the element when it ends.
        /// </summary>
        private readonly HashSet<ElementInfo> _multiNoMeshParents = new();
        private readonly HashSet<Type> _dbgElemTypes = new();
        /// <summary>
        /// Starts every BinLevels parameter at zero. GetElementLevel increments a counter each time
        /// an element carries that parameter, and PrintElementLevelsStats reports the counts.
        /// </summary>
        private readonly Dictionary<BuiltInParameter, int> _binLevelsMap = BinLevels.ToDictionary(k => k, s => 0);
        /// <summary>
        /// Ids allowed by SelectionTest. An empty set means every element passes.
        /// </summary>
        private readonly HashSet<ElementId> _selection = null;
        private readonly ExportArgs _exportArgs;
        private readonly Document _baseDocument;
        private readonly vimexp.Project _project;
        /// <summary>
        /// Share of the progress bar given to scene traversal. It multiplies the current/total
        /// element ratio in OnElementBegin.
        /// </summary>
        private readonly float _sceneProgressScale;
        /// <summary>
        /// Filter text from settings that SelectionTest applies before the selection check.
        /// </summary>
        private readonly string _dbgObjFilter;
        /// <summary>
        /// Document and transform of the link whose push DocumentStack refused. OnLinkEnd matches
        /// against it so it does not pop a document that was never pushed.
        /// </summary>
        private KeyValuePair<Document, Transform> _currentSkipLink;
        private ElementInfo.Flags _logFlags = default;
        /// <summary>
        /// Created once in the first OnViewBegin with references enabled and the active view set.
        /// It is then reused for every get_Geometry call, so the geometry follows that view's
        /// detail level.
        /// </summary>
        private Options _geomOption;
        /// <summary>
        /// Counted on every OnPolymesh call and printed together with _numMaterials in Finish.
        /// </summary>
        private int _numPolymeshes;
        private int _numMaterials;

        /// <summary>
        /// Rebuilt for each view in OnViewBegin. OnMaterial reads it only when render appearance is
        /// off.
        /// </summary>
        private ColorOverrides _colorOverrides { get; set; }

        /// <summary>
        /// exportArgs must be non-null or ArgumentNullException is thrown. project supplies the
        /// progress scale, and selection is copied into a new HashSet, so both must be non-null
        /// too. An empty selection exports the whole view.
        /// </summary>
        public Export(vimexp.Project project, Document document, IEnumerable<ElementId> selection, ExportArgs exportArgs, Evvirel.ProgressBar progressBar)
        {
            _exportArgs = exportArgs ?? throw new ArgumentNullException(nameof(exportArgs));
            ProgressBar = progressBar;
            _sceneProgressScale = project.progressSettings.tm_3d;

            var swTotal = Stopwatch.StartNew();
            _baseDocument = document;
            _selection = new HashSet<ElementId>(selection);
            _project = project;
            CommonUtils.ReinitUnits();

            _logFlags = (ElementInfo.Flags)GlobalConfig.SettingsInstance.RevitLogFlags;
            // A missing RevitTreeFlags setting falls back to 7. ExpandSelection applies the same
            // default when it reads the setting on its own.
            TreeFlags = (TreeFlags)(GlobalConfig.SettingsInstance.RevitTreeFlags ?? 7);

            // Turned on by either source: the tree flag from global settings or the persistent
            // export option.
            WriteSubMeshAsNode = TreeFlags.HasFlag(GarveNia.TreeFlags.WriteSubmeshAsNode) || (_exportArgs.export_params.persistent_options?.write_submeshes_as_nodes ?? false);
            // Static switch on the scene type, on by default and turned off by the
            // NoDefferedMeshId tree flag. Because it is static, it affects every scene built
            // afterwards.
            vimexp.Scene.DefferedMeshId = !TreeFlags.HasFlag(GarveNia.TreeFlags.NoDefferedMeshId);

            Archvision.WriteLog = _logFlags.HasFlag(ElementInfo.Flags.Rpc);
            using (LogStopwatch.New())
            {
                var logFlags = GlobalConfig.LogFlags;
                if (TreeFlags != default)
                    Write($"treeFlags    : '{TreeFlags}'");
                if (_logFlags != default)
                    Write($"revitlogFlags: '{_logFlags}'");

                // True only when the persistent option is not set and the tree flag is. The log
                // then says the setting came from the global settings file rather than from the
                // export options.
                var setInGlobalSettings = _exportArgs.export_params.persistent_options?.write_submeshes_as_nodes != true
                    && TreeFlags.HasFlag(GarveNia.TreeFlags.WriteSubmeshAsNode);
                Write($"WriteSubMeshAsNode: {WriteSubMeshAsNode} {(setInGlobalSettings ? "(from globalSettings.txt)" : "")}");
                Write($"DefferedMeshId: {vimexp.Scene.DefferedMeshId}");
            }

            _dbgObjFilter = GlobalConfig.SettingsInstance.RevitObjectsFilter;
            // Read statically by FinishElement2, which tags mirrored instances only when this
            // debug log flag is set.
            AddMirroredProps = (_logFlags & ElementInfo.Flags.DbgMirroredObjects) != 0;
        }

        /// <summary>
        /// Static so that FinishElement, ExpandSelection and other static code can read them. Each
        /// constructor call overwrites them.
        /// </summary>
        static internal TreeFlags TreeFlags { get; private set; }
        static internal bool WriteSubMeshAsNode { get; private set; }
        /// <summary>
        /// Alias for WriteSubMeshAsNode. OnInstanceBegin uses it to decide whether nested instances
        /// get their own hierarchy node.
        /// </summary>
        static internal bool ExtendedInstanceHierarchy => WriteSubMeshAsNode;
        /// <summary>
        /// The last IOException seen by CheckIoException. It is kept after the progress bar is
        /// marked cancelled and the exception is rethrown.
        /// </summary>
        static internal System.IO.IOException IoException { get; private set; }

        static BuiltInParameter[] BinLevels { get; }
        static Evvirel.ProgressBar ProgressBar { get; set; }
        static bool AddMirroredProps { get; set; }

        /// <summary>
        /// Calls to this method are removed by the compiler unless DEBUG_LEVEL_STATS is defined.
        /// </summary>
        [Conditional("DEBUG_LEVEL_STATS")]
        void PrintElementLevelsStats()
        {
            using (LogStopwatch.New("printElementLevelsStats"))
            {
                foreach (var p in _binLevelsMap)
                {
                    Write($"{p.Key,-32} : {p.Value}");
                }
            }
        }

        /// <summary>
        /// Updates the progress text and reports whether the user cancelled. With no progress bar
        /// it returns false. OnPolymesh passes it to SplitMesh as a progress and cancel callback.
        /// </summary>
        static internal bool SetProgress(string msg)
        {
            ProgressBar?.SetInfo(msg);
            return ProgressBar?.isCanceled ?? false;
        }

        static internal bool IsCancelled => ProgressBar?.isCanceled ?? false;
        static internal string GetProgressMsg() => ProgressBar?.GetInfo() ?? string.Empty;

        /// <summary>
        /// Adds related ids to selection in place, one level deep: ids added here are not expanded
        /// again. Ids are gathered into two lists first and added after the loop, because adding to
        /// a collection while enumerating it with foreach throws.
        /// </summary>
        static internal void ExpandSelection(Document document, ICollection<ElementId> selection, bool expandLinks)
        {
            var hasInserts = new List<ElementId>();
            var hasDependent = new List<ElementId>();
            // Reads the setting directly instead of the static TreeFlags property, so the result
            // does not depend on an Export having been constructed.
            var dontExpandHostObject = ((TreeFlags)(GlobalConfig.SettingsInstance.RevitTreeFlags ?? 7))
                                                    .HasFlag(GarveNia.TreeFlags.DontExpandHostObject);
            foreach (var id in selection)
            {
                var element = document.GetElement(id);
                if (element is RevitLinkInstance)
                {
                    if (!expandLinks)
                        continue;
                    // Links are expanded only when expandLinks is set and the link document is
                    // loaded. Then every non-type element id of the linked document is added.
                    var linkDoc = ((RevitLinkInstance)element).GetLinkDocument();
                    if (linkDoc is null)
                        continue;
                    var fec = new FilteredElementCollector(linkDoc).WhereElementIsNotElementType();
                    hasInserts.AddRange(fec.ToElementIds());
                }
                else if (element is AssemblyInstance inst)
                {
                    var dependentElements = inst.GetDependentElements(null);
                    if (dependentElements is null)
                        continue;
                    // Dependent elements include the element itself, which is filtered out because
                    // it is already selected.
                    hasDependent.AddRange(dependentElements.Where(elId => elId != element.Id));
                }
                else if (element is FabricationPart fabPart)
                {
                    var dependentElements = fabPart.GetDependentElements(null);
                    if (dependentElements is null)
                        continue;
                    hasDependent.AddRange(dependentElements.Where(elId => elId != element.Id));
                }
                else if (element is FamilyInstance)
                {
                    // FamilyInstance is tested after the assembly and fabrication cases, so only
                    // other family instances reach here. Their nested subcomponents are added.
                    var subcomp = (element as FamilyInstance)?.GetSubComponentIds();
                    if (subcomp is null)
                        continue;
                    hasDependent.AddRange(subcomp);
                }
                else if (element is HostObject)
                {
                    // Host objects such as walls add their dependent family instances, for example
                    // doors and windows, unless the DontExpandHostObject flag is set.
                    if (!dontExpandHostObject)
                    {
                        var ff = new ElementClassFilter(typeof(FamilyInstance));
                        IList<ElementId> inserts = element?.GetDependentElements(ff);
                        if (inserts is not null)
                            hasDependent.AddRange(inserts.Where(elId => elId != element.Id));
                    }
                }
            }

            foreach (var id in hasInserts)
                selection.Add(id);
            foreach (var id in hasDependent)
                selection.Add(id);
        }

        /// <summary>
        /// Returns an empty list when nothing is selected, which the constructor turns into an
        /// empty _selection meaning export everything. Otherwise the UI selection is expanded in
        /// place, links included. For example, a wall with two doors plus two other elements, three
        /// selected, expands to five ids.
        /// </summary>
        public static IEnumerable<ElementId> GetSelection(Document document, Autodesk.Revit.UI.UIDocument uiDocument)
        {
            var curSelectionIds = uiDocument.Selection.GetElementIds();
            if (curSelectionIds is null || curSelectionIds.Count <= 0)
                return new List<ElementId>();
            var selCount = curSelectionIds.Count;
            ExpandSelection(document, curSelectionIds, true);
            Write($"=== export selected {selCount} items{(selCount != curSelectionIds.Count ? $", expands to({curSelectionIds.Count} items" : "")}");
            return curSelectionIds;
        }

        public ResultInfo ResultInfo { get; private set; }

        static bool ProcessGeomInst
            => GlobalConfig.SettingsInstance.ProcessGeomInst;

        static CultureInfo CultureInfo
            => CultureInfo.CurrentCulture;

        /// <summary>
        /// Clears the temporary texture folder before any texture is written and returns true so
        /// the export proceeds.
        /// </summary>
        public bool Start()
        {
            CommonUtils.RemoveTemTextureFolder();
            ProgressBar.Begin(PellaTia.Resources.Export3DSceneStarted);
            return true;
        }

        /// <summary>
        /// Prints mesh statistics, then closes all scenes through DocumentStack. The cancel flag is
        /// passed on, and a failed close is logged but does not throw.
        /// </summary>
        public void Finish()
        {
            PrintNumMeshes();
            var scene = DocumentStack.GetCurrentScene();
            // A scene holding only grids would otherwise have no content. A placeholder object is
            // added so the grids are still written.
            if (_exportArgs.export_params.grids && scene?.IsEmpty == true && scene.HasChildren() && scene.HasGrids)
            {
                Write("grids exists, but no scene content, creating fake obj");
                CommonUtils.CreateFakeObject();
            }

            ResultInfo = DocumentStack.Close(ProgressBar.isCanceled);
            if (!ResultInfo.IsSucceeded)
                WriteError($"DocumentStack.Close {ResultInfo}");

            Write("\nScene export finished: " + DateTime.Now.ToString("F", CultureInfo));
        }

        public bool IsCanceled() => ProgressBar.isCanceled;

        /// <summary>
        /// Order matters here. DocumentStack must be initialised before GetCurrentDocument is used,
        /// and the base document is pushed with an identity transform before color overrides and
        /// geometry options are read from it.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            var noNestedLinkInstancing = _exportArgs.export_params.persistent_options?.rvt_no_nested_link_instancing ?? false;
            DocumentStack.Init(_baseDocument, node.ViewId, noNestedLinkInstancing);
            CommonUtils.SearchingAdditionalTexturePaths();

            _colorOverrides = new ColorOverrides(node.ViewId, ProgressBar);
            DocumentStack.PushDocument(DocumentStack.GetCurrentDocument(), Transform.Identity, null);

            // Overrides are computed only when render appearance is off, the only case in which
            // OnMaterial looks them up.
            if (!_exportArgs.export_params.render_appearance)
                _colorOverrides.Calculate();

            if (_geomOption == null)
            {
                _geomOption = DocumentStack.GetCurrentDocument().Application.Create.NewGeometryOptions();
                if (_geomOption is not null)
                {
                    _geomOption.ComputeReferences = true;
                    _geomOption.View = DocumentStack.GetCurrentDocument().ActiveView;
                    Write($"View detail level: {_geomOption.DetailLevel}");
                }
            }

            // Sets the progress total. With no selection it is the element count of the view plus
            // the model-category, non-type, view-independent elements of every other reachable
            // document. With a selection it is the selection size.
            if (_selection.Count == 0)
            {
                var linked_elems = 0;
                var docs = new HashSet<string>();
                CommonUtils.TraverseDocs(DocumentStack.GetCurrentDocument(), (doc) =>
                {
                    // The base document is skipped because the view collector below already counts
                    // it.
                    if (doc != DocumentStack.GetCurrentDocument())
                    {
                        try
                        {
                            string s = CommonUtils.GetDocId(doc);
                            // A document reached more than once, matched by its document id, is
                            // counted only once.
                            if (docs.Contains(s)) return true;
                            docs.Add(s);
                            using (var gs = new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
                                linked_elems += gs.Count(el => el.Category?.CategoryType == CategoryType.Model);
                        }
                        catch (Exception e)
                        {
                            WriteError("OnViewBegin.traverseDocs", e);
                        }
                    }
                    return true;
                });
                using (var elemCollector = new FilteredElementCollector(DocumentStack.GetCurrentDocument(), node.ViewId))
                    ProgressBar.m_elements_count = elemCollector.ToElements().Count;

                ProgressBar.m_elements_count += linked_elems;
            }
            else
                ProgressBar.m_elements_count = _selection.Count;

            // Rooms, areas and point clouds of the base document are exported here. Linked
            // documents get theirs in OnLinkBegin the first time their scene is entered.
            if (_exportArgs.export_params.rooms)
                Rooms.ExportRoomsFromCurrentDocument();
            if (_exportArgs.export_params.areas)
                Rooms.ExportAreasFromCurrentDocument();
            if (_exportArgs.export_params.point_cloud)
                PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), null);

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Levels and grids of the base document are written at view end. A failure there is logged
        /// so the base document is still popped.
        /// </summary>
        public void OnViewEnd(ElementId elementId)
        {
            try
            {
                ExportLevelsAndGrids();
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnViewEnd)} ", e);
            }

            ProgressBar.SetInfo(string.Empty, true);
            DocumentStack.PopDocument();
        }

        /// <summary>
        /// Adds line geometry to elemInfo's mesh data. A curve element is tessellated into a single
        /// line surface in its line style's color. Any other element's geometry goes through
        /// ProcessGeomElement with LineMeshData as the source of mesh data. The elapsed time is
        /// added to TmProcessLines.
        /// </summary>
        void GetLines(Element element, ElementInfo elemInfo)
        {
            var scene = DocumentStack.GetCurrentScene();
            var sw = scene.stats._sw.ElapsedMilliseconds;
            var meshData = elemInfo.MeshData;
            if (element is CurveElement curveEl)
            {
                var curvePoints = curveEl.GeometryCurve.Tessellate();
                {
                    var color = Scene.GetColor(curveEl.LineStyle);
                    var vv = new vim.Vector3d();

                    vim.Vector3 c = CommonUtils.ToVector3(color);
                    // AddLineSurface asks LineMeshData for mesh data for the line material. LineMeshData closes any
                    // open triangle mesh first, so lines never share a mesh with faces.
                    LineMeshData(scene.CreateMaterial("line", 0, c)).AddLineSurface<MeshComponent, XYZ>(scene, curvePoints, ref c, p => CommonUtils.ToSVector3d(p, ref vv));
                }
            }
            else
            {
                var geoms = element.get_Geometry(_geomOption);
                scene.ProcessGeomElement(geoms, elemInfo, LineMeshData, true);
            }

            scene.RevitStats.TmProcessLines += scene.stats._sw.ElapsedMilliseconds - sw;

            // Provides mesh data for line output. When submeshes are written as nodes, the
            // requested material becomes current. An open mesh whose topology is not lines or
            // multiline is closed and dropped, so that a new mesh is started for lines.
            vim.Vimexp2.MeshData LineMeshData(vim.Vimexp2.SceneMaterial mat)
            {
                if (WriteSubMeshAsNode)
                {
                    meshData.CurrentMaterialId = mat?.Id ?? vimexp.Guid.Empty;
                    meshData.CurrentMaterialName = mat?.data.name;
                }
                if (meshData.Mesh is MeshComponent m && m.data.topology is not (vimexp.MeshDesc.TopologyType.Lines or vimexp.MeshDesc.TopologyType.Multiline))
                {
                    ProcMesh(m);
                    meshData.Mesh = null;
                }

                // Copies the property value into the mesh field that FinishElement2 checks for an
                // open mesh.
                meshData.mesh = meshData.Mesh;

                return meshData;

                void ProcMesh(MeshComponent m)
                {
                    // Closing and registering extra meshes run under the scene lock, the same lock
                    // OnPolymesh's CloseMesh takes.
                    lock (scene)
                    {
                        if (m.Close(scene.MaxFarSceneDistScaledSquared))
                        {
                            meshData.UpdateExtraMeshes(m);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when line export is enabled and the id is valid. Errors are logged and
        /// swallowed so the end handler can still finish the element.
        /// </summary>
        void TryGetLines(ElementId elementId, ElementInfo elemInfo)
        {
            if (_exportArgs.export_params.lines && (elementId != ElementId.InvalidElementId))
            {
                try
                {
                    var element = DocumentStack.GetCurrentDocument().GetElement(elementId);
                    GetLines(element, elemInfo);
                }
                catch (Exception e)
                {
                    WriteError($"{nameof(TryGetLines)} ", e);
                }
            }
        }

        /// <summary>
        /// Pushes the ElementInfo before any skip check so OnElementEnd's Pop stays paired with
        /// this call. Proceeded is set only at the end, and OnElementEnd reads it to tell whether a
        /// scene node was started.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            try
            {
                var currentDocument = DocumentStack.GetCurrentDocument();
                var element = currentDocument.GetElement(elementId);

                ElementInfo elemInfo;
                if (CommonUtils.IsLinkedIfcModel(currentDocument))
                {
                    // For linked IFC models, a string parameter read by a fixed built-in id is
                    // stored with the element info. It is null when the parameter is missing.
                    var compNum = element.get_Parameter((BuiltInParameter)(-1019000L))?.AsString();
                    elemInfo = new ElementInfo(ElementInfo.Flags.Element, elementId, compNum);
                }
                else
                    elemInfo = new ElementInfo(ElementInfo.Flags.Element, elementId);
                _elementStack.Push(elemInfo);

                if (!SelectionTest(elementId))  // === selection skip 
                    return RenderNodeAction.Skip;

                if (ProgressBar.isCanceled)
                    return RenderNodeAction.Skip;

                // Link instances get no scene node of their own. Their id is recorded so
                // OnLinkBegin can find the instance, and Proceeded stays false.
                if (element is RevitLinkInstance)
                {
                    elemInfo.RevitLinkElementId = elementId;
                    Write($"OnElementBegin : RevitLinkInstance '{((RevitLinkInstance)element).GetLinkInstanceFileName()}:{((RevitLinkInstance)element).GetLinkInstanceNum()}'");
                    return RenderNodeAction.Proceed;
                }

                var scene = DocumentStack.GetCurrentScene();

                // Replaces a part by the element it was made from. When the source's host is
                // itself a part the walk repeats, otherwise elementId, element and the scene's
                // current id switch to the host. For example, part P1 made from part P2 made from
                // wall W ends with element W. Only the first host id that resolves is used.
                void TryUseHostElement(Part? partElem)
                {
                    while (partElem is not null)
                    {
                        var ids = partElem.GetSourceElementIds();
                        if (ids is null)
                            break;
                        partElem = null;
                        if (ids.Count > 1)
                            WriteOnce(1, "part.GetSourceElementIds > 1");
                        foreach (var id in ids)
                        {
                            if (id.HostElementId == ElementId.InvalidElementId)
                                continue;
                            if (currentDocument.GetElement(id.HostElementId) is Part part)
                            {
                                partElem = part;
                                break;
                            }
                            else
                            {
                                if ((_logFlags & ElementInfo.Flags.Element) != 0)
                                    Write($"use element [{id.HostElementId}] for part [{elementId}]");
                                elementId = id.HostElementId;
                                element = currentDocument.GetElement(elementId);
                                scene.CurrentElementId = elementId;
                                break;
                            }
                        }
                    }
                }

                // Skips an element whose id, truncated to int, already has node data in the scene,
                // unless DontCheckExistingElementId is set.
                if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DontCheckExistingElementId) && scene.ExistNodeDataIdByInstanceHash((int)elementId.Value))
                {
                    WriteOnce($"element {elementId.Value} already exported.");
                    return RenderNodeAction.Skip;
                }

                scene.CurrentElementId = elementId;
                if (element is not null)
                {
                    if (SkipElement(element, scene))
                        return RenderNodeAction.Skip;
                    // When empty objects are skipped, an element whose geometry HasValidGeometry
                    // rejects is skipped and counted in SkippedNoGeometry.
                    if (GlobalConfig.SkipEmptyObjects())
                    {
                        var geom = element.get_Geometry(_geomOption);
                        elemInfo.HasGeometry = HasValidGeometry(geom);
                        if (!elemInfo.HasGeometry)
                        {
                            scene.RevitStats.SkippedNoGeometry++;
                            return RenderNodeAction.Skip;
                        }
                    }

                    var partElement = element as Part;
                    if (partElement?.Excluded == true)
                    {
                        if ((_logFlags & ElementInfo.Flags.Element) != 0)
                            Write($"skipped excluded part:'{element.Name}'[{element.Id}]");
                        return RenderNodeAction.Skip;
                    }

                    if ((_logFlags & ElementInfo.Flags.Element) != 0)
                    {
                        Write("OnElementBegin '{0}'[{1}]", element.Name, elementId);
                        amazon.lib.Log.PushIndent();
                    }

                    // The part swap happens after the skip checks ran on the part itself. Level,
                    // category and type then come from the host, while StartElement below still
                    // receives the part.
                    if (partElement is not null)
                        TryUseHostElement(partElement);

                    ProgressBar.m_current_element++;
                    // A zero total skips the step and so avoids division by zero. With a scale of
                    // 0.8 and element 50 of 200 the bar reaches 0.2. The return value of Step
                    // becomes the cancel flag.
                    if (ProgressBar.m_elements_count != 0)
                    {
                        var currElemName = element.Name;
                        if (String.IsNullOrEmpty(currElemName) && element.Category is not null)
                            currElemName = element.Category.Name;
                        ProgressBar.isCanceled =
                            ProgressBar.Step(_sceneProgressScale * ProgressBar.m_current_element / ProgressBar.m_elements_count, currElemName);
                    }

                    var elemLevelId = GetElementLevel(element);

                    var level = scene.TryAddLevel(elemLevelId, elemInfo);
                    // Elements without a category are skipped after the scene's current category
                    // is cleared, so later elements do not inherit it.
                    CategoryInfo? cat = null;
                    if (element.Category is not null)
                        cat = scene.TryAddCategory(level, element.Category, elemInfo);
                    else
                    {
                        scene.ClearCurrentCategory();
                        WriteOnce("OnElementBegin: skipped element with Category == null ({0} #{1})", element, elementId);
                        return RenderNodeAction.Skip;
                    }

                    // Type resolution. A family instance uses its symbol and family name. Other
                    // element subclasses use their type id, or their own name when they have none.
                    // A plain Element uses its name as family and its category name as type.
                    Element? typeElem = null;
                    ElementId? typeId = null;
                    string? elemFamilyName = null;
                    string? elemTypeName = null;
                    if (element is FamilyInstance fi)
                    {
                        typeElem = fi.Symbol;
                        typeId = typeElem.Id;
                        elemTypeName = typeElem.Name;
                        elemFamilyName = fi.Symbol.FamilyName;
                    }
                    else if (element.GetType() != typeof(Element))
                    {
                        typeId = element.GetTypeId();
                        if (typeId is not null && typeId != ElementId.InvalidElementId)
                        {
                            typeElem = currentDocument.GetElement(typeId);
                            elemTypeName = typeElem.Name;
                        }
                        else
                            elemTypeName = element.Name;
                    }
                    else
                    {
                        elemFamilyName = element.Name;
                        elemTypeName = element.Category.Name;
                    }
                    // Family and type are registered only when a type element was found. The
                    // family name then comes from the scene's family entry, which may be null.
                    if (typeElem != null)
                    {
                        var family = scene.TryAddFamily(typeElem, cat, elemInfo);
                        elemFamilyName = family?.Name;
                        scene.TryAddType(typeId, elemTypeName, family, elemInfo);
                    }
                    else
                        WriteOnce("element w/o typeId ({0})", element.GetType());

                    // Parts carry no family name in their node.
                    if (partElement is not null)
                        elemFamilyName = null;
                    // Starts the element node and returns whether an instance for it already
                    // exists. The new entity id is written into elemInfo.
                    elemInfo.InstanceExists = scene.StartElement(partElement ?? element, false, elemFamilyName, elemTypeName, default, elemInfo.Path, typeElem, out elemInfo.entityId, 0);
                }
                else if ((_logFlags & ElementInfo.Flags.Element) != 0)
                    Write("OnElementBegin element is null [{0}]", elementId);
                // Also reached for a null element, which is only logged. The end handler then
                // still finishes it.
                elemInfo.Proceeded = true;
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnElementBegin)} ", e);
                CheckIoException(e);
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;

            // Skips elements in either of two fixed categories, PartMaker elements, and elements
            // that have parts while the parts category is visible, since their parts are exported
            // in their place.
            bool SkipElement(Element el, Scene gs)
            {
                var skipElement = el.Category != null && (el.Category.Id.Value == -2000500L ||
                                       el.Category.Id.Value == -2000192L);
                if (skipElement)
                    return true;

                if (el is PartMaker)
                {
                    if ((_logFlags & ElementInfo.Flags.Element) != 0)
                        Write($"skipped PartMaker '{el.Name}'[{el.Id}]");
                    return true;
                }
                if (gs.IsPartsCategoryVisible && PartUtils.HasAssociatedParts(el.Document, el.Id))
                {
                    if ((_logFlags & ElementInfo.Flags.Element) != 0)
                        Write($"skipped '{el.Name}'[{el.Id}]: hasParts");
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Pops this element's entry and drops it from _multiNoMeshParents. An element that was not
        /// proceeded only saves its hierarchy nodes. Otherwise lines are added, the mesh is
        /// finished and parameters are stored. The finally block closes the log indent only for
        /// proceeded elements with element logging on.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            bool isDone = false;
            int meshesCount = 0;
            int numFaces = 0;
            int numLinePoints = 0;
            ElementInfo? curElemInfo = null;
            Transform? elemTransform = null;
            try
            {
                curElemInfo = _elementStack.Pop();
                _multiNoMeshParents.Remove(curElemInfo);
                var scene = DocumentStack.GetCurrentScene();
                if (!curElemInfo.Proceeded)
                {
                    curElemInfo.SaveHierNodes(scene);
                    return;
                }
                isDone = true;
                TryGetLines(elementId, curElemInfo);
                elemTransform = ElementInfo.ElementTransform;
                // May return shared instance mesh data and may replace elemTransform. A non-null
                // result makes the node a Family node.
                var originalImd = scene.CheckInstanceMesh(curElemInfo, elementId, ref elemTransform);
                // An element with no shared instance mesh and no child instances is a Model node,
                // or a ReferenceModel node when it is composite or holds an RPC. Anything else is
                // a Family node.
                var nodeType = originalImd is null && curElemInfo.InstancesCount <= 0
                             ? (curElemInfo.IsComposite || curElemInfo.HasRpc ? HierarchyNodeType.ReferenceModel : HierarchyNodeType.Model)
                             : HierarchyNodeType.Family;
                int nodeFilter = Discipline.FromBuiltInCategory((BuiltInCategory)curElemInfo.nodes_category.elementId);
                var isLinkedIfcModel = scene.IsLinkedIfcModel;
                var (AuthoringToolId, AuthoringToolIdIFCGUID) = CommonUtils.GetAuthoringToolIdAndIfcGuid(elementId, isLinkedIfcModel, scene._elementLastIFCSeed);
                scene.EntityStorage.StoreEvvirelParams(curElemInfo.entityId, nodeType, AuthoringToolId, AuthoringToolIdIFCGUID, curElemInfo.Path, nodeFilter, isLinkedIfcModel);

                // Face and point counts come from the shared instance mesh when there is one,
                // otherwise from the element's own mesh data. They are used only for logging.
                var (NumFaces, NumLinePoints)
                            = (originalImd ?? curElemInfo.MeshData).GetMeshInfo();
                numFaces = NumFaces;
                numLinePoints = NumLinePoints;

                var imd = FinishElement(elementId, originalImd, curElemInfo, elemTransform);
                meshesCount = imd.MeshCount ?? 0;
                curElemInfo.SaveHierNodes(scene);
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnElementEnd)} ", e);
                CheckIoException(e);
            }
            finally
            {
                var scene = DocumentStack.GetCurrentScene();
                if (isDone && ((_logFlags & ElementInfo.Flags.Element) != 0) && DocumentStack.GetCurrentDocument().GetElement(elementId) is Element element0 && element0.Name is not null)
                {
                    amazon.lib.Log.PopIndent();
                    Write(sb =>
                    {
                        sb.Append($"OnElementEnd   '{element0.Name}'[{elementId}]");
                        AppendMeshInfo(sb, meshesCount, numFaces, numLinePoints);
                        if (curElemInfo is not null && elemTransform is not null)
                        {
                            sb.Append($" [{elemTransform.Origin}, dir:{elemTransform.BasisX}]");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Writes nothing when no mesh was made. With more than one mesh the counts are prefixed
        /// with "&gt;=". For example, 3 meshes and 120 faces give " 3 mesh, faces: &gt;=120 ".
        /// </summary>
        void AppendMeshInfo(StringBuilder sb, int meshesCount, int numFaces, int numLinePoints)
        {
            if (meshesCount == 0)
                return;

            sb.Append($" {meshesCount} mesh");
            var strGreater = meshesCount > 1 ? ": >=" : ": ";
            if (numFaces > 0 || meshesCount > 1)
                sb.Append($", faces{strGreater}{numFaces} ");
            if (_exportArgs.export_params.lines && (numLinePoints > 0 || meshesCount > 1))
                sb.Append($", linePoints{strGreater}{numLinePoints} ");
        }

        /// <summary>
        /// Pushes a child entry for the symbol under the current stack top. A nested instance,
        /// whose parent is itself an instance, becomes a node instance, optionally under its own
        /// named Family node. A first-level instance starts an element node named after its family,
        /// or after the symbol when the family name is empty or UseElementNameForInstance is set.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            try
            {
                var simbId = node.GetSymbolGeometryId().SymbolId;
                if ((_logFlags & ElementInfo.Flags.Instance) != 0)
                {
                    Write($"Instance {simbId} {{");
                    amazon.lib.Log.PushIndent();
                }

                var scene = DocumentStack.GetCurrentScene();
                var instSymbol = DocumentStack.GetCurrentDocument().GetElement(simbId);
                var parentElemInfo = _elementStack.Peek();
                var curElemInfo = new ElementInfo(ElementInfo.Flags.Instance, simbId, parentElemInfo);
                _elementStack.Push(curElemInfo);
                if (parentElemInfo.info == ElementInfo.Flags.Instance && !TreeFlags.HasFlag(GarveNia.TreeFlags.DbgNoMeshHier))
                {
                    if (ExtendedInstanceHierarchy)
                    {
                        // With the extended hierarchy each nested instance gets its own "Instance"
                        // node, which becomes the parent entity of the node instance.
                        scene.StartNode(instSymbol.Name, "Instance", default, curElemInfo.Path, ref curElemInfo.entityId, 0, HierarchyNodeType.Family);
                        curElemInfo.parentEntityId = curElemInfo.entityId;
                    }
                    else
                        curElemInfo.parentEntityId = parentElemInfo.currentEntityId;
                    curElemInfo.InstanceExists = scene.StartNodeInstance(instSymbol, false, out curElemInfo.nodeInstanceId);
                }
                else
                {
                    // The node label is "Instance" under a document element and "Geometry" under
                    // any other parent.
                    var elemType = parentElemInfo.info == ElementInfo.Flags.Element ? "Instance" : "Geometry";
                    string? instFamilyName = null;
                    if (instSymbol is ElementType elemType0)
                    {
                        instFamilyName = elemType0.FamilyName;
                        if (String.IsNullOrEmpty(instFamilyName) || (!String.IsNullOrEmpty(instSymbol.Name) && TreeFlags.HasFlag(GarveNia.TreeFlags.UseElementNameForInstance)))
                            instFamilyName = instSymbol.Name;
                    }
                    curElemInfo.InstanceExists = scene.StartElement(instSymbol, false, instFamilyName, elemType, default, null, out curElemInfo.entityId);

                    if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DbgNoMeshHier))
                        scene.StartNodeInstance(instSymbol, false, out curElemInfo.nodeInstanceId);
                }
                // Stored for the end handler. A failure before this point skips the instance with
                // Proceeded false.
                curElemInfo.InstanceTransform = node.GetTransform();
                curElemInfo.Proceeded = true;
            }
            catch (Exception e)
            {
                CheckIoException(e);
                WriteError($"{nameof(OnInstanceBegin)} ", e);
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the instance entry; an entry that was not proceeded is dropped without output. For
        /// an instance directly under an element it updates the parent's instance count and
        /// transform, adds lines, stores parameters and finishes the instance's node. Its mesh
        /// field is then cleared.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            int meshesCount = 0;
            int numFaces = 0;
            int numLinePoints = 0;
            bool storePos = false;
            try
            {
                var curElemInfo = _elementStack.Pop();
                if (!curElemInfo.Proceeded)
                    return;

                var scene = DocumentStack.GetCurrentScene();
                var simbId = node.GetSymbolGeometryId().SymbolId;
                var parentElemInfo = _elementStack.Peek();
                if (parentElemInfo.info == ElementInfo.Flags.Element)
                {
                    // InstancesCount above zero makes OnElementEnd label the parent a Family node.
                    // The parent keeps the transform of its last instance.
                    parentElemInfo.InstancesCount++;
                    parentElemInfo.InstanceTransform = node.GetTransform();

                    if (curElemInfo.MeshData.mesh is null)
                    {
                        // The first mesh-less instance under an element records its symbol id, and
                        // the next one clears it for good. The id therefore survives only when
                        // exactly one mesh-less instance has been seen.
                        if (parentElemInfo.NoMeshInstanceId is null && !_multiNoMeshParents.Contains(parentElemInfo))
                            parentElemInfo.NoMeshInstanceId = simbId;
                        else
                        {
                            parentElemInfo.NoMeshInstanceId = null;
                            _multiNoMeshParents.Add(parentElemInfo);
                        }
                    }
                }
                TryGetLines(simbId, curElemInfo);

                meshesCount = curElemInfo.MeshData.MeshesCount;
                var (NumFaces, NumLinePoints) = curElemInfo.MeshData.GetMeshInfo();
                numFaces = NumFaces;
                numLinePoints = NumLinePoints;

                var instanceExists = curElemInfo.InstanceExists;
                // The transform goes to this node unless StoreInstancePosToElem is set and the
                // parent is an element. In that case the position is kept only in the parent's
                // InstanceTransform.
                storePos = !TreeFlags.HasFlag(GarveNia.TreeFlags.StoreInstancePosToElem) || parentElemInfo.info == ElementInfo.Flags.Instance;
                var nodeType = (curElemInfo.IsComposite || curElemInfo.HasRpc ? HierarchyNodeType.ReferenceModel : HierarchyNodeType.Model);
                var isLinkedIfcModel = scene.IsLinkedIfcModel;
                var (AuthoringToolId, AuthoringToolIdIFCGUID) = CommonUtils.GetAuthoringToolIdAndIfcGuid(simbId, isLinkedIfcModel, scene._elementLastIFCSeed);
                scene.EntityStorage.StoreEvvirelParams(curElemInfo.entityId, nodeType, AuthoringToolId, AuthoringToolIdIFCGUID, curElemInfo.Path, filter: 0, isLinkedIfcModel);

                FinishElement(simbId, null, curElemInfo, storePos ? node.GetTransform() : null);
                curElemInfo.MeshData.mesh = null;
            }
            catch (Exception e)
            {
                WriteException($"{nameof(OnInstanceEnd)} ", e);
                CheckIoException(e);
            }
            finally
            {
                // Runs even when the entry was dropped. It closes the indent opened in
                // OnInstanceBegin and logs the transform as null, identity, non-conformal or
                // origin plus scale.
                var simbId = node.GetSymbolGeometryId().SymbolId;
                if ((_logFlags & ElementInfo.Flags.Instance) != 0)
                {
                    amazon.lib.Log.PopIndent();
                    Write(sb =>
                    {
                        sb.Append($"}}  {simbId} ");
                        AppendMeshInfo(sb, meshesCount, numFaces, numLinePoints);
                        if (!storePos)
                        {
                            sb.Append("transform not stored");
                        }
                        else
                        {
                            var trans = node.GetTransform();
                            if (trans is null) { sb.Append("transform is null"); return; }
                            if (trans.IsIdentity) { sb.Append("(identity)"); return; }
                            sb.Append($"{trans?.Origin}");
                            if (!trans.IsConformal)
                            {
                                sb.Append(" transform is not conformal");
                                return;
                            }
                            var sc = trans.Scale;
                            if (sc != 1.0)
                                sb.Append($" scale={sc:f3}");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Light nodes are ignored.
        /// </summary>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Pushes the linked document with the link transform. When nested link instancing is off,
        /// the RevitLinkInstance recorded by OnElementBegin is passed along. A refused push skips
        /// the link and remembers it for OnLinkEnd.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            try
            {
                RevitLinkInstance? prevRevitLinkInstance = null;
                if (_exportArgs.export_params.persistent_options?.rvt_no_nested_link_instancing ?? false)
                {
                    var parentElemInfo = _elementStack.Peek();
                    prevRevitLinkInstance = DocumentStack.GetCurrentDocument().GetElement(parentElemInfo.RevitLinkElementId) as RevitLinkInstance;
                }
                if (!DocumentStack.PushDocument(node.GetDocument(), node.GetTransform(), prevRevitLinkInstance))
                {
                    _currentSkipLink = new(node.GetDocument(), node.GetTransform());
                    Write("OnLinkBegin : skip existing scene [{0}]", CommonUtils.GetDocName(node.GetDocument()));
                    return RenderNodeAction.Skip;
                }

                // LinkBegun makes rooms, areas, levels, grids and point clouds run once per scene,
                // even when the same link appears several times.
                if (!DocumentStack.GetCurrentScene().LinkBegun)
                {
                    DocumentStack.GetCurrentScene().LinkBegun = true;
                    if (_exportArgs.export_params.rooms)
                        Rooms.ExportRoomsFromCurrentDocument();
                    if (_exportArgs.export_params.areas)
                        Rooms.ExportAreasFromCurrentDocument();

                    ExportLevelsAndGrids();
                    if (_exportArgs.export_params.point_cloud)
                        PointCloudUtils.Process(DocumentStack.GetCurrentDocument(), node.GetTransform());
                }

                return RenderNodeAction.Proceed;
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnLinkBegin)} ", e);
                CheckIoException(e);
                return RenderNodeAction.Skip;
            }
        }

        /// <summary>
        /// Pops the document pushed by OnLinkBegin. A link that was skipped is recognised by
        /// document name and a nearly equal transform, and its marker is cleared instead, because
        /// nothing was pushed for it.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            try
            {
                if (_currentSkipLink.Key is not null && CommonUtils.GetDocName(_currentSkipLink.Key) == CommonUtils.GetDocName(node.GetDocument()) && node.GetTransform().AlmostEqual(_currentSkipLink.Value))
                {
                    _currentSkipLink = default;
                    return;
                }
                DocumentStack.PopDocument();
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnLinkEnd)} ", e);
                CheckIoException(e);
            }
        }

        /// <summary>
        /// Picks the material for the following geometry. With render appearance off, a view
        /// override with color or transparency wins: transparency alone is combined with the node's
        /// color, and color alone takes the node's transparency when that is above zero. Otherwise
        /// the node's own material is used. The result becomes current on the top entry's mesh
        /// data.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            try
            {
                MaterialDesc? mat;
                if (!_exportArgs.export_params.render_appearance && (mat = _colorOverrides.TryFindOverrides(DocumentStack.GetCurrentDocument()))
                    is not null && (mat.HasSurfaceColor || mat.HasTransparency)
                    )
                {
                    if (mat.HasTransparency && !mat.HasSurfaceColor)
                    {
                        // combine transparency overrides with color from node
                        mat = new MaterialDesc(node, _exportArgs.export_params.render_appearance, mat.data.transparency);
                    }
                    else if (!mat.HasTransparency && node.Transparency > 0)
                    {
                        // combine color overrides with transparency from node
                        mat = new MaterialDesc(mat, node.Transparency);
                    }
                }
                else
                    mat = new MaterialDesc(node, _exportArgs.export_params.render_appearance, 1);
                DocumentStack.GetCurrentScene().Add(mat);
                var meshData = _elementStack.Peek().MeshData;
                meshData.CurrentMaterialId = mat.Id;
                meshData.CurrentMaterialName = mat.data.name;
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnMaterial)} ", e);
                CheckIoException(e);
            }
            // Counts every call, including ones that failed.
            _numMaterials++;
        }

        /// <summary>
        /// An IOException is recorded, cancels the progress bar and is rethrown out of the
        /// callback. Any other exception returns, so the caller only logs it and goes on.
        /// </summary>
        static void CheckIoException(Exception e)
        {
            if (e is System.IO.IOException ioe)
            {
                IoException = ioe as System.IO.IOException;
                if (ProgressBar is not null)
                    ProgressBar.isCanceled = true;
                throw e;
            }
        }

        /// <summary>
        /// Adds triangles to the top entry's mesh data. A polymesh with more than 1,000,000 points
        /// or more facets than one mesh allows is split by SplitMesh. Otherwise the open mesh is
        /// closed when the new facets would overflow its index or UV cap, and a new mesh is started
        /// when none is open. Time is added to the mesh timing in finally, even on early return.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node)
        {
            _numPolymeshes++;

            var scene = DocumentStack.GetCurrentScene();
            var sw = scene.stats._sw.ElapsedMilliseconds;
            RevitMeshData? meshData = null;
            try
            {
                meshData = _elementStack.Peek().MeshData;
                var mc = meshData.Mesh;
                if ((_logFlags & ElementInfo.Flags.Mesh) != 0)
                {
                    int materialSceneId = 0;
                    scene.GetMaterialId(ref meshData.CurrentMaterialId, ref materialSceneId);
                    Write($"OnPolymesh: {_faceType?.Name} mat:{materialSceneId} faces:{node.NumberOfFacets}");
                }

                {
                    if (node.NumberOfPoints > 1000000 || node.NumberOfFacets > MeshComponent.MaxFacesPerMesh)
                    {
                        meshData.SplitMesh<MeshComponent>(node.NumberOfFacets, new ExportMeshSource { Node = node, CurrentMaterialId = meshData.CurrentMaterialId }, _exportArgs.export_params.render_appearance, scene.MaxFarSceneDistScaledSquared, CloseMesh, SetProgress);
                        // After a split the last open mesh is closed here unless submeshes are
                        // written as nodes.
                        if (!WriteSubMeshAsNode && meshData.mesh is not null)
                        {
                            CloseMesh(meshData.mesh);
                            meshData.mesh = null;
                        }
                    }
                    else
                    {
                        // Each facet adds 3 indices. If the open mesh already holds
                        // 3×MaxFacesPerMesh−30 indices, 11 more facets add 33 and pass the cap, so
                        // the mesh is closed first.
                        if (mc is not null && (mc.Indexes.Count + node.NumberOfFacets * 3 > MeshComponent.MaxFacesPerMesh * 3
                                                  || mc.UV0.Count + node.NumberOfFacets * 6 > MaxUvCount))
                        {
                            WriteOnce("closing big mesh");
                            CloseMesh(mc);
                            meshData.mesh = null;
                        }
                        if (meshData.Mesh is null || meshData.Mesh.IsClosed)
                            meshData.Mesh = meshData.CreateMesh<MeshComponent>();

                        if (!meshData.AddSurface(node, _exportArgs.export_params.render_appearance))
                            return;

                        // Once four decal points and a texture id are collected, the texture's
                        // material is added to the mesh data. The decal state is then cleared, so
                        // it is applied to one polymesh only.
                        if (scene.CurrentDecal.Count == 4)
                        {
                            var textureId = scene.CurrentDecalTextureId;
                            if (!textureId.IsEmpty())
                            {
                                var mat = new MaterialDesc(scene.CurrentDecalTextureId);
                                textureId = mat.Id;
                                _elementStack.Peek().MeshData.AddMaterial(ref textureId);

                                scene.CurrentDecalTextureId = vimexp.Guid.Empty;
                                scene.CurrentDecal.Clear();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteError($"{nameof(OnPolymesh)} ", e);
            }
            finally
            {
                scene.stats.timings.meshes += scene.stats._sw.ElapsedMilliseconds - sw;
            }

            // Closes a mesh under the scene lock and registers it as an extra mesh when Close
            // reports true.
            void CloseMesh(vim.Vimexp2.vMesh m)
            {
                lock (scene)
                {
                    if (m.Close(scene.MaxFarSceneDistScaledSquared))
                    {
                        meshData.UpdateExtraMeshes(m);
                    }
                }
            }
        }

        /// <summary>
        /// Set by OnFaceBegin and used only in OnPolymesh's log line.
        /// </summary>
        Type? _faceType;
        /// <summary>
        /// Unless DontUseAnalytic is set, a cylindrical face is added to the mesh as an analytic
        /// surface. When that succeeds, Skip keeps Revit from tessellating the face, so no polymesh
        /// for it reaches OnPolymesh. Textured materials under render appearance are left to
        /// tessellation and counted.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            var face = node.GetFace();
            if (!TreeFlags.HasFlag(GarveNia.TreeFlags.DontUseAnalytic))
            {
                if (face is CylindricalFace cylinder)
                {
                    var meshData = _elementStack.Peek().MeshData;
                    if (meshData.Mesh is null)
                        meshData.Mesh = meshData.CreateMesh<MeshComponent>();
                    var skippedHasTexture = false;
                    if (_exportArgs.export_params.render_appearance)
                    {
                        var curMatId = meshData.CurrentMaterialId;
                        if (DocumentStack.GetCurrentScene().IsMaterialTextured(curMatId))
                        {
                            DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasTexture++;
                            skippedHasTexture = true;
                        }
                    }
                    if (!skippedHasTexture && meshData.Mesh.AddSurface(cylinder, out var surfaceId))
                    {
                        meshData.AddCurrentMaterial();
                        if ((_logFlags & ElementInfo.Flags.Mesh) != 0)
                            Write($"OnFaceBegin : {face.GetType().Name} {surfaceId}");
                        return RenderNodeAction.Skip;
                    }
                }
            }

            _faceType = face.GetType();
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node) { }

        /// <summary>
        /// Builds an RPC object for the current element, trying the first builder and then EasyRPC.
        /// Success marks the top entry with HasRpc, which makes its node a ReferenceModel. The
        /// whole method is turned off by the DbgNoRpc log flag.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
            if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.DbgNoRpc))
                return;
            var scene = DocumentStack.GetCurrentScene();
            var sw = scene.stats._sw.ElapsedMilliseconds;
            var asset = node.GetAsset();
            if (_logFlags.HasFlag(ElementInfo.Flags.Rpc))
                Write(nameof(OnRPC));
            var currentDocument = DocumentStack.GetCurrentDocument();
            try
            {
                // The parameter is read by a fixed built-in id from the symbol of the current
                // family instance. Any failure here is caught below.
                var archParam = (currentDocument.GetElement(scene.CurrentElementId) as FamilyInstance).Symbol.get_Parameter((BuiltInParameter)(-1005195L));
                var elemInfo = new ElementInfo(ElementInfo.Flags.Element, scene.CurrentElementId);
                var result = Archvision.CreateRpc(scene, elemInfo, node, archParam);

                if (!result)
                    result = new EasyRPC(scene, node, currentDocument.GetElement(scene.CurrentElementId), elemInfo).ExportRPC();

                if (!result)
                    Warning($"RPC {node.NodeName} for scene {scene.SceneName} wasn't created");

                _elementStack.Peek().HasRpc = result;
            }
            catch (Exception e)
            {
                WriteError(nameof(OnRPC), e);
                CheckIoException(e);
            }
            scene.stats.timings.rpc += scene.stats._sw.ElapsedMilliseconds - sw;
        }

        /// <summary>
        /// Builds level and grid collections only for the enabled options and adds them to the
        /// current scene. A disabled option passes null.
        /// </summary>
        void ExportLevelsAndGrids()
        {
            var scene = DocumentStack.GetCurrentScene();
            LevelDefCollection? hierLevelsCollector = null;
            GridDefCollection? hierGridsCollector = null;

            if (_exportArgs.export_params.levels)
            {
                ProgressBar.SetInfo("Export levels", true);
                hierLevelsCollector = new vim.LevelDefCollection
                {
                    levels = Levels.GetFromCurrentScene()
                };
            }
            if (_exportArgs.export_params.grids)
            {
                ProgressBar.SetInfo("Export grids", true);
                hierGridsCollector = new vim.GridDefCollection { grids = Grids.GetFromScene(scene) };
            }
            scene.Add(null, hierLevelsCollector, hierGridsCollector);
        }

        void PrintNumMeshes()
        {
            Write($"num_polymeshes {_numPolymeshes}, num_mats {_numMaterials}");
        }

        /// <summary>
        /// Compiled only in DEBUG builds. It logs valued parameters whose name contains filter,
        /// ignoring case, or all of them when filter is null. The render appearance parameter is
        /// left out, and "???" is printed when a value cannot be formatted.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void DbgPrintParams(Element element, string? filter)
        {
            Write("");
            foreach (Parameter p in element.Parameters)
            {
                if (p.HasValue)
                {
                    if (p.Definition.Name == "Render Appearance Properties") // skip render appearance info
                        continue;

                    if (filter is null || p.Definition.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        try
                        {
                            Write(p.Definition.Name + "= " + p.AsValueString());
                        }
                        catch
                        {
                            Write(p.Definition.Name + "= " + "???");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the element's LevelId when valid. Otherwise the BinLevels parameters are tried in
        /// order, and the first that exists, stores an ElementId and holds a valid id wins. Each
        /// parameter found is counted in _binLevelsMap, even when it yields no level.
        /// </summary>
        ElementId GetElementLevel(Element element)
        {
            var elemLevelId = element.LevelId;
            if (elemLevelId == ElementId.InvalidElementId)
            {
                Parameter? levelParam = null;
                foreach (var blt in BinLevels)
                {
                    if ((levelParam = element.get_Parameter(blt)) is not null)
                    {
                        _binLevelsMap[blt]++;
                        if(levelParam is null && element.LookupParameter("Level") is not null)
                            WriteOnce($"levelParam2 != null");
                        if (levelParam != null && levelParam.StorageType == StorageType.ElementId)
                            elemLevelId = levelParam.AsElementId();
                        if (elemLevelId != ElementId.InvalidElementId)
                            break;
                    }
                }
            }

            return elemLevelId;
        }

        /// <summary>
        /// For a composite element, each surface source becomes a child "Solid" Model node named
        /// after its material and is finished without an id or transform. The element is then
        /// finished with no mesh data of its own. Non-composite elements go straight to
        /// FinishElement2.
        /// </summary>
        internal static MeshInfo FinishElement(ElementId elementId, RevitMeshData meshData, ElementInfo elemInfo, Transform transform = null, MeshInfo meshInfo = null)
        {
            if (elemInfo.IsComposite)
            {
                meshData = elemInfo.MeshData;
                var scene = DocumentStack.GetCurrentScene();
                foreach (var sm in meshData.ProcessSurfaceSources())
                {
                    var curElemInfo = new ElementInfo(ElementInfo.Flags.Element, null, elemInfo, sm.CurrentMaterialName)
                    {
                        InstanceExists = scene.StartNodeInstance(null, false, out _)
                    };
                    scene.StartNode(sm.CurrentMaterialName, "Solid", default, curElemInfo.Path, ref curElemInfo.entityId, 0, HierarchyNodeType.Model);
                    FinishElement2(null, sm, curElemInfo);
                }
                return FinishElement2(elementId, null, elemInfo, transform);
            }
            else
                return FinishElement2(elementId, meshData, elemInfo, transform, meshInfo);
        }

        /// <summary>
        /// Closes the current entity or node instance, builds NodeData from the transform, and
        /// attaches either deferred meshes or the open mesh. The node is then added to the scene,
        /// and the ids used are returned as MeshInfo.
        /// </summary>
        static MeshInfo FinishElement2(ElementId? elementId, RevitMeshData meshData = null, ElementInfo? elemInfo = null, Transform transform = null, MeshInfo meshInfo = null)
        {
            var added = false;
            var scene = DocumentStack.GetCurrentScene();

            if (elemInfo.entityId > 0)
                scene.DoneEntity(elemInfo.currentNodeId);
            else if (elemInfo.nodeInstanceId >= 0)
                scene.DoneNodeInstance(-1);

            // Mesh data or mesh info supplied by the caller is stored as is. Otherwise the
            // element's open mesh is closed first.
            var storeMesh = meshData is not null || meshInfo is not null;

            var nodeData = new NodeData { transform = CommonUtils.GetTransform(transform) };

            // With AddMirroredProps set, a conformal transform with reflection tags the entity as
            // mirrored. MirroredEntityIds keeps the tag from being added twice.
            if (transform is not null && transform.IsConformal && transform.HasReflection && AddMirroredProps)
            {
                var _currentEntityId = elemInfo.entityId > 0 ? elemInfo.entityId : elemInfo.currentEntityId;
                if (!scene.MirroredEntityIds.Contains(_currentEntityId))
                {
                    scene.MirroredEntityIds.Add(_currentEntityId);
                    scene.EntityStorage.AddAttribute(_currentEntityId, EntityAttributes.EvvirelMirroredObjectAttrib, 1L);
                }
            }

            meshData ??= elemInfo.MeshData;
            // Meshes already closed while building, with none left open, go through the deferred
            // path. A vertex offset with squared length above 0.0001 becomes a separate geometry
            // transform.
            if (meshData.mesh is null && meshData.MeshesCount > 0 && !meshData.IsComposite) // vMesh are processed by extraMeshes (IsComposite)
            {
                if (meshInfo is not null) WarningOnce(1, "meshInfo != null");
                scene.UpdateMeshDataDeffered(meshData);
                scene.StoreSkinData(meshData.skinMaterials, out var skinId);

                if (meshData.vOffset is not null && meshData.vOffset.Value.LenghtSquared > 0.0001)
                    nodeData.geometryTransform = CommonUtils.GetTransform(transform, meshData.vOffset.Value);

                nodeData.meshId = meshData.meshId;
                nodeData.skinId = skinId;
                nodeData.meshCount = meshData.MeshesCount;
                added = true;
            }

            if (meshData.mesh is not null || meshInfo is not null)
            {
                if (storeMesh || (!meshData.mesh.IsClosed && meshData.mesh.Close(scene.MaxFarSceneDistScaledSquared, GlobalConfig.IsRevitCheckInstances()))) // when composite was not closed during decomposing
                {
                    added = true;
                    if (meshData.mesh is not null)
                    {
                        // The mesh offset is scaled by the transform scale before it is folded
                        // into the node transform. An offset of (2,0,0) with scale 0.5 gives
                        // (1,0,0).
                        if (meshData.mesh.vOffset.LenghtSquared > 0.0001)
                        {
                            var v = meshData.mesh.vOffset;
                            if (transform is not null)
                            {
                                var tr = transform.Scale;
                                v.x *= tr; v.y *= tr; v.z *= tr;
                            }
                            nodeData.transform = CommonUtils.GetTransform(transform, v);
                        }
                        meshData.CheckMats();
                        scene.StoreMeshData(meshData, out var meshId, out var skinId);
                        // A negative meshId on the mesh data means no id was assigned before, so
                        // the id returned by StoreMeshData is used.
                        nodeData.meshId = meshData.meshId < 0 ? meshId : meshData.meshId;
                        nodeData.skinId = skinId;
                        nodeData.meshCount = meshData.MeshesCount;
                    }
                    else
                    {
                        nodeData.meshId = meshInfo.MeshId;
                        nodeData.skinId = meshInfo.SkinId;
                        nodeData.meshCount = meshInfo.MeshCount;
                    }
                }
                // The element's own open mesh is released once stored. Caller-supplied data is
                // left untouched.
                if (!storeMesh)
                    meshData.mesh = null; // unload mesh
            }

            // With empty objects skipped, a node is added only if a mesh was attached or a
            // transform exists. Only element entries pass their id as the document instance id.
            // Instances and solids pass 0.
            if (!GlobalConfig.SkipEmptyObjects() || added || transform is not null)
            {
                int docInstanceId = elemInfo.info == ElementInfo.Flags.Element && elementId is not null ? (int)elementId.Value : 0;
                var _currentEntityId = elemInfo.entityId > 0 ? elemInfo.entityId : elemInfo.currentEntityId;
                scene.AddNodeData(docInstanceId, _currentEntityId, nodeData, elemInfo.nodeInstanceId);
            }

            return new MeshInfo { MeshId = nodeData.meshId, SkinId = nodeData.skinId, MeshCount = nodeData.meshCount };
        }
        /// <summary>
        /// False for null or empty geometry. With line export on, any geometry counts. Otherwise an
        /// object other than a curve or a faceless solid is needed, so geometry holding only curves
        /// and an empty solid returns false.
        /// </summary>
        bool HasValidGeometry(GeometryElement geom)
        {
            if (geom == null || !geom.Any())
                return false;
            if (_exportArgs.export_params.lines)
                return true;  // polylines and solids both may be presented in geom
            foreach (var o in geom)
            {
                if (o is Curve)
                    continue;
                else if (o is Solid s)
                {
                    if (s.Faces.IsEmpty)
                        continue;
                    return true;
                }
                else
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A debug filter starting with "!" excludes elements whose id or type id text appears in
        /// it. Any other filter, unless it starts with "*", keeps only elements whose id text
        /// appears, with link instances passing so their contents can be reached. The selection set
        /// is checked afterwards.
        /// </summary>
        bool SelectionTest(ElementId elementId)
        {
            if (!string.IsNullOrEmpty(_dbgObjFilter))
            {
                if (_dbgObjFilter.StartsWith("!"))
                {
                    if (_dbgObjFilter.Contains($"{elementId}"))
                    {
                        Write($"element {elementId} filtered");
                        return false;
                    }

                    var typeId = DocumentStack.GetCurrentDocument().GetElement(elementId).GetTypeId();
                    if (_dbgObjFilter.Contains($"{typeId}"))
                    {
                        Write($"element with typeId {elementId} filtered");
                        return false;
                    }
                }
                else
                if (!_dbgObjFilter.StartsWith("*") && !_dbgObjFilter.Contains($"{elementId}")
                    && DocumentStack.GetCurrentDocument().GetElement(elementId) is not RevitLinkInstance)
                {
                    WriteOnce("Filter applied!");
                    return false;
                }
            }
            if (_selection is null || _selection.Count == 0)
                return true;

            return _selection.Contains(elementId);
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
