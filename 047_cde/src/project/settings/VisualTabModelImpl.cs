/*
 * Keeps an editable copy of the loaded project's visual-tab editor settings: watermark path,
 * shadow and double-sided material flags, point-cloud size, level, grids, zones and 2D sorting
 * rules. A lazily created singleton reads these from the project's editor scene settings. It keeps
 * baseline copies of the scalar values (the fields ending in 0) and a sticky changed flag for each
 * model value, and recomputes IsChanged after each accepted edit. Setters are refused while the
 * host database is locked or the project does not enable the required operation. ApplyChanges
 * writes the working values back to the project, Revert and database notifications reload them,
 * and OnModelWasChanged tells listeners to refresh.
 */
using amazon.lib;

using aux;

using @async;


using System;

using UnityEngine;

using vim;

namespace project.settings
{
    public sealed class VisualTabModelImpl : IVisualTabModel
    {
        static VisualTabModelImpl instance;
        /// <summary>
        /// Holds the project object that was last loaded successfully, so Instance reloads only
        /// when LoadedProject.Instance points to a different object.
        /// </summary>
        static ralveto.Project last_project;

        /// <summary>
        /// Succeeds only for a non-null project that is not disposed: with a null project,
        /// `prj?.IsDisposed == false` compares null to false and yields false.
        /// </summary>
        bool tryGetProject(out ralveto.Project project)
        {
            ralveto.Project prj = LoadedProject.Instance;
            if (prj?.IsDisposed == false)
            {
                project = prj;
                return true;
            }
            else
            {
                project = null;
                return false;
            }
        }
        /// <summary>
        /// Resets each working value together with its baseline so SomethingChanges finds no
        /// difference; the cloud point size goes to the minimum, not to the 0.1 default used when
        /// loading.
        /// </summary>
        void clean()
        {
            _areShadowsForciblyDisabled = _areShadowsForciblyDisabled0 = false;
            _waterMarkPath = _waterMarkPath0 = null;
            _areDoubleSidedMaterialsForsiblyEnabled = _areDoubleSidedMaterialsForsiblyEnabled0 = false;
            _cloudPointSize0 = _cloudPointSize = minCloudPointSize;
            _level = default; _grids = default; _zones = default; _Sorting2dRules = default;
            _levelChanged = _gridsChanged = _zonesChanged = _Sorting2dRulesChanged = false;
        }
        /// <summary>
        /// When no usable project exists, state is cleared and last_project is left as it was, so
        /// the next Instance access tries to load again. Listeners are notified only when fire is
        /// true.
        /// </summary>
        void Load(bool fire = false)
        {
            if (!tryGetProject(out var p))
            {
                clean();
                return;
            }
            last_project = LoadedProject.Instance;
            EditorSceneSettingsLoaded();
            if (fire)
            {
                FierOnModelWasChanged();
            }
        }
        /// <summary>
        /// Handles both project-manager events. For an opened project, any pending edits are
        /// discarded by clearing the change flags and reloading, and listeners are notified.
        /// </summary>
        void dbChanged()
        {
            if (!tryGetProject(out var p)) return;
            if (p.IsOpened)
            {
                IsChanged = false;
                IsChangedBakingRequired = false;
                Load(true);
            }
        }
        /// <summary>
        /// Private, so it runs only from Instance, which subscribes the two database handlers once
        /// for the singleton's lifetime.
        /// </summary>
        VisualTabModelImpl()
        {
            Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += dbChanged;
            Singleton<ProjectManager>.Instance.Prj4_LoadedEditorSettings += dbChanged;
        }

        public static VisualTabModelImpl Instance
        {
            get
            {
                // Every access, not just the first, compares against last_project and reloads
                // silently (no event) when another project has been loaded.
                if (instance == null) instance = new VisualTabModelImpl();
                instance.tryReloadProjectData();
                return instance;
            }
        }

        void tryReloadProjectData()
        {
            if (last_project != LoadedProject.Instance) Load();
        }

        public void ReloadProjectData() => Load(true);

        /// <summary>
        /// Has a side effect: each time it reports busy it also shows the locked-project error, so
        /// every rejected setter call shows a message.
        /// </summary>
        bool isBusyDB
        {
            get
            {
                if (DorviLin.ViewerMasterShared.Instance != null && DorviLin.ViewerMasterShared.Instance.IsLockHostDB)
                {
                    SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ErrorProjectIsLocked);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Paths are compared case-insensitively first. When they differ, both files are hashed, so
        /// a different path to identical contents counts as equal. A null or empty path on either
        /// side, or any exception while hashing (for example a missing file), counts as different.
        /// </summary>
        bool WaterMarkFilesEquals()
        {
            if (string.Compare(_waterMarkPath, _waterMarkPath0, true) == 0) return true;
            if (string.IsNullOrEmpty(_waterMarkPath0) || string.IsNullOrEmpty(_waterMarkPath)) return false;
            try
            {
                var hash = Hash.file(_waterMarkPath0, -1);
                var hash1 = Hash.file(_waterMarkPath, -1);
                return hash == hash1;
            }
            catch
            {
            }
            return false;
        }

        bool SomethingBakingChanges => !WaterMarkFilesEquals();
        /// <summary>
        /// The model flags are set on every assignment, even of an equal value, so once Level,
        /// Grids, Zones or Sorting2dRules has been assigned it counts as changed until a reload or
        /// ApplyChanges.
        /// </summary>
        bool SomethingChanges => SomethingBakingChanges || _areShadowsForciblyDisabled != _areShadowsForciblyDisabled0
                || _areDoubleSidedMaterialsForsiblyEnabled != _areDoubleSidedMaterialsForsiblyEnabled0 || _cloudPointSize0 != _cloudPointSize
                || _levelChanged || _gridsChanged || _zonesChanged || _Sorting2dRulesChanged;


        /// <summary>
        /// _waterMarkPath is the working value and _waterMarkPath0 the baseline from the last load.
        /// </summary>
        string _waterMarkPath, _waterMarkPath0;
        public string WatermarkFilePath
        {
            get
            {
                // A stored path is returned only while the file exists locally. Otherwise each get
                // starts RequestWatermarkContent and returns null until the download sets the path
                // and raises OnModelWasChanged.
                if (string.IsNullOrEmpty(_waterMarkPath))
                    return null;
                if (System.IO.File.Exists(_waterMarkPath))
                    return _waterMarkPath;

                RequestWatermarkContent();
                return null;
            }

            set
            {
                if (string.Compare(_waterMarkPath, value, true) == 0) return;
                // User edits are ignored while a download is running, so the downloaded file name
                // is not mixed with a value set in the meantime.
                if (requestWatermark) return;
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b1111)) != true) return;

                _waterMarkPath = value;
                IsChanged = SomethingChanges;
                // Only watermark edits update IsChangedBakingRequired; the other setters leave it
                // alone.
                IsChangedBakingRequired = SomethingBakingChanges;
                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Set only for the duration of the awaited content request in RequestWatermarkContent.
        /// </summary>
        bool requestWatermark;
        /// <summary>
        /// Does nothing when there is no project or the project holds no watermark content. The
        /// error delegate turns an exception into a failed result with a null file name.
        /// </summary>
        async void RequestWatermarkContent()
        {
            if (!tryGetProject(out var prj))
                return;

            var content = prj.GetContent(ralveto.db.ContentType.e_watermark);
            if (content == null)
                return;

            requestWatermark = true;
            var (res, filename) = await vim.AppOp.Exec.Project("RequestContent e_watermark", (ctx) =>
            {
                return RevisionControl.RequestContentByIndexAsync(ctx, null, content, 0);
            },
            (ex) => (RevisionControl.ProcessAsyncExceptionInfo(ex), null));

            requestWatermark = false;

            // On success the downloaded file replaces the working path only; the baseline is
            // unchanged, and WaterMarkFilesEquals then compares the two by hash. A user cancel is
            // neither applied nor logged.
            if (res.IsOk)
            {
                if (string.IsNullOrEmpty(filename))
                    _waterMarkPath = null;
                else
                    _waterMarkPath = filename;
                FierOnModelWasChanged();
            }
            else if (!res.IsUserCancel)
            {
                Debug.LogError($"request watermak failed: {res}");
            }
        }


        /// <summary>
        /// _areShadowsForciblyDisabled is the working value and _areShadowsForciblyDisabled0 the
        /// baseline from the last load.
        /// </summary>
        bool _areShadowsForciblyDisabled, _areShadowsForciblyDisabled0;
        public bool AreShadowsForciblyDisabled
        {
            get => _areShadowsForciblyDisabled;
            set
            {
                // The equality check comes first, so assigning the current value neither shows the
                // busy error nor raises the event.
                if (_areShadowsForciblyDisabled == value) return;
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b1111)) != true) return;

                _areShadowsForciblyDisabled = value;
                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }


        /// <summary>
        /// _areDoubleSidedMaterialsForsiblyEnabled is the working value and
        /// _areDoubleSidedMaterialsForsiblyEnabled0 the baseline from the last load.
        /// </summary>
        bool _areDoubleSidedMaterialsForsiblyEnabled, _areDoubleSidedMaterialsForsiblyEnabled0;
        public bool AreDoubleSidedMaterialsForsiblyEnabled
        {
            get => _areDoubleSidedMaterialsForsiblyEnabled;
            set
            {
                if (_areDoubleSidedMaterialsForsiblyEnabled == value) return;
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b1111)) != true) return;

                _areDoubleSidedMaterialsForsiblyEnabled = value;
                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Level, grids, zones and sorting rules have no baseline copy; a change is tracked only by
        /// the matching flag.
        /// </summary>
        LevelModel _level;
        bool _levelChanged;
        public LevelModel Level
        {
            get => _level;
            // There is no equality check, so assigning the same value still marks the level as
            // changed. Delegates to SilentLevel, then notifies.
            set
            {
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b100001)) != true) return;

                SilentLevel = value;
                FierOnModelWasChanged();
            }
        }
        /// <summary>
        /// Write-only variant that stores the value and updates IsChanged without raising
        /// OnModelWasChanged; it repeats the guards because it can be called directly.
        /// </summary>
        public LevelModel SilentLevel
        {
            set
            {
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b100001)) != true) return;

                _level = value;
                _levelChanged = true;
                IsChanged = SomethingChanges;
            }
        }

        GridModels _grids;
        bool _gridsChanged;
        public GridModels Grids
        {
            get => _grids;
            set
            {
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b100001)) != true) return;

                SilentGrids = value;
                FierOnModelWasChanged();
            }
        }
        /// <summary>
        /// Like SilentLevel: stores the grids and sets the flag without notifying listeners.
        /// </summary>
        public GridModels SilentGrids
        {
            set
            {
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b100001)) != true) return;

                _grids = value;
                _gridsChanged = true;
                IsChanged = SomethingChanges;
            }
        }

        ZonesModel _zones;
        bool _zonesChanged;
        /// <summary>
        /// Unlike Level and Grids, this has no silent variant; each accepted assignment notifies
        /// listeners.
        /// </summary>
        public ZonesModel Zones
        {
            get => _zones;
            set
            {
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b100001)) != true) return;

                _zones = value;
                _zonesChanged = true;
                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }

        vim.SSorting2dRules _Sorting2dRules;
        bool _Sorting2dRulesChanged;
        public vim.SSorting2dRules Sorting2dRules
        {
            get => _Sorting2dRules;
            set
            {
                if (isBusyDB) return;
                // Uses a different operation mask from the level, grid and zone setters, so it can
                // be allowed or refused on its own.
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b10001)) != true) return;

                _Sorting2dRules = value;
                _Sorting2dRulesChanged = true;
                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }


        /// <summary>
        /// Range enforced by the CloudPointSize setter; values read from stored settings are not
        /// clamped.
        /// </summary>
        public const float minCloudPointSize = 0.01f, maxCloudPointSize = 2f;
        const float defaultCloudPointSize = 0.1f;
        float _cloudPointSize, _cloudPointSize0;
        public float CloudPointSize
        {
            get => _cloudPointSize;
            set
            {
                // Input is clamped before comparing, e.g. 5 becomes 2 and 0 becomes 0.01, and a
                // clamped value approximately equal to the current one is ignored.
                value = Mathf.Clamp(value, minCloudPointSize, maxCloudPointSize);
                if (Mathf.Approximately(_cloudPointSize, value)) return;
                if (isBusyDB) return;
                if (LoadedProject.Instance?.IsEnable((vim.Marker.OP)(0b1111)) != true) return;

                _cloudPointSize = value;
                // Pushed into the current settings immediately, not only when ApplyChanges runs;
                // Revert and reloads push the loaded value again.
                SettingsServiceBase.Instance.CurrentSettings.PointCloudSize = _cloudPointSize;
                IsChanged = SomethingChanges;
                FierOnModelWasChanged();
            }
        }


        void FierOnModelWasChanged() => OnModelWasChanged?.Invoke();
        public event Action OnModelWasChanged;

        public bool IsChanged { get; private set; }

        bool IsChangedBakingRequired { get; set; }


        /// <summary>
        /// Returns null when nothing changed, the database is busy, there is no project or writing
        /// throws; on success it returns a process that is already finished with Ok. The current
        /// stored settings are reused when present, so parts this method does not set are kept.
        /// </summary>
        public IAsyncProcess ApplyChanges()
        {
            if (!IsChanged) return null;
            if (isBusyDB) return null;
            if (!tryGetProject(out var prj)) return null;

            try
            {
                var editorSettings = prj.Prj5_EditorSceneSettings() ?? new ralveto.JsonSerializable.EditorSettings();
                editorSettings.ProjectSettings.WatermarkEnabled = !string.IsNullOrEmpty(_waterMarkPath);
                editorSettings.ProjectSettings.WatermarkPath = _waterMarkPath;
                // A level is written only when an entity is selected; with an empty id the
                // previously stored level remains. If Find fails or SceneProps is missing,
                // entityId stays default and its sceneBindUniqueId is stored with the name.
                if (!_level.LinkIdNamed.EntityId.Equals(ralveto.Project.Props5.EntityID.Empty))
                {
                    ralveto.Project.PermanentInstanceCadPartId entityId = default;
                    SceneProps.Instance?.Find(_level.LinkIdNamed.EntityId, out entityId);
                    var level = new SLevelModel
                    {
                        IsUseLevelAbovePoint = _level.IsUseLevelAbovePoint,
                        linkIdNamed = new()
                        {
                            Name = _level.LinkIdNamed.Name,
                            sceneBindUniqueId = entityId.sceneBindUniqueId
                        }
                    };
                    editorSettings.ProjectSettings.Level = level;
                }
                // Grids are always rewritten, and a null link list becomes an empty list; each
                // link is resolved the same way as the level.
                var grids = new SGridModels
                { 
                    IsStoreGridIntersectionsInProximity = _grids.IsStoreGridIntersectionsInProximity,
                    ProximityOfGridIntersections = _grids.ProximityOfGridIntersections,
                    linkIdNameds = new(),
                };
                if (_grids.LinkIdNameds != null)
                {
                    foreach (var id in _grids.LinkIdNameds)
                    {
                        ralveto.Project.PermanentInstanceCadPartId entityId = default;
                        SceneProps.Instance?.Find(id.EntityId, out entityId);
                        grids.linkIdNameds.Add(new()
                        {
                            sceneBindUniqueId = entityId.sceneBindUniqueId,
                            Name = id.Name
                        });
                    }
                }
                editorSettings.ProjectSettings.Grids = grids;
                {
                    // Zones are always replaced; a null SearchSetRef is stored as null.
                    editorSettings.ProjectSettings.Zones = new SZonesModel
                    {
                        SearchSetRef = _zones.SearchSetRef?.create()
                    };
                }
                editorSettings.ProjectSettings.Sorting2dRules = _Sorting2dRules;
                editorSettings.LmSettings.AreShadowsForciblyDisabled = _areShadowsForciblyDisabled;
                editorSettings.LmSettings.AreDoubleSidedMaterialsForsiblyEnabled = _areDoubleSidedMaterialsForsiblyEnabled;
                editorSettings.LmSettings.CloudPointSize = _cloudPointSize;
                // Clears the change flags before the project update call; the baseline fields are
                // not touched here.
                _levelChanged = _gridsChanged = _zonesChanged = _Sorting2dRulesChanged = false;
                IsChanged = false;
                IsChangedBakingRequired = false;
                prj.Prj5_UpdateEditorSceneSettings(editorSettings);
                var r = new vibAsyncProcess();
                r.Finish(ResultInfo.Ok);
                return r;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        void EditorSceneSettingsLoaded()
        {
            // Turns a stored scene-bind id back into an entity id. If no matching entity is found
            // or its head is not visible, it yields EntityID.Invalid but keeps the stored name.
            ralveto.Project.Props5.EntityIdNamed convert(vim.sPermanentLinkIdNamed link)
            {
                ralveto.Project.PermanentInstanceCadPartId entityId = new() { sceneBindUniqueId = link.sceneBindUniqueId };
                ralveto.Project.Props5.EntityID id = ralveto.Project.Props5.EntityID.Invalid;
                if (SceneProps.Instance != null && SceneProps.Instance.Find(entityId, out var entity) && SceneProps.Instance.IsHeadVisible(entity))
                    id = entity;
                return new(id, link.Name);
            }

            if (!tryGetProject(out var prj)) { clean(); return; }
            var ses = prj.Prj5_EditorSceneSettings();
            if (ses == null) { clean(); return; }
            // Model values are reset before reading so sections that are absent end up at their
            // defaults; each section has its own try so one that fails to read does not stop the
            // others.
            _waterMarkPath = null;
            _level = default; _grids = default;
            _zones = default;
            _Sorting2dRules = default;
            if (ses.ProjectSettings != null)
            {
                if (ses.ProjectSettings.WatermarkEnabled)
                    _waterMarkPath = ses.ProjectSettings.WatermarkPath;

                if (ses.ProjectSettings.Level != null)
                {
                    try
                    {
                        var level = ses.ProjectSettings.Level.Value;
                        _level.LinkIdNamed = convert(level.linkIdNamed);
                        _level.IsUseLevelAbovePoint = level.IsUseLevelAbovePoint;
                    }
                    catch (System.Exception ex)
                    {
                        amazon.lib.Log.Write(ex.ToString());
                    }
                }
                else if (ses.ProjectSettings.AppliedGridAndLayersSceneId != null)
                {
                    ralveto.Project.PermanentInstanceCadPartId entityId = new() { sceneBindUniqueId = ses.ProjectSettings.AppliedGridAndLayersSceneId.SceneBindUniqueId };
                    ralveto.Project.Props5.EntityID id = ralveto.Project.Props5.EntityID.Invalid;
                    if (SceneProps.Instance != null && SceneProps.Instance.Find(entityId, out var entity) && SceneProps.Instance.IsHeadVisible(entity))
                        id = entity;
                    _level.LinkIdNamed = new(id, SceneProps.Instance?.GetEvvirelName(id));
                }
                if (ses.ProjectSettings.Grids != null)
                {
                    try
                    {
                        var grids = ses.ProjectSettings.Grids.Value;
                        _grids.IsStoreGridIntersectionsInProximity = grids.IsStoreGridIntersectionsInProximity;
                        _grids.ProximityOfGridIntersections = grids.ProximityOfGridIntersections;
                        if (grids.linkIdNameds != null)
                        {
                            _grids.LinkIdNameds = new();
                            foreach (var link in grids.linkIdNameds)
                            {
                                _grids.LinkIdNameds.Add(convert(link));
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        amazon.lib.Log.Write(ex.ToString());
                    }
                }
                if (ses.ProjectSettings.Zones != null)
                {
                    try
                    {
                        var zones = ses.ProjectSettings.Zones.Value;
                        if (zones.SearchSetRef != null)
                        {
                            _zones.SearchSetRef = new(zones.SearchSetRef);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        amazon.lib.Log.Write(ex.ToString());
                    }
                }
                if (ses.ProjectSettings.Sorting2dRules != null)
                {
                    try
                    {
                        var r = ses.ProjectSettings.Sorting2dRules.Value;
                        _Sorting2dRules = r;
                    }
                    catch (System.Exception ex)
                    {
                        amazon.lib.Log.Write(ex.ToString());
                    }
                }
            }
            // With no LmSettings, the two flags and the cloud size keep their previous working
            // values, which then become the new baseline below.
            if (ses.LmSettings != null)
            {
                _areShadowsForciblyDisabled = ses.LmSettings.AreShadowsForciblyDisabled;
                _areDoubleSidedMaterialsForsiblyEnabled = ses.LmSettings.AreDoubleSidedMaterialsForsiblyEnabled;
                // A missing stored size falls back to 0.1 rather than the 0.01 minimum used by
                // clean.
                _cloudPointSize = ses.LmSettings.CloudPointSize ?? defaultCloudPointSize;
            }

            // Captures the baselines from the values just loaded and clears the model flags, so
            // SomethingChanges is false right after a load.
            _waterMarkPath0 = _waterMarkPath;
            _areShadowsForciblyDisabled0 = _areShadowsForciblyDisabled;
            _areDoubleSidedMaterialsForsiblyEnabled0 = _areDoubleSidedMaterialsForsiblyEnabled;
            _cloudPointSize0 = _cloudPointSize;
            _levelChanged = _gridsChanged = _zonesChanged = _Sorting2dRulesChanged = false;
            SettingsServiceBase.Instance.CurrentSettings.PointCloudSize = _cloudPointSize0;
        }

        /// <summary>
        /// Load runs without firing and does not reset IsChanged, so this clears IsChanged itself
        /// and then notifies listeners once.
        /// </summary>
        public void Revert()
        {
            Load();
            IsChanged = false;
            FierOnModelWasChanged();
        }
    }
}
