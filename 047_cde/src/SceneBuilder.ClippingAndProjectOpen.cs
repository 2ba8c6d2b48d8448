/*
 * Converts an object's mesh fragments into one flat triangle list, drives section, box and map
 * clipping by writing global shader values and raising change events, and opens and closes a
 * project. Clipping flags and the shader state go through SetSectionClipping, ToggleCubeCut and
 * ToggleClipping. These recompute the cut-present properties and mark env on each change, and
 * ToggleClipping also refreshes culling. Open fills the CAD list and a temporary parts cache, then
 * recentres the scenes through DoOffsetProject. Close tears all of this down in order and clears
 * THIS and Instance.
 */
using amazon.lib;
using aux;
using messagesqueue;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

public sealed partial class SceneBuilder {

    /// <returns><see langword="false"/> only if the regular access impossible due to corresponding memory access failure. If fragments absent - it's
    /// not regarded as failure, instead, <paramref name="vertices"/> are <see langword="null"/> and function still returns <see langword="true"/>.</returns>
    public bool Obj_GetMeshTrianglesLocalCoordinates(Obj obj, out Vector3[] vertices, out int[] indexes) {
        // Both outputs start as null, so every early return and every failure break leaves them
        // null.
        vertices = null;
        indexes = null;

        if (obj is not ObjRender objRender || !GetObjRegularAccess(objRender.ObjId, out var access)) return false;

        int vertCount = 0;
        int triCount = 0;

        var cadPart = access.instanceCadPart.cadPart;
        ObjRegularConst serial = access.Const;

        // The first pass only sizes the arrays. A triangle fragment keeps its own counts, and each
        // line segment becomes one triangle of three new vertices. A LINE_SERIES of 6 vertices
        // gives 3 segments, so 9 vertices and 9 indices; a LINE_STRIP of 4 vertices also gives 3
        // segments, so 9 and 9. Other topologies add nothing.
        for (int i = 0; i < serial.fragment_count; ++i) {
            FragmentMem fragment = cadPart.fragments[serial.fragment_index + i] as FragmentMem;
            (int verts, int tris) = fragment.def.topology switch {
                (int)CPTopology.TRIANGLE => (fragment.def.verticesCount, fragment.def.indicesCount),
                (int)CPTopology.LINE_SERIES => ( 3 * fragment.def.verticesCount / 2, 3 * fragment.def.verticesCount / 2 ),
                (int)CPTopology.LINE_STRIP => ( 3 * (fragment.def.verticesCount - 1), 3 * (fragment.def.verticesCount - 1) ),
                _ => ( 0, 0 )
            };
            vertCount += verts;
            triCount += tris;
        }
        // When the supported fragments yield no vertices or no indices, the method returns false
        // with both outputs null.
        if (vertCount == 0 || triCount == 0) return false;

        vertices = new Vector3[vertCount];
        indexes = new int[triCount];
        int ofsVertices = 0, ofsIndices = 0;

        // The second pass fills both arrays through the running offsets ofsVertices and
        // ofsIndices, which AddLineVerts also advances. Fragments whose topology was counted as
        // zero are skipped here as well.
        for (int i = 0; i < serial.fragment_count; ++i) {
            FragmentMem fragment = cadPart.fragments[serial.fragment_index + i] as FragmentMem;
            if (fragment.def.topology is not (int)CPTopology.TRIANGLE 
                and not (int)CPTopology.LINE_SERIES
                and not (int)CPTopology.LINE_STRIP) {
                continue;
            }
            Fragment.Buf buf = new Fragment.Buf();
            vim.Fragment3Def d2 = fragment.def;
            d2.exist = 0;
            // If the buffer can't be created, both outputs are nulled and the loop stops, so the
            // final check returns false.
            if (!buf.create(d2)) {
                vertices = null;
                indexes = null;
                break;
            }

            // Helper function
            void AddLineVerts(int i1, int i2, Vector3[] verts) {
                var p1 = buf.vertices[i1];
                var p2 = buf.vertices[i2];
                var d = p2 - p1;
                var orth1 = new Vector3(0, 1, 0);
                // If connection line is close to vertical, use other vector for cross-product
                if (Math.Abs(Vector3.Dot(d, orth1)) / d.magnitude > 0.99) {
                    orth1 = new Vector3(0, 0, 1);
                }
                var orth2 = Vector3.Cross(d, orth1);
                orth2.Normalize();
                orth2 *= 0.1f;

                verts[ofsVertices++] = p1;
                verts[ofsVertices++] = p2;
                verts[ofsVertices++] = p2 + orth2;
            }

            // Exceptions from loading or copying are only logged and the loop goes on with the
            // next fragment. buf.clear runs in every case.
            try {
                // A load failure nulls both outputs and stops the loop, just as a create failure
                // does.
                if (!buf.load(cadPart, d2, 0, 0)) {
                    vertices = null;
                    indexes = null;
                    break;
                }

                // Fragment-local indices are rebased onto the combined array. If earlier fragments
                // wrote 100 vertices, local index 2 becomes 102.
                int indexVertexBase = ofsVertices;
                switch (fragment.def.topology) {
                    case (int)CPTopology.TRIANGLE:
                        for (int j = 0; j < d2.verticesCount; j++) {
                            vertices[ofsVertices++] = buf.vertices[j];
                        }
                        for (int j = 0; j < d2.indicesCount; j++) {
                            indexes[ofsIndices++] = buf.surface[j] + indexVertexBase;
                        }
                        break;
                    case (int)CPTopology.LINE_SERIES:
                        // Segment j owns vertices 3j, 3j+1 and 3j+2 after the base. Its indices
                        // are written first, then AddLineVerts appends exactly those three
                        // vertices. A series pairs source vertices (0,1), (2,3) and so on.
                        var lineSeriesPieces = fragment.def.verticesCount / 2;
                        for (int j = 0; j < lineSeriesPieces; j++) {
                            indexes[ofsIndices++] = j * 3 + indexVertexBase;
                            indexes[ofsIndices++] = j * 3 + 1 + indexVertexBase;
                            indexes[ofsIndices++] = j * 3 + 2 + indexVertexBase;
                            AddLineVerts(j * 2, j * 2 + 1, vertices);
                        }
                        break;
                    case (int)CPTopology.LINE_STRIP:
                        // A strip joins consecutive source vertices (0,1), (1,2) and so on, so n
                        // vertices give n-1 triangles.
                        var lineStripPieces = fragment.def.verticesCount - 1;
                        for (int j = 0; j < lineStripPieces; j++) {
                            indexes[ofsIndices++] = j * 3 + indexVertexBase;
                            indexes[ofsIndices++] = j * 3 + 1 + indexVertexBase;
                            indexes[ofsIndices++] = j * 3 + 2 + indexVertexBase;
                            AddLineVerts(j, j + 1, vertices);
                        }
                        break;
                }
            } catch (Exception e) {
                Log.Write(e.ToString());
            }
            finally {
                buf.clear();
            }
        }

        // True unless a create or load failure nulled the outputs. A caught exception does not
        // null them.
        return vertices != null;
    }

    /// <summary>
    /// THIS is set by Open and cleared by Close and by Open's outer failure path. Close also clears
    /// Instance.
    /// </summary>
    public static SceneBuilder Handle => THIS;
    public static SceneBuilder Instance { get; private set; } = null;
    public ralveto.Project project { get; private set; }

    public Collect collect = new Collect() { Items = new List<ObjID>() };
    public string vimRootName = "VIM";

    public List<TextureMem> nativeTextures = new List<TextureMem>();
    /// <summary>
    /// Holds per-scene offsets that DoOffsetProject reads. Every path through DoOffsetProject that
    /// finds entries clears it again.
    /// </summary>
    public Dictionary<object, SceneTransformInfo> nodes_world_transform = new Dictionary<object, SceneTransformInfo>();

    #region Clipping

    public static event Action<bool> ClippingChanging;
    public static event Action<bool> ClippingModeChanged;

    private ClippingBox _clippingBox = new ClippingBox();
    /// <summary>
    /// Six slots hold two planes for each of the three box axes and are rewritten by the
    /// clippingBoxPlanes getter.
    /// </summary>
    private List<Plane> _clippingBoxPlanes = new List<Plane> { new Plane(), new Plane(), new Plane(), new Plane(), new Plane(), new Plane() };

    private static void SendClippingChanging(bool change) {
        ClippingChanging?.Invoke(change);
    }

    private static void SendClippingModeChanged(bool IsByMapClipping) {
        SceneBuilder handle = Instance;

        // Both flags are false when there is no Instance or clipping is off. With section clipping
        // on, the cube flag decides between a plane cut and a box cut.
        IsPlaneCutPresentProp.Value = handle != null && handle.Clipping && handle.IsSectionClipping && !handle.IsClippingCube;
        IsBoxCutPresentProp.Value = handle != null && handle.Clipping && handle.IsSectionClipping && handle.IsClippingCube;

        ClippingModeChanged?.Invoke(IsByMapClipping);
    }

    public bool Clipping => _clipping;
    public Plane ClippingPlane => _clippingPlane; 
    public ClippingBox clippingBox => _clippingBox;
    public List<Plane> clippingBoxPlanes { 
        get {
            // Each pair becomes plane (n, d1) at slot 2i and plane (-n, d2) at slot 2i+1. The same
            // list instance is overwritten and returned on every call, and its six slots fit at
            // most three pairs.
            var planes = _clippingBox.planes;
            for (int i = 0; i < planes.Length; i++)
            {
                var p1 = new Plane(planes[i].n, planes[i].d1);
                var p2 = new Plane(-planes[i].n, planes[i].d2);
                _clippingBoxPlanes[2 * i + 0] = p1;
                _clippingBoxPlanes[2 * i + 1] = p2;
            }
            return _clippingBoxPlanes;
        } 
    }
    
    public bool IsSectionClipping { get; private set; }
    public bool IsClippingCube { get; private set; }
    public bool IsMapClipping { get; private set; }
    public float MapClippingLevel { get; private set; }

    /// <summary>
    /// Loads the plane into shader slot 1, switches to section mode without the cube, stores the
    /// plane and then enables clipping. All of this runs inside one AccumulateChangesS scope.
    /// </summary>
    public void SetClippingPlane(Vector3 normal, float D, bool silently = false) {
        using (V50.UndoRedo3D.AccumulateChangesS()) {
            Shader.SetGlobalFloat(ClipA1PropertyId, normal.x);
            Shader.SetGlobalFloat(ClipB1PropertyId, normal.y);
            Shader.SetGlobalFloat(ClipC1PropertyId, normal.z);
            Shader.SetGlobalFloat(ClipD1PropertyId, D);
            // The second distance is D + 20, so D = 5 writes 25.
            Shader.SetGlobalFloat(ClipD2PropertyId, D + 20);

            SetSectionClipping(true, false);
            ToggleCubeCut(false);

            _clippingPlane.normal = normal;
            _clippingPlane.distance = D;

            ToggleClipping(true, silently, false);
        }
    }

    /// <summary>
    /// The shader flag and the env mark are written on every call. The mode-changed event fires
    /// only when the flag actually flips.
    /// </summary>
    private void SetSectionClipping(bool clip, bool isByMapClipping) {
        bool wasSectionClipping = IsSectionClipping;
        IsSectionClipping = clip;
        Shader.SetGlobalFloat(IsSectionCutPropertyId, clip ? 1 : 0);
        if (wasSectionClipping != IsSectionClipping) {
            SendClippingModeChanged(isByMapClipping);
        }
        EnvClippingModeChanged();
    }

    private void ToggleCubeCut(bool enabled) {
        bool wasClippingCube = IsClippingCube;
        IsClippingCube = enabled;
        Shader.SetGlobalFloat(IsCubeCutPropertyId, enabled ? 1 : 0);
        if (wasClippingCube != IsClippingCube) {
            SendClippingModeChanged(false);
        }
        EnvClippingModeChanged();
    }

    /// <summary>
    /// Notifications come before the early return. Enabling notifies even when clipping is already
    /// on, while disabling notifies only when clipping was on. The keyword, settings and edge
    /// effect change only on a real transition.
    /// </summary>
    private void ToggleClipping(bool enable, bool silently, bool isByMapClipping) {
        if (!silently) {
            if (enable)
                SendClippingChanging(true);
            else if (_clipping)
                SendClippingChanging(false);
        }

        if (_clipping == enable)
            return;

        _clipping = enable;

        if (enable) {
            Shader.EnableKeyword("CLIPPING_PLANE");
            SettingsServiceBase.Instance.CurrentSettings.IsClippingActivated = true;

            // force edge detect effect temporary disabling
            if (edgeEffect == null && UnityHelpersShared.Camera3d != null)
                edgeEffect = UnityHelpersShared.Camera3d.GetComponent<UnityStandardAssets.ImageEffects.EdgeDetectEffectNormals>();

            if (edgeEffect != null) {
                lastEdgeEffect = edgeEffect.enabled;
                edgeEffect.enabled = false;
            }
        }
        else {
            Shader.DisableKeyword("CLIPPING_PLANE");
            // Each step on the disable path is guarded and logs its exception, so a settings
            // failure still lets the edge effect be restored.
            try {
                if (SettingsServiceBase.Instance != null) {
                    SettingsServiceBase.Instance.CurrentSettings.IsClippingActivated = false;
                }
            }
            catch (Exception e) {
                Debug.LogException(e);
            }

            // restore edge detect effect disabling
            try {
                if (edgeEffect != null) {
                    edgeEffect.enabled = lastEdgeEffect;
                }
            }
            catch (Exception e) {
                Debug.LogException(e);
            }
        }

        // Culling and the mode event follow every actual on/off transition.
        RefreshCulling();

        SendClippingModeChanged(isByMapClipping);
        EnvClippingModeChanged();
    }

    public void TurnOffClippingHighlight() {
        // Sets the thickness to -1 through the same setter.
        SetClippingHighlightThickness(-1);
    }

    public void SetClippingHighlightThickness(float thickness) {
        // Approximately skips re-sending a shader global when the value is effectively unchanged.
        if (!Mathf.Approximately(clippingHighlightThickness, thickness)) {
            clippingHighlightThickness = thickness;
            Shader.SetGlobalFloat(HighlightThicknessPropertyId, clippingHighlightThickness);
        }
    }

    /// <summary>
    /// Map clipping is tracked apart from section clipping, but both share the CLIPPING_PLANE
    /// keyword through ToggleClipping.
    /// </summary>
    public void SetMapClipping(float ylevel, bool silently = false) {
        IsMapClipping = true;
        MapClippingLevel = ylevel;

        Shader.SetGlobalFloat(MapLevelPropertyId, ylevel);
        Shader.SetGlobalFloat(IsMapEnabledPropertyId, 1);

        ToggleClipping(true, silently, true);
    }

    public void DisableMapClipping(bool silently = false) {
        IsMapClipping = false;
        Shader.SetGlobalFloat(IsMapEnabledPropertyId, 0);

        // Since IsMapClipping was just cleared, clipping goes off only when section clipping is
        // off too.
        if (!IsSectionClipping && !IsMapClipping) {
            ToggleClipping(false, silently, true);
        }
    }

    public void DisableSectionClipping(bool silently = false) {
        using (V50.UndoRedo3D.AccumulateChangesS()) {
            SetSectionClipping(false, false);

            if (!IsSectionClipping && !IsMapClipping) {
                ToggleClipping(false, silently, false);
            }
        }
    }

    /// <summary>
    /// Clears the SceneSheet singleton, then disables all clipping if an instance exists.
    /// </summary>
    public static void ClearSectionCut() {
        Singleton<SceneSheet>.Instance.Clear();
        Instance?.DisableClipping();
    }

    public void DisableClipping(bool silently = false) {
        // The value is passed as the isByMapClipping argument of both calls.
        bool accumulated = false; // accumulate inside function calls
        SetSectionClipping(false, accumulated);
        DisableMapClipping(silently);
        // If DisableMapClipping already turned clipping off, this call sends no second
        // notification and returns at the unchanged-state check.
        ToggleClipping(false, silently, accumulated);
    }

    /// <summary>
    /// Each of the three axes P, K and M supplies a normal and two distances. They go into shader
    /// slot pairs 1/2, 3/4 and 5/6.
    /// </summary>
    public void SetClippingCube(Vector3 normal_P, float dp1, float dp2,
                                Vector3 normal_K, float dk1, float dk2,
                                Vector3 normal_M, float dm1, float dm2, bool silently = false) {
        using (V50.UndoRedo3D.AccumulateChangesS()) {
            Shader.SetGlobalFloat(ClipA1PropertyId, normal_P.x);
            Shader.SetGlobalFloat(ClipB1PropertyId, normal_P.y);
            Shader.SetGlobalFloat(ClipC1PropertyId, normal_P.z);
            Shader.SetGlobalFloat(ClipD1PropertyId, dp1);
            Shader.SetGlobalFloat(ClipD2PropertyId, dp2);

            Shader.SetGlobalFloat(ClipA3PropertyId, normal_K.x);
            Shader.SetGlobalFloat(ClipB3PropertyId, normal_K.y);
            Shader.SetGlobalFloat(ClipC3PropertyId, normal_K.z);
            Shader.SetGlobalFloat(ClipD3PropertyId, dk1);
            Shader.SetGlobalFloat(ClipD4PropertyId, dk2);

            Shader.SetGlobalFloat(ClipA5PropertyId, normal_M.x);
            Shader.SetGlobalFloat(ClipB5PropertyId, normal_M.y);
            Shader.SetGlobalFloat(ClipC5PropertyId, normal_M.z);
            Shader.SetGlobalFloat(ClipD5PropertyId, dm1);
            Shader.SetGlobalFloat(ClipD6PropertyId, dm2);

            SetSectionClipping(true, false);
            ToggleCubeCut(true);

            TwoPlanes twoPlanes = _clippingBox.planes[0];
            twoPlanes.n = normal_P;
            twoPlanes.d1 = dp1;
            twoPlanes.d2 = dp2;

            twoPlanes = _clippingBox.planes[1];
            twoPlanes.n = normal_K;
            twoPlanes.d1 = dk1;
            twoPlanes.d2 = dk2;

            twoPlanes = _clippingBox.planes[2];
            twoPlanes.n = normal_M;
            twoPlanes.d1 = dm1;
            twoPlanes.d2 = dm2;


            // Clipping is enabled last, so the mode event it raises already sees the section and
            // cube flags set above.
            ToggleClipping(true, silently, false);
        }
    }
    #endregion

    /// <summary>
    /// Culling is on exactly when the double-sided materials setting is off.
    /// </summary>
    private void RefreshCulling() {
        // we should separate outside, use setter
        IsCullingOn = !SettingsServiceBase.Instance.CurrentSettings.AreTotalDoubleSidedMaterialsEnabled;
    }

    private bool _isCullingOn = true;
    public bool IsCullingOn {
        get => _isCullingOn;
        // Acts only on a change. Culling on writes CullMode.Off and transparency 1; culling off
        // writes CullMode.Back and transparency 0.5. A render request follows either way.
        set {
            if (_isCullingOn == value)
                return;

            _isCullingOn = value;

            //0 - disabled
            //1 - front
            //2 - back

            if (_isCullingOn) {
                Shader.SetGlobalInt(DoubleSidedGlobalPropertyId, (int)CullMode.Off);
                transparencyFactor = 1f;
            }
            else {
                Shader.SetGlobalInt(DoubleSidedGlobalPropertyId, (int)CullMode.Back);
                transparencyFactor = 0.5f;
            }

            renderDisableScreenshotRequest(true);
        }
    }

    private void EnvClippingModeChanged() {
        // Marks the env state so the clipping change is picked up later.
        env.ClippingModeChanged = true;
    }

    public float transparencyFactor = 1;

    private bool _aviMode = false;
    public bool IsAviMode {
        get => _aviMode;
        set {
            if (_aviMode == value)
                return;

            // Only entering this mode requests a render; leaving it just clears the flag.
            if (value)
                renderDisableScreenshotRequest(false);

            _aviMode = value;
        }
    }
    public bool IsAviModeFrameReady {
        get {
            if (!IsAviMode)
                return false;

            // A frame is ready when the camera has moved less than 0.1 units and its Euler angles
            // less than 0.001 since env's last recorded pose, and no scene streaming is running.
            return Vector3.Distance(env.CameraLastPosition, cameraTransform.position) < 0.1f
                && Vector3.Distance(env.CameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f
                && !SceneStreamingInProgress;
        }
    }

    #region Less important

    /// <summary>
    /// Returns the translation that recentres the project. The config flag forces identity.
    /// Otherwise the value named median is the mean offsetViewerCS of the visible scenes, which
    /// ComputeProjectCenter's box centre replaces when available. Two visible scenes at x = 10 and
    /// x = 30 give x = 20. An empty dictionary gives identity.
    /// </summary>
    private vim.Transform_d DoOffsetProject(TreeModelScene treeModel) {
        if (ralveto.Utils.GlobalConfig.SettingsInstance.CD_Flags.HasFlag(ralveto.Utils.GlobalConfig.ConfigFile.ClashDetectFlags.DisableProjectOffset)) {
            Debug.Log($"================ ProjectOffset is turned off ===================");
            nodes_world_transform.Clear();
            return vim.Transform_d.CreateIdentity();
        }

        if (nodes_world_transform.Count > 0) {
            var median = new vim.Vector3d();
            int numVisibleScenes = 0;
            foreach (var item in nodes_world_transform) {

                if (!item.Value.invisible) {
                    ++numVisibleScenes;
                    median += item.Value.offsetViewerCS;
                }
            }
            // With entries present but none visible, the dictionary is cleared and identity is
            // returned.
            if (numVisibleScenes == 0) {
                Log.Write("  no visible scenes");
                nodes_world_transform.Clear();
                return vim.Transform_d.CreateIdentity();
            }
            median /= numVisibleScenes;

            // If the lambda doesn't reach its assignment, the mean stays in use. A non-empty
            // far-scenes report is queued as a message and logged.
            RevisionControl.Try(() => {
                Debug.Log($"{numVisibleScenes} visbilble scenes (total: {nodes_world_transform.Count})");

                (vim.BoundingBoxXYZ projectCenter, FarScenesReport farScenesReport) = ComputeProjectCenter();

                if (projectCenter != null) {
                    median = projectCenter.GetCenter();

                    if (farScenesReport != null && !farScenesReport.IsEmpty) {
                        LSingleton<MessagesQueue>.Instance.AddFarScenesMessage(farScenesReport);
                        Log.Write(farScenesReport.GetLogMessage());
                    }
                }
                return ResultInfo.Ok;
            }, "ComputeProjectCenter");

            // The scenes are shifted by the same vector that the returned translation carries.
            treeModel.OffsetScenes(median);
            var result = vim.Transform_d.CreateTranslation(median.x, median.y, median.z);
            nodes_world_transform.Clear();

            return result;
        }

        return vim.Transform_d.CreateIdentity();
    }

    Dictionary<string, CadPartCacheItem> cadPartsCache;

    /// <summary>
    /// Keeps the first part for each part_external_uuid and skips duplicates. The dictionary is
    /// fully built before the parallel loop, which only reads keys and sets storage on existing
    /// items.
    /// </summary>
    void makeCadPartsCache () {
        cadPartsCache = new Dictionary<string, CadPartCacheItem>();
        List<ralveto.Project.CadPart> pcads = project.Prj5_GetCadParts();
        foreach (var src in pcads) {
            if (!cadPartsCache.ContainsKey(src.part_external_uuid)) {
                var item = new CadPartCacheItem() { cadPart = src };
                cadPartsCache.Add(src.part_external_uuid, item);
            }
        }

        Parallel.ForEach(pcads, cadPart => {
            // A null scene_definition or an empty path leaves storage unset. Open failures are
            // logged and also leave it unset.
            string path = cadPart.scene_definition?.FullLocalPathByIndex(0);
            if (!string.IsNullOrEmpty(path)) {
                try {
                    var storage = vim.FolderStorage3.Open(path);

                    cadPartsCache[cadPart.part_external_uuid].storage = storage;
                }
                catch (Exception exc) {
                    Log.Write(exc.ToString());
                }
            }
        });
        return;
    }

    void clearCadPartsCache() {
        cadPartsCache = null;
    }

    /// <summary>
    /// Closes any current scene first, then makes this one current. Each CAD must pass OpenProps
    /// and AddCad to stay in the list.
    /// </summary>
    public ResultInfo Open(ralveto.Project project) {
        THIS?.Close();

        try {
            THIS = this;
            this.project = project;

            using (new ralveto.Utils.LogStopwatch("SceneBuilder.Open Cads")) {
                nodes_world_transform.Clear();
                var treeModelSceneImpl = new TreeModelScene(THIS);
                this.treeModelSceneImpl = treeModelSceneImpl;

                this.cads = new List<Cad>();

                // Starts with one null entry, so index 0 holds no instance.
                instanceCadParts = new() { null };

                var pcads = project.Prj4_GetCads();
                makeCadPartsCache();

                int cadIndex = 0;

                try {
                    foreach (var pcad in pcads) {
                        using (new ralveto.Utils.LogStopwatch($"cad #{cadIndex++}")) {
                            var cad = new Cad(this);
                            if (!cad.OpenProps(pcad)) {
                                continue;
                            }

                            Log.Write("cadName='" + cad.Name + "'");

                            cads.Add(cad);

                            // On an AddCad failure, instance parts appended during the attempt are
                            // removed. A count of 5 before and 8 after removes 3 entries starting
                            // at index 5.
                            int oldInstancesCount = instanceCadParts.Count;
                            // NOTE: Delegate management to treeModel (now it is parsing only headElements)
                            if (!treeModelSceneImpl.AddCad(cad)) {
                                cads.Remove(cad);

                                int addedInstancesCount = instanceCadParts.Count - oldInstancesCount;
                                if (addedInstancesCount > 0)
                                    instanceCadParts.RemoveRange(oldInstancesCount, addedInstancesCount);

                                cad.CloseProps();
                                continue;
                            }
                        }
                    }
                } catch (Exception e) {
                    // An exception in the loop closes everything and returns InvalidArgument. The
                    // finally block drops the parts cache on every path, success included.
                    Close();
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.InvalidArgument, e.Message, e);
                } finally {
                    clearCadPartsCache();
                }
                FirstUpdateProjectOffset();
            }

            return ResultInfo.Ok;
        } catch (Exception e) {
            // Failures outside the loop clear THIS and return InvalidArgument without calling
            // Close.
            THIS = null;
            Log.Write(e.ToString());
            return new ResultInfo(Result.InvalidArgument, e.Message, e);
        }
    }

    /// <summary>
    /// Used after opening: it applies the offset, selects the heads and binds the 3D view.
    /// UpdateProjectOffset instead binds after a move, bumps revision_combined and requests a
    /// render.
    /// </summary>
    public void FirstUpdateProjectOffset() {
        var offset = DoOffsetProject(treeModelSceneImpl);
        treeModelSceneImpl.SetSelectedHeads();
        bind3DAfterOpen(offset);

    }
    public void UpdateProjectOffset() {
        var offset = DoOffsetProject(treeModelSceneImpl);
        bind3DAfterMoved(offset);
        ++env.revision_combined;
        renderDisableScreenshotRequest(false);
    }

    /// <summary>
    /// Converts bytes to mebibytes: 1048576 gives 1.
    /// </summary>
    static float memMB(long l) => l / (1024f * 1024f);
    /// <summary>
    /// Teardown runs in this order: 3D unbinding, tree cancel, then, when Instance is set, clash
    /// close, clipping off, the RefreshCulling unsubscribe, thread stop and file-map reset. After
    /// that come the test fit, tree and CAD clearing, the nulling of references and a forced GC.
    /// </summary>
    public void Close() {
        bind3dBeforeClose();

        treeModelSceneImpl?.Cancel();

        if (Instance != null) {
            clashDetectClose();

            // turn off clipping when closing scene (revit clashdetect task 129241)
            DisableClipping();
            SettingsServiceBase.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged -= RefreshCulling;

            threadStop();
            fileMapManager.Reset();  //то есть закрывает
        }

        TestFitClear();

        // Dispose Cads
        treeModelSceneImpl?.Clear();
        cads?.ForEach((cad) => {
            cad.Clear();
        });

        instanceCadParts = null;

        nativeTextures = null;

        treeModelSceneImpl = null;
        cads = null;
        this.project = null;
        THIS = null;
        Instance = null;

        GC.Collect();
    }

    /// <summary>
    /// Reads and writes update.checkCameraEnable directly.
    /// </summary>
    public bool CheckCameraEnable {
        get => update.checkCameraEnable;
        set => update.checkCameraEnable = value;
    }
    #endregion
}
