/*
 * Hosts a Navisworks plugin that starts a shared service client when loaded, watches each opened
 * document and reports its file path to that client, and answers the client's requests. The
 * requests cover several jobs: exporting clash tests as markers with cameras, section boxes,
 * snapshots and comments; writing marker changes back and rerunning tests; listing viewpoints;
 * starting an export; and moving the view to what an issue, clash, 3D or 2D marker points at. A
 * per-model timestamp dictionary is rebuilt whenever a document's model list changes, and is read
 * back one model at a time. All switchback handlers share one cancellation source, so each new
 * request cancels the token of the one before it.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;


namespace Evvirel
{
    /// <summary>
    /// Being an EventWatcherPlugin, the class does its setup and teardown in the OnLoaded and
    /// OnUnloading overrides further down, not in its constructor.
    /// </summary>
    [Plugin("RalroTec.0.EvvirelPlugin", DeveloperID, DisplayName = "EvvirelPluginApp")]
    public class NavisToEvvirel : EventWatcherPlugin, IProgressBarHolder, DorviLin.ICadExporter, vim.Switchback.ISwitchbackSupporter, DorviLin.ISwitchbackCancellable, DorviLin.ICancellable, DorviLin.IServiceRequestCancellable
    {
        /// <summary>
        /// Set by the first DoStartup. While it is non-null, any later DoStartup returns at once.
        /// OnUnloading reads it through Instance to decide whether DoShutdown is needed.
        /// </summary>
        internal static NavisToEvvirel InternalInstance = null;
        /// <summary>
        /// Explicit numbering starts at 1, so default(ClashesGetPass), which is 0, matches no
        /// member. Short skips cameras, section boxes and snapshots. Full builds all of them, but
        /// snapshots only for clashes the caller asks for. Update is the re-export that
        /// OpClashesUpdate runs after writing changes back.
        /// </summary>
        public enum ClashesGetPass
        {
            Short = 1,
            Full,
            Update
        }
        /// <summary>
        /// OpClashesGet hands ClashManager.ExportClashes this value plus one, which is 8001.
        /// </summary>
        private const int MAX_CLASHES_IN_GROUP = 8000;
        public const string DeveloperID = "195beb3d-c500-4d2b-8b8f-3fa48a69f5c7";

        /// <summary>
        /// Maps each model of the active document to the UTC write time its file had when the model
        /// first appeared in the model list. UpdateDocumentState keeps the keys in step with
        /// document.Models. Timestamps of models that stay in the list are never refreshed.
        /// </summary>
        private readonly Dictionary<Model, DateTime> _modelsUpdateTimestamps = new Dictionary<Model, DateTime>();

        /// <summary>
        /// Holds the source of the switchback operation now running. StartNewOperation replaces it;
        /// Cancel signals it.
        /// </summary>
        CancellationTokenSource cancellationSource;
        /// <summary>
        /// The null-conditional call makes this do nothing before the first operation has started.
        /// </summary>
        public void Cancel()
        {
            cancellationSource?.Cancel();
        }

        /// <summary>
        /// Cancels the token of the previous switchback first, so an earlier From3d, FromIssue,
        /// FromClash or From2d still running sees IsCancellationRequested and returns Cancelled.
        /// Then it issues a fresh token for the caller.
        /// </summary>
        CancellationToken StartNewOperation()
        {
            Cancel();
            cancellationSource = new CancellationTokenSource();
            return cancellationSource.Token;
        }

        /// <summary>
        /// Exposes the static instance through the exporter interface. It is null until OnLoaded
        /// has run DoStartup.
        /// </summary>
        public static DorviLin.ICadExporter Instance
        {
            get
            {
                return InternalInstance;
            }
        }

        /// <summary>
        /// Taken from Dispatcher.CurrentDispatcher inside DoStartup, so it belongs to the thread
        /// that called OnLoaded.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }
        /// <summary>
        /// Created once in DoStartup and handed to ServiceClient.Singleton. The file-path
        /// broadcasts and the clash host id below both use it.
        /// </summary>
        public DorviLin.AppCadMasterClient appMaster { get; private set; }

        #region EventWatcherPlugin

        /// <summary>
        /// Initialises everything once. It records the instance and the dispatcher, sets the host
        /// runtime, starts tracing and logs the versions. It then picks the app type, starts the
        /// service client and hooks document and assembly-resolve events. The order matters:
        /// appMaster must exist before ServiceClient.Init gets it.
        /// </summary>
        void DoStartup()
        {
            // A second OnLoaded, for example from a second plugin instance, leaves the first
            // instance's setup in place and adds no duplicate handlers.
            if (NavisToEvvirel.InternalInstance != null)
            {
                return;
            }

            NavisToEvvirel.InternalInstance = this;
            dispatcher = Dispatcher.CurrentDispatcher;

            vim.HostApp.set(vim.HostApp.Runtime.Net, vim.HostApp.Id.Navisworks);

            Logging.InitializeTraceListener();

            DorviLin.SLog.Write("Navis plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            DorviLin.SLog.Write(Application.Version.RuntimeProductName);

            var export_plugin_considered_as_loaded = false;
            // Both null checks guard the lookup, so a missing plugin list simply leaves the flag
            // false.
            if (Application.Plugins?.PluginRecords != null)
            {
                // The flag becomes true only if a plugin record with exactly this id is loaded. It
                // decides between the NavisworksClashes and Navisworks app types, and
                // TryCreateNewIssueRequest later reads that type back.
                if (Application.Plugins.PluginRecords.Any(pr => pr.Id == "NativeExportPluginAdaptor_lcodpclash_Export.Navisworks"))
                {
                    export_plugin_considered_as_loaded = true;
                }
            }
            appMaster = new DorviLin.AppNavisMaster(export_plugin_considered_as_loaded ? DorviLin.AppType.NavisworksClashes : DorviLin.AppType.Navisworks,
                Application.Version.RuntimeProductName);
            // Init must run before Begin so the client has its master and mirror factory before it
            // starts.
            DorviLin.ServiceClient.Singleton.Init(appMaster, DorviLin.ServiceClient.NewAppMirror);
            DorviLin.ServiceClient.Singleton.Begin(30, false);

            // Only documents added after this point get their per-document handlers, through
            // Application_DocumentAdded.
            Autodesk.Navisworks.Api.Application.DocumentAdded += Application_DocumentAdded;

            // Registers a resolver, built for "NavisExport", that the AppDomain consults when it
            // cannot find an assembly on its own.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("NavisExport");
        }

        /// <summary>
        /// Undoes the application-level subscription and ends the service client. Handlers attached
        /// to individual documents in Application_DocumentAdded are not removed here.
        /// </summary>
        void DoShutdown()
        {
            Autodesk.Navisworks.Api.Application.DocumentAdded -= Application_DocumentAdded;

            DorviLin.ServiceClient.Singleton.End();
        }

        public override void OnLoaded()
        {
            DoStartup();
        }

        public override void OnUnloading()
        {
            // Runs shutdown only if startup ran, because DoStartup is what sets the instance that
            // Instance returns.
            if (Instance != null)
            {
                DoShutdown();
            }
        }

        #endregion

        public void ExitApp(bool isOk)
        {
        }

        /// <summary>
        /// Cleared whenever the active document's file name changes outside a save, so selections
        /// from one file are not carried over to another.
        /// </summary>
        public List<KeyValuePair<string, List<string>>> selectedClashNodes;

        /// <summary>
        /// Set by FileSaving and reset by the next FileNameChanged. A rename caused by a save
        /// therefore broadcasts nothing here; Document_FileSaved broadcasts instead.
        /// </summary>
        bool ignoreFileNameChanged;
        /// <summary>
        /// Broadcasts the active document's path to every peer as a FilePath marker message. It
        /// does so only for renames that are not part of a save and only while a document is
        /// active.
        /// </summary>
        void ActiveDocument_FileNameChanged(object sender, EventArgs e)
        {

            var openedFileName = (sender as Document)?.FileName;
            DorviLin.SLog.Write("ActiveDocument_FileNameChanged " + openedFileName);
            if (Application.ActiveDocument != null && !ignoreFileNameChanged)
            {
                // The check only avoids a needless write. The effect is that the field is always
                // null after this line.
                if (selectedClashNodes != null)
                    selectedClashNodes = null;

                appMaster.PostAsBroadcast(new vim.SMarkerApi
                {
                    code = vim.SMarkerApi.Code.FilePath,
                    file_name = Application.ActiveDocument.FileName,
                    result = 0
                });
            }
            // Reset unconditionally, even when no document is active. One save suppresses at most
            // one FileNameChanged.
            ignoreFileNameChanged = false;
        }
        /// <summary>
        /// Marks the coming FileNameChanged as save-driven so that handler stays silent.
        /// </summary>
        void Document_FileSaving(object sender, FileSaveEventArgs e)
        {
            ignoreFileNameChanged = true;
        }

        /// <summary>
        /// Runs after a save completes. It records the saved path as the active document on
        /// appMaster and broadcasts it, which replaces the broadcast that FileNameChanged skipped.
        /// </summary>
        void Document_FileSaved(object sender, FileSaveEventArgs e)
        {
            if (Application.ActiveDocument != null)
            {
                var path = Application.ActiveDocument.FileName;
                // The broadcast below reads the path back from documentActive, so this assignment
                // must come first.
                appMaster.documentActive = path;

                appMaster.PostAsBroadcast(new vim.SMarkerApi
                {
                    code = vim.SMarkerApi.Code.FilePath,
                    file_name = appMaster.documentActive,
                    result = 0
                });
            }
        }

        /// <summary>
        /// Attaches the per-document handlers to each new document. A null document is ignored. A
        /// null file name is only logged, and the handlers are still attached.
        /// </summary>
        void Application_DocumentAdded(object sender, DocumentEventArgs e)
        {
            if (e.Document == null)
            {
                return;
            }

            if (e.Document.FileName == null)
            {
                DorviLin.SLog.Write("File name is null");
            }
            else
            {
                DorviLin.SLog.Write("Application_DocumentAdded: {0}", e.Document.FileName);
            }

            e.Document.FileNameChanged += ActiveDocument_FileNameChanged;
            e.Document.FileSaving += Document_FileSaving;
            e.Document.FileSaved += Document_FileSaved;
            // Each change to the model list refreshes _modelsUpdateTimestamps through
            // OnCollectionChanged.
            e.Document.Models.CollectionChanged += OnCollectionChanged;
            
        }


        void OnCollectionChanged(object sender, EventArgs eventArgs)
        {
            // If the sender is not a Document, documentSender is null and UpdateDocumentState
            // clears every stored timestamp.
            var documentSender = sender as Document;
            UpdateDocumentState(documentSender);
        }

        /// <summary>
        /// Возвращат время модификации модели до импорта
        /// </summary>
        public DateTime? GetUpdatedModelFileModificationDate(Model model)
        {
            // Returns null for any model that is not tracked. That includes models whose file name
            // contains "bim360" and models whose timestamp could not be read.
            if (!_modelsUpdateTimestamps.TryGetValue(model, out var date))
                return null;
            return date;
        }

        /// <summary>
        /// Reads the boolean option "model.nwc.caching.read_enable" from the root option set.
        /// TryGetModelTimestamp uses it to decide whether a sibling .nwc file's time should stand
        /// for the source file's time.
        /// </summary>
        public bool GetReadNwCacheEnabled()
        {
            LcUOptionSet options;
            // The root option set is fetched while an LcUOptionLock is held; the lock is released
            // when the using block ends.
            using (LcUOptionLock optLock = new LcUOptionLock())
                options = LcUOption.GetRoot(optLock);

            return options.GetBoolean("model.nwc.caching.read_enable");
        }

        /// <summary>
        /// Picks a UTC last-write time for a model's file and reports success. Any exception, such
        /// as an invalid path, is logged and gives false with default(DateTime), so
        /// UpdateDocumentState leaves that model out of the dictionary.
        /// </summary>
        private bool TryGetModelTimestamp(Model model, bool isReadFromNwCacheEnabled, out DateTime timestamp)
        {
            var fileName = model.FileName;
            try
            {
                var result = File.GetLastWriteTimeUtc(fileName);
                var extension = Path.GetExtension(fileName);
                // The model's own time is used when cache reading is off or when the model already
                // is an .nwd or .nwc file. The comparison is exact, so only lowercase extensions
                // take this branch.
                if (!isReadFromNwCacheEnabled || extension == ".nwd" || extension == ".nwc")
                {
                    timestamp = result;
                    return true;
                }

                // With cache reading on, "Model.rvt" is checked against "Model.nwc" in the same
                // folder. If that file exists, its time is returned instead of the .rvt's time.
                var nwcFilePath = Path.ChangeExtension(fileName, ".nwc");
                if (File.Exists(nwcFilePath))
                {
                    timestamp = File.GetLastWriteTimeUtc(nwcFilePath);
                    return true;
                }

                // Without a sibling .nwc, the source file's own time is used.
                timestamp = result;
                return true;
            }
            catch (Exception exc)
            {
                amazon.lib.Log.Write($"{nameof(TryGetModelTimestamp)}: {exc}");
                timestamp = default(DateTime);
                return false;
            }
        }

        /// <summary>
        /// Обработка изменения списка моделей
        /// </summary>
        private void UpdateDocumentState(Document document)
        {
            // A null document means there is nothing to track, and the else branch empties the
            // dictionary.
            if (document != null)
            {
                //Обновляет состояние нового набора моделей
                var isReadFromNwCacheEnabled = GetReadNwCacheEnabled();

                var documentModels = document.Models;
                // New models are those in the document that have no key yet. Models already
                // tracked keep the timestamp they got when they first appeared.
                var newModels = documentModels.Except(_modelsUpdateTimestamps.Keys).ToList();

                // Built as a list before removal, because removing keys while enumerating the
                // dictionary's Keys would throw.
                var outModels = _modelsUpdateTimestamps.Keys.Except(documentModels).ToList();
                //Если есть модели ,которые вышли из набора, то удаляем их из словаря
                foreach (var outModel in outModels)
                {
                    _modelsUpdateTimestamps.Remove(outModel);
                }

                // Models whose file name contains "bim360", in any letter case, get no timestamp.
                // GetUpdatedModelFileModificationDate returns null for them.
                foreach (var newModel in newModels.Where(m => m.FileName.IndexOf("bim360", StringComparison.InvariantCultureIgnoreCase) == -1))
                {
                    // A failed read leaves the model out. Because that model is still new on the
                    // next list change, it is tried again then.
                    if (TryGetModelTimestamp(newModel, isReadFromNwCacheEnabled, out var timestamp))
                    {
                        _modelsUpdateTimestamps[newModel] = timestamp;
                    }
                }
            }
            else
            {
                // With no document, every stored timestamp is dropped.
                _modelsUpdateTimestamps.Clear();
            }
        }

        public NavisToEvvirel()
        {
        }


        #region switchback specials

        /// <summary>
        /// Builds a new-issue request from the active document. It returns false, with a null
        /// result, if there is no saved document or no link. Otherwise it fills ids, snapshot and
        /// visual operations. A 3D sheet adds a camera and section cuts; any other sheet adds sheet
        /// data instead.
        /// </summary>
        private bool TryCreateNewIssueRequest(vim.SwitchbackLink switchbackLink, out vim.Switchback.ToIssue_Request result)
        {
            result = null;

            // A document with a blank file name counts as unsaved and gives no request.
            if (Application.ActiveDocument == null || string.IsNullOrWhiteSpace(Application.ActiveDocument.FileName))
            {
                DorviLin.SLog.Write("TryCreateNewIssueRequest Document == null");
                return false;
            }
            if (switchbackLink == null)
            {
                DorviLin.SLog.Write("TryCreateNewIssueRequest switchbackLink == null");
                return false;
            }

            // The host id follows the app type chosen in DoStartup. A fresh Guid makes each
            // request distinct.
            result = new vim.Switchback.ToIssue_Request()
            {
                CadHostAppId = (appMaster.config.type == DorviLin.AppType.NavisworksClashes) ? vim.HostApp.Base.NavisClashExport : vim.HostApp.Base.Navis,
                Guid = System.Guid.NewGuid().ToString(),
                Version = 1,
                Snapshot = Utils.GetSnapshot(),
                SwitchbackLink = switchbackLink,
                VisualOperations = Utils.CreateVisualOperations(switchbackLink),
            };

            //camera & sectionCuts
            try
            {
                // Camera and section cuts only make sense on a 3D view. For a 2D sheet the sheet
                // itself is sent.
                if (Application.ActiveDocument.ActiveSheet.SheetType == SheetType.View3d)
                {
                    // Both the camera and the section cuts are built with the same scale from
                    // NwUnitInfo.
                    var toMeters = NwUnitInfo.GetUnitsScale();
                    result.Camera = Utils.GetCamera(toMeters);
                    result.SectionCuts = Utils.GetSectionsForIssue(toMeters);
                }
                else
                {
                    result.Sheet = Utils.GetSheet();
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the camera, sections or sheet is only logged. The
                // request is still returned as true without that part.
                DorviLin.SLog.Write(ex.ToString());
            }
            return true;
        }

        #endregion

        #region Evvirel Plugin UI

        internal delegate void ProcessSectionBoxPlaneDelegate(Vector3D basis, double magnitude);

        /// <summary>
        /// Asks ClashManager for the clash tests and turns them into markers in its callback. Each
        /// group becomes one marker listing all of its clashes as items. Each clash that
        /// ClashManager reports at test level becomes its own marker with one item. The finished
        /// SMarkerApi message goes to answer exactly once: with RET_ERROR and empty lists on
        /// failure, otherwise filled.
        /// </summary>
        public void OpClashesGet(ClashesGetPass pass, List<vim.SMarker> mclashes, bool import_xml, bool box_height_as_level, float clash_box_scale, Action<vim.SMarkerApi> answer)
        {
            Dictionary<string, vim.SMarker> setGuidClashes = null; 
            // Only a Full pass indexes the caller's markers by clash guid. That index decides
            // which clashes get a snapshot. Short and Update pass null instead.
            if (pass == ClashesGetPass.Full)
            {
                // Uses Add, so two caller markers with the same clash guid make it throw, and the
                // export does not start.
                setGuidClashes = new Dictionary<string, vim.SMarker>();
                foreach (var clash in mclashes)
                {
                    setGuidClashes.Add(clash.clash.guid, clash);
                }
                //Анхайдим все элементы сцены
                NavisworksApiWrapper.UnhideAllItems();
            }

            // Read once and used for every coordinate, distance and tolerance below. Each of these
            // values is divided by it.
            var unitScale = NwUnitInfo.GetUnitsScale();

            Evvirel.ClashManager.ExportClashes(pass, setGuidClashes, MAX_CLASHES_IN_GROUP + 1, import_xml, box_height_as_level, clash_box_scale, unitScale, (res, tests) =>
            {
                // Short passes report ClashesGetQuick. Full and Update passes both report
                // ClashesGetFull.
                var smsg = new vim.SMarkerApi
                {
                    code = (pass == ClashesGetPass.Short) ? vim.SMarkerApi.Code.ClashesGetQuick : vim.SMarkerApi.Code.ClashesGetFull,
                    markers = new List<vim.SMarker>(),
                    clash_tests = new List<vim.ClashTest>(),
                    result = res ? vim.SMarkerApi.RET_OK : vim.SMarkerApi.RET_ERROR
                };
                // On failure the caller gets RET_ERROR with empty marker and test lists, and the
                // tests are not read.
                if (!res)
                {
                    answer(smsg);
                    return;
                }

                // Each test adds one ClashTest entry plus its markers to the same flat marker
                // list. Tolerance is scaled like distances: a tolerance of 0.02 with unitScale 1
                // stays 0.02.
                foreach (var test in tests)
                {
                    //Для каждого теста создаем список маркеров-клэшей, тип - поиск конфликтов (маркер-контейнер здесь не создаём т.к. этот маркер уже есть)
                    smsg.clash_tests.Add(new vim.ClashTest()
                    {
                        name = test.m_testName,
                        tolerance = (float)(test.m_tolerance / unitScale),
                        guid = test.m_guid
                    });

                    // Keyed by group name, so a later group with the same name replaces the
                    // earlier entry.
                    Dictionary<string, vim.SMarker> dicMarkers = new Dictionary<string, vim.SMarker>();

                    // A group marker carries the group's guid, status and assignee both on the
                    // clash record and on the marker itself. Its status is mapped from the
                    // Navisworks test-result status.
                    foreach (var group in test.m_groups)
                    {
                        //Создаем маркер-группу
                        var marker = new vim.SMarker()
                        {
                            GUID = Guid.NewGuid(),
                            version = 1,
                            title = test.m_testName + ": " + group.m_name,
                            clash = new vim.SMarker.Clash()
                            {
                                name = group.m_name,
                                group = group.m_name,
                                test = test.m_testName,
                                items = new List<vim.SMarker.ClashItem>(),
                                guid = group.m_guid,
                                test_guid = group.m_test_guid,
                                navisworks_status = group.m_status,
                                version = 2,
                                assigned = group.m_assigned,
                            },
                            status = NavisworksApiWrapper.toMarkerStatus((nwETestResultStatus)group.m_status),
                            assigned = group.m_assigned,
                        };

                        // Titles are cut to at most 255 characters. A 300-character "test: group"
                        // title keeps its first 255.
                        if (marker.title.Length > 255)
                        {
                            marker.title = marker.title.Substring(0, 255);
                        }

                        // Cameras and section boxes are built only for Full and Update. Any
                        // exception inside is logged with the test and group names, and the marker
                        // is still exported without them.
                        if (pass != ClashesGetPass.Short)
                        {
                            try
                            {
                                // A group without a camera axis gets no camera or section box,
                                // but its snapshot, items and comments are still exported.
                                if (group.m_cam_axis != null)
                                {
                                Vector3D forward, up;
                                // Forward and up vectors come from the stored rotation axis and
                                // angle. They are then remapped with the same axis change as
                                // positions.
                                Evvirel.Geometry.GetCameraVectors(new Rotation3D(new UnitVector3D(group.m_cam_axis.X, group.m_cam_axis.Y, group.m_cam_axis.Z), group.m_cam_angle), out forward, out up);

                                // Axes are swapped when converting: Navisworks X becomes -x, Z
                                // becomes y and Y becomes -z, each divided by unitScale. For
                                // example, a position of (2, 3, 4) with unitScale 1 becomes (-2,
                                // 4, -3). A projection code of 1 means orthogonal; anything else
                                // is treated as perspective.
                                marker.camera = new vim.SMarker.CameraTransform
                                {
                                    type = group.m_cam_projection == 1 ? vim.SMarker.CameraTransform.CameraType.Orthogonal : vim.SMarker.CameraTransform.CameraType.Perspective,
                                    position_bind = new vim.Vector3d
                                    {
                                        x = -(group.m_cam_pos.X / unitScale),
                                        y = (group.m_cam_pos.Z / unitScale),
                                        z = -(group.m_cam_pos.Y / unitScale)
                                    },
                                    forward_bind = new vim.Vector3 { x = -(float)forward.X, y = (float)forward.Z, z = -(float)forward.Y },
                                    up_bind = new vim.Vector3 { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y },
                                    fov = 45,
                                    viewToWorldScale = 1,
                                };

                                //viewToWorldScale для ортогонального вида и для перспективного по разному.
                                marker.camera.exist_bind = true;
                                // The plain camera fields copy the bound values, so both sets
                                // describe the same view.
                                marker.camera.position = marker.camera.position_bind.ToVector3();
                                marker.camera.forward = marker.camera.forward_bind;
                                marker.camera.up = marker.camera.up_bind;
                                // Orthogonal uses half the view height: a height field of 10 with
                                // unitScale 1 gives 5. Perspective uses the length of the group's
                                // bounding-box diagonal: a box from (0,0,0) to (3,4,0) gives 5. In
                                // the orthogonal case, fov is then set to the height field
                                // converted from radians to degrees, so 0.5 becomes about 28.65.
                                if (marker.camera.type == vim.SMarker.CameraTransform.CameraType.Orthogonal)
                                    marker.camera.viewToWorldScale = (float)(group.m_cam_HeightField / 2.0 / unitScale);
                                else
                                    marker.camera.viewToWorldScale = (float)((group.bb_max - group.bb_min).Length / (1.0 * unitScale));

                                //fov в ортогональном виде не используется ревизором
                                if (marker.camera.type == vim.SMarker.CameraTransform.CameraType.Orthogonal)
                                    marker.camera.fov = (float)(group.m_cam_HeightField * 180.0 / Math.PI);

                                // The section box is added only when both corners are present.
                                if (group.bb_min != null && group.bb_max != null)
                                    NavisworksApiWrapper.addSectionBox(marker, group.bb_min, group.bb_max, unitScale);
                                }
                            }
                            catch (Exception ex)
                            {
                                DorviLin.SLog.Write($"ExportClashes, in test: {test.m_testName}, group: {group.m_name},  exception: {ex} ");
                            }
                        }

                        //добавляем скриншот
                        if (pass == ClashesGetPass.Full &&
                            ClashManager.IsSnapshotRequired(setGuidClashes, group.m_guid) &&
                            !String.IsNullOrEmpty(group.m_picture) &&
                            !String.IsNullOrEmpty(group.m_thumb_picture))
                        {
                            // Reached only on a Full pass, for groups the caller's index asks for,
                            // and only when both the full-size and the thumbnail picture are
                            // non-empty.
                            marker.snapshot = new vim.SMarker.Snapshot
                            {
                                filename = "snapshot.jpg",
                                links = new vim.SMarker.Snapshot.LinksStruct
                                {
                                    small = group.m_thumb_picture,
                                    original = group.m_picture,
                                },
                                sub_markups_type = 6,
                            };
                        }

                        var positionCount = 0;

                        // Every clash of the group becomes one item of the group marker. Blank
                        // text fields are stored as null rather than as empty strings.
                        foreach (var clash in group.m_claches)
                        {
                            vim.Vector3 clash_center = new vim.Vector3();

                            // A clash without a center keeps the zero vector. A center of (1, 2,
                            // 3) with unitScale 1 becomes (-1, 3, -2).
                            if (clash.m_clash_center != null)
                                clash_center = new vim.Vector3 { x = -(float)(clash.m_clash_center.X / unitScale), y = (float)(clash.m_clash_center.Z / unitScale), z = -(float)(clash.m_clash_center.Y / unitScale) };

                            marker.clash.items.Add(new vim.SMarker.ClashItem
                            {
                                center = clash_center,
                                distance = (float)(clash.m_distance / unitScale),
                                src0 = string.IsNullOrWhiteSpace(clash.m_source_file1) ? null : clash.m_source_file1,
                                src1 = string.IsNullOrWhiteSpace(clash.m_source_file2) ? null : clash.m_source_file2,
                                category0 = string.IsNullOrWhiteSpace(clash.m_category1) ? null : clash.m_category1,
                                category1 = string.IsNullOrWhiteSpace(clash.m_category2) ? null : clash.m_category2,
                                discipline0 = clash.m_discipline1,
                                discipline1 = clash.m_discipline2,
                                level = string.IsNullOrWhiteSpace(clash.m_level) ? null : clash.m_level,
                                grid1 = string.IsNullOrWhiteSpace(clash.m_gridLine1) ? null : clash.m_gridLine1,
                                grid2 = string.IsNullOrWhiteSpace(clash.m_gridLine2) ? null : clash.m_gridLine2,
                                authoring_tool_id0 = string.IsNullOrWhiteSpace(clash.m_revitElementID1) ? null : clash.m_revitElementID1,
                                authoring_tool_id1 = string.IsNullOrWhiteSpace(clash.m_revitElementID2) ? null : clash.m_revitElementID2,
                                name = string.IsNullOrWhiteSpace(clash.m_name) ? null : clash.m_name,
                                navisworks_status = clash.m_status,
                                guid = clash.m_guid,
                            });

                            ++positionCount;
                        }
                        //Добавляем комменты
                        if (group.m_comments != null && group.m_comments.Count > 0)
                        {
                            // Each comment gets a new marker-side GUID and keeps its text, time
                            // and author. Groups with no comments leave the comments field unset.
                            var commentList = new List<vim.SMarker.Comment>(group.m_comments.Count);
                            foreach (var comment in group.m_comments)
                            {
                                //Добавляем комментарий
                                var commentItem = new vim.SMarker.Comment()
                                {
                                    type = vim.SMarker.Comment.CommentType.Text,
                                    GUID = Guid.NewGuid(),
                                    text = comment.m_body,
                                    created = comment.m_dateTime,
                                    reporter = comment.m_user,
                                };
                                commentList.Add(commentItem);
                            }
                            marker.comments = commentList;
                        }

                        smsg.markers.Add(marker);

                        // The marker is added to the message before this index entry is written.
                        dicMarkers[group.m_name] = marker;
                    }
                    // Test-level clashes become standalone markers. Each one holds exactly one
                    // item describing itself.
                    foreach (var clash in test.m_clashes)
                    {
                        //Создаем маркер-клэш и добавляем к маркеру-контейнеру (в поле children)
                        var smarker = new vim.SMarker()
                        {
                            GUID = Guid.NewGuid(),
                            version = 1,
                            title = test.m_testName + ": " + clash.m_name,
                        };

                        // Same 255-character cap as for group titles.
                        if (smarker.title.Length > 255)
                        {
                            smarker.title = smarker.title.Substring(0, 255);
                        }

                        // As for groups, a failure while building the camera is logged and the
                        // marker is exported without a camera or section box.
                        if (pass != ClashesGetPass.Short)
                        {
                            try
                            {
                                Vector3D forward, up;
                                // There is no null check on the clash's camera axis. If reading it
                                // throws, the catch below logs the exception and the marker keeps
                                // no camera.
                                Evvirel.Geometry.GetCameraVectors(new Rotation3D(new UnitVector3D(clash.m_cam_axis.X, clash.m_cam_axis.Y, clash.m_cam_axis.Z), clash.m_cam_angle), out forward, out up);

                                // The starting scale is one third of the distance from the camera
                                // to the clash center. A camera 9 units from the center with
                                // unitScale 1 gives 3. Perspective views keep this value.
                                smarker.camera = new vim.SMarker.CameraTransform
                                {
                                    type = clash.m_cam_projection == 1 ? vim.SMarker.CameraTransform.CameraType.Orthogonal : vim.SMarker.CameraTransform.CameraType.Perspective,
                                    position_bind = new vim.Vector3d
                                    {
                                        x = -(clash.m_cam_pos.X / unitScale),
                                        y = (clash.m_cam_pos.Z / unitScale),
                                        z = -(clash.m_cam_pos.Y / unitScale)
                                    },
                                    forward_bind = new vim.Vector3 { x = -(float)forward.X, y = (float)forward.Z, z = -(float)forward.Y },
                                    up_bind = new vim.Vector3 { x = -(float)up.X, y = (float)up.Z, z = -(float)up.Y },
                                    fov = 45,
                                    viewToWorldScale = (float)((clash.m_clash_center.Subtract(clash.m_cam_pos).Length) / 3.0 / unitScale)
                                };

                                //viewToWorldScale для ортогонального вида и для перспективного по разному.
                                smarker.camera.exist_bind = true;
                                // Mirrors the bound values into the plain camera fields, as for
                                // groups.
                                smarker.camera.position = smarker.camera.position_bind.ToVector3();
                                smarker.camera.forward = smarker.camera.forward_bind;
                                smarker.camera.up = smarker.camera.up_bind;
                                // Orthogonal clash views use twice the height field: a height
                                // field of 10 with unitScale 1 gives 20. Perspective views instead
                                // get their fov from the height field taken as radians, so 0.5
                                // gives about 28.65 degrees.
                                if (smarker.camera.type == vim.SMarker.CameraTransform.CameraType.Orthogonal)
                                    smarker.camera.viewToWorldScale = (float)(clash.m_cam_HeightField / unitScale) * 2.0f;
                                else
                                {
                                    smarker.camera.fov = (float)(clash.m_cam_HeightField * 180.0 / Math.PI);
                                }

                                // The section box comes from the clash's own bounds and only when
                                // both corners exist.
                                if (clash.m_bound_min != null && clash.m_bound_max != null)
                                    NavisworksApiWrapper.addSectionBox(smarker, clash.m_bound_min, clash.m_bound_max, unitScale);
                            }
                            catch (Exception ex)
                            {
                                DorviLin.SLog.Write($"ExportClashes exception: {ex}");
                            }
                        }

                        //добавляем скриншот
                        if (pass == ClashesGetPass.Full &&
                            ClashManager.IsSnapshotRequired(setGuidClashes, clash.m_guid) &&
                            !String.IsNullOrEmpty(clash.m_clash_pic_path) &&
                            !String.IsNullOrEmpty(clash.m_thumb_pic_path))
                        {
                            // Same snapshot rule as for groups, using the clash's picture paths
                            // and its guid in the index.
                            smarker.snapshot = new vim.SMarker.Snapshot
                            {
                                filename = "snapshot.jpg",
                                links = new vim.SMarker.Snapshot.LinksStruct
                                {
                                    small = clash.m_thumb_pic_path,
                                    original = clash.m_clash_pic_path,
                                },
                                sub_markups_type = 6,
                            };
                        }

                        //Добавляем дополнительную информацию
                        smarker.clash = new vim.SMarker.Clash()
                        {
                            name = clash.m_name,
                            test = test.m_testName,
                            items = new List<vim.SMarker.ClashItem>(),
                            guid = clash.m_guid,
                            test_guid = clash.m_test_guid,
                            navisworks_status = clash.m_status,
                            version = 2,
                            assigned = clash.m_assigned,
                        };

                        //Добавляем координаты и расстояния
                        vim.Vector3 clash_center = new vim.Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
                        // Without a center the item keeps the default (1, 1, 1), not zero as group
                        // items do. With a center, the same axis swap and scaling apply.
                        if (clash.m_clash_center != null)
                            clash_center = new vim.Vector3 { x = -(float)(clash.m_clash_center.X / unitScale), y = (float)(clash.m_clash_center.Z / unitScale), z = -(float)(clash.m_clash_center.Y / unitScale) };
                        // Carries the same per-object fields as a group item: source files,
                        // categories, disciplines, level, grids, element ids, name, status and
                        // guid.
                        smarker.clash.items.Add(new vim.SMarker.ClashItem()
                        {
                            center = clash_center,
                            distance = (float)(clash.m_distance / unitScale),
                            src0 = string.IsNullOrWhiteSpace(clash.m_source_file1) ? null : clash.m_source_file1,
                            src1 = string.IsNullOrWhiteSpace(clash.m_source_file2) ? null : clash.m_source_file2,
                            category0 = string.IsNullOrWhiteSpace(clash.m_category1) ? null : clash.m_category1,
                            category1 = string.IsNullOrWhiteSpace(clash.m_category2) ? null : clash.m_category2,
                            discipline0 = clash.m_discipline1,
                            discipline1 = clash.m_discipline2,
                            level = string.IsNullOrWhiteSpace(clash.m_level) ? null : clash.m_level,
                            grid1 = string.IsNullOrWhiteSpace(clash.m_gridLine1) ? null : clash.m_gridLine1,
                            grid2 = string.IsNullOrWhiteSpace(clash.m_gridLine2) ? null : clash.m_gridLine2,
                            authoring_tool_id0 = string.IsNullOrWhiteSpace(clash.m_revitElementID1) ? null : clash.m_revitElementID1,
                            authoring_tool_id1 = string.IsNullOrWhiteSpace(clash.m_revitElementID2) ? null : clash.m_revitElementID2,
                            name = string.IsNullOrWhiteSpace(clash.m_name) ? null : clash.m_name,
                            navisworks_status = clash.m_status,
                            guid = clash.m_guid,
                        });

                        // Status and assignee go on the marker itself as well as on the clash
                        // record.
                        smarker.status = NavisworksApiWrapper.toMarkerStatus((nwETestResultStatus)clash.m_status);
                        smarker.assigned = clash.m_assigned;

                        //Добавляем комменты
                        if (clash.m_comments != null && clash.m_comments.Count > 0)
                        {
                            // Comments are converted the same way as for groups, each with a new
                            // GUID.
                            var commentList = new List<vim.SMarker.Comment>(clash.m_comments.Count);
                            foreach (var comment in clash.m_comments)
                            {
                                //Добавляем комментарий
                                var commentItem = new vim.SMarker.Comment()
                                {
                                    type = vim.SMarker.Comment.CommentType.Text,
                                    GUID = Guid.NewGuid(),
                                    text = comment.m_body,
                                    created = comment.m_dateTime,
                                    reporter = comment.m_user,
                                };
                                commentList.Add(commentItem);
                            }
                            smarker.comments = commentList;
                        }

                        smsg.markers.Add(smarker);
                    }
                }

                // Called once after every test has been converted. A test list with no tests still
                // answers RET_OK with empty lists.
                answer(smsg);
            });
        }

        /// <summary>
        /// Writes the caller's marker changes back through ClashUtils.UpdateClashes. If the caller
        /// named tests, those tests are rerun. The clashes are then re-exported with an Update
        /// pass, and that export's message answers the request. If mclashes is null, or the
        /// write-back fails, the reply is this ClashesUpdate message and nothing is re-exported.
        /// </summary>
        public void OpClashesUpdate(List<vim.SMarker> mclashes, List<vim.ClashTest> mtests, Action<vim.SMarkerApi> answer)
        {
            var sapi = new vim.SMarkerApi() { code = vim.SMarkerApi.Code.ClashesUpdate, result = vim.SMarkerApi.RET_OK };

            if (mclashes != null)
            {
                // Only markers with a clash record and a non-empty clash guid take part. Add
                // throws if two of them share the same guid.
                var guidMarkers = new Dictionary<string, vim.SMarker>();
                foreach (var marker in mclashes)
                {
                    if (marker.clash != null && !string.IsNullOrEmpty(marker.clash.guid))
                    {
                        guidMarkers.Add(marker.clash.guid, marker);
                    }
                }

                Evvirel.ClashUtils.UpdateClashes(guidMarkers, (res) =>
                {
                    // The result is recorded before branching, so every reply sent from sapi shows
                    // whether the write-back succeeded.
                    sapi.result = res ? vim.SMarkerApi.RET_OK : vim.SMarkerApi.RET_ERROR;
                    if (res)
                    {
                        // Unparsable test guids are skipped, and the set removes repeats. For
                        // example, two tests with the same guid plus one with "abc" leave one
                        // entry.
                        var testGuids = new HashSet<Guid>();
                        if (mtests != null && mtests.Count > 0)
                        {
                            foreach (var mtest in mtests)
                            {
                                Guid testGuid;
                                if (Guid.TryParse(mtest.guid, out testGuid) && !testGuids.Contains(testGuid))
                                {
                                    testGuids.Add(testGuid);
                                }
                            }
                        }

                        // When any test guid parsed, the tests are rerun before re-exporting. With
                        // none, the code re-exports directly.
                        if (testGuids.Count > 0)
                        {
                            // If RunTests returns false, control falls through to answer(sapi),
                            // which still says RET_OK but carries no markers.
                            if (ClashUtils.RunTests(testGuids))
                            {
                                //После обновления обратно получим все сообщения о маркерах
                                OpClashesGet(Evvirel.NavisToEvvirel.ClashesGetPass.Update, mclashes, false, false, 1.0f, answer);
                                return;
                            }
                        }
                        else
                        {
                            // The re-export uses no XML import, no box-height-as-level and a box
                            // scale of 1.0. It passes the caller's markers as well.
                            OpClashesGet(Evvirel.NavisToEvvirel.ClashesGetPass.Update, mclashes, false, false, 1.0f, answer);
                            return;
                        }
                    }
                    answer(sapi);
                });
            }
            else
            {
                // With no markers there is nothing to write back, and the reply is RET_OK at once.
                answer(sapi);
            }
        }

        #region plugin UI

        /// <summary>
        /// Answers with the saved viewpoints as a serialized list of names and GUID strings. It
        /// always puts a fixed "Default view" entry with no uuid in current_view.
        /// </summary>
        public void OnGetViews(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnGetViews");
            var views = ViewPoints.GetViewpointsData();

            var msg = new global::vim.ExportNightViewsAndWorksets();
            msg.current_view = new global::vim.ExportWorkset { name = "Default view" };
            msg.views = new List<vim.ExportWorkset>();
            foreach (var item in views)
            {
                msg.views.Add(new vim.ExportWorkset { name = item.Name, uuid = item.Guid.ToString() });
            }

            // The answer callback gets the serialized bytes; no reply object is passed.
            answer(vim.ExportNightViewsAndWorksets.SerializeToBytes(msg));
        }

        /// <summary>
        /// A non-null value means an export is under way. OnExport refuses to start another while
        /// it is set.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// Starts an export from serialized arguments. It refuses when a progress bar already
        /// exists, and replies with RES_ERROR if the data cannot be deserialized. Otherwise it
        /// creates the progress bar that carries answer and progress, and awaits
        /// NavisExport.DoExportAsync with it.
        /// </summary>
        public async void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            DorviLin.SLog.Flush();
            // A second request while exportProgress is set gets a "Protocol conflict" error, and
            // the running export is left alone.
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = vim.ExportArgs.RES_ERROR,
                    error_message = "Protocol conflict"
                }));
                return;
            }

            vim.ExportArgs args;
            // A payload that fails to deserialize is answered with RES_ERROR and the full
            // exception text, and no progress bar is created.
            try
            {
                args = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception ex)
            {
                var exc = ex.ToString();
                DorviLin.SLog.Write(exc);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = vim.ExportArgs.RES_ERROR,
                    error_message = exc
                }));
                return;
            }

            // Set before the await, so an OnExport arriving during the export hits the conflict
            // check above.
            exportProgress = new ProgressBar2(this, answer, progress);

            // ConfigureAwait(false) lets the code after the await resume on any thread, not
            // necessarily the UI thread.
            await NavisExport.DoExportAsync(args, exportProgress).ConfigureAwait(false);
        }

        /// <summary>
        /// Each OnButton handler below first returns if Utils.IsDocumentUnsaved reports an unsaved
        /// document. It then sends its command through the service client's master, cast to
        /// AppCadMasterClient.
        /// </summary>
        public void OnButtonExport()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdExport();
        }

        public void OnButtonProjectLink()
        {
            if (Utils.IsDocumentUnsaved())
                return;
            ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdProjectLink();
        }

        public void OnButtonNight()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdNight();
        }

        public void OnButtonActivate()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdActivate();
        }

        public bool IsIssueTrackerReady;


        /// <summary>
        /// Creating an issue takes two steps. The client first fetches a switchback link
        /// asynchronously. The callback then builds the request from the current view and hands it
        /// to CommandNewIssueExecuted. If TryCreateNewIssueRequest fails, nothing is sent.
        /// </summary>
        public void OnButtonNewIssue()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            // Unlike the other button handlers, this one checks the cast result and does nothing
            // if the master is not an AppCadMasterClient.
            var client = DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient;
            if (client != null)
            {
                // A command already running on the client makes this click do nothing.
                if (client.isCmdBusy)
                    return;

                client.RequestGetSwitchbackLink(switchbackLink =>
                {
                    if (TryCreateNewIssueRequest(switchbackLink, out var request))
                    {
                        client.CommandNewIssueExecuted(request);
                    }
                });
            }
        }

        public void OnButtonClashes()
        {
            if (Utils.IsDocumentUnsaved())
                return;

            ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdClashes();
        }

        /// <summary>
        /// Replies with serialized merge data. When collecting it throws, the exception is logged
        /// and sent as a report, and the reply is null.
        /// </summary>
        public void OnGetMergeData(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnGetMergeData");

            vim.CadMergeData msg;

            try
            {
                msg = NavisworksLinkMerger.GetMergeData();
            }
            catch (Exception ex)
            {
                msg = null;
                var exc = ex.ToString();
                DorviLin.SLog.Write("OnGetMergeData exception: {0}", exc);
                var repo = new System.Text.StringBuilder();
                repo.AppendLine("DoGetMergeData exception:");
                repo.AppendLine(exc);
                ralveto.ExceptionSubmit.SendReport(repo.ToString(), false);
            }

            // Callers must accept null as the failure reply.
            answer((msg != null) ? vim.CadMergeData.SerializeToBytes(msg) : null);
        }

        /// <summary>
        /// Asks the user for a target file and writes the node dump to it. If the dialog is
        /// cancelled or returns null, nothing is written.
        /// </summary>
        public void OnDumpModelNodes()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            if (!dlg.ShowDialog().GetValueOrDefault())
                return;
            using (var save = dlg.OpenFile())
            {
                DumpModelNodes(save);
            }
        }

        /// <summary>
        /// Writes a tab-separated table of every model item of the active document, walking the
        /// tree depth-first from each root item. Each row holds display name, instance hash code,
        /// instance GUID, model GUID and model source GUID. Each nesting level adds one leading
        /// space.
        /// </summary>
        void DumpModelNodes(Stream stream)
        {
            var sb = new StringBuilder();

            void dumpFunc(ModelItem modelItem, int depth)
            {
                // Depth is raised on entry, so rows get depth-1 spaces. A root, called with 0,
                // gets no space; its child gets one space; a grandchild gets two.
                depth++;
                var model = modelItem.Model;
                // An item whose Model is null is left out, together with all of its children.
                if (model == null)
                    return;

                for (var i = 1; i < depth; i++)
                {
                    sb.Append(' ');
                }
                sb.AppendLine($"{modelItem.DisplayName}\t{modelItem.InstanceHashCode}\t{modelItem.InstanceGuid}\t{model.Guid}\t{model.SourceGuid}");

                foreach (var child in modelItem.Children)
                {
                    dumpFunc(child, depth);
                }
            }

            // The header row uses the same column order as the data rows.
            sb.AppendLine("ModelItem.DisplayName\tModelItem.InstanceHashCode\tModelItem.InstanceGuid\tModel.Guid\tModel.SourceGuid");
            foreach (var modelItem in Application.ActiveDocument.Models.RootItems)
            {
                dumpFunc(modelItem, 0);
            }

            // The text is written as UTF-8 bytes, so the stream gets no byte-order mark.
            var text = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(text, 0, text.Length);
        }

        #endregion

        /// <summary>
        /// Moves the view to a 3D marker inside one transaction. It first cancels any previous
        /// switchback, then resets the active tool. It switches to a 3D sheet, applies the marker's
        /// camera to a copy of the viewpoint and runs the requested visual operation. It then
        /// copies the viewpoint back, commits and applies section cuts. Exceptions are logged, and
        /// the response is still Ok.
        /// </summary>
        public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:"))
            {
                try
                {
                    var cancelToken = StartNewOperation();

                    Document doc = Application.ActiveDocument;

                    // Resetting the tool first means the tool is no longer the one that was active
                    // before the request.
                    NavisworksApiWrapper.ResetTool(doc.Tool);

                    using (var trns = new Transaction(doc, "View marker"))
                    {
                        // Evvirel: we're not storing previous view to return -> it will lead to unexpected behavior if we're returning with another view marker then
                        Viewpoint view = doc.CurrentViewpoint.Value.CreateCopy();

                        // Without a 3D sheet the request ends as NotAvailable. Returning here
                        // leaves the transaction without a Commit.
                        if (!NavisworksApiWrapper.Select3dSheet(cancelToken))
                        {
                            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.NotAvailable, ErrorMessage = "3d sheet was not found" };
                        }

                        // The camera is applied only to the copy. The document's view changes
                        // later, through CopyFrom.
                        if (request.CommonArgs.Camera != null)
                            NavisworksApiWrapper.ApplyCamera(view, request.CommonArgs.Camera);
                        // Cancellation is checked here, after the visual operation and before
                        // copying back. A later request thus stops this one before it touches the
                        // current view.
                        if (cancelToken.IsCancellationRequested)
                        {
                            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Cancelled };
                        }

                        try
                        {
                            var useRenderStyle = false;
                            // Each case that sets useRenderStyle switches the view to shaded at
                            // the end. Any other operation value applies no visual change.
                            switch (request.VisualOperation)
                            {
                                // None first unhides everything, so items hidden by an earlier
                                // marker show again, and then applies the None operation to the
                                // selected items.
                                case vim.Switchback.VisualOperation.None:
                                    {
                                        NavisworksApiWrapper.UnhideAllItems();
                                        useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, vim.Switchback.VisualOperation.None, cancelToken);
                                        break;
                                    }
                                // Hide does not unhide first, so items hidden earlier stay hidden
                                // along with the selected ones.
                                case vim.Switchback.VisualOperation.Hide:
                                    {
                                        useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, vim.Switchback.VisualOperation.Hide, cancelToken);
                                        break;
                                    }
                                case vim.Switchback.VisualOperation.RecolorRed:
                                case vim.Switchback.VisualOperation.RecolorOrange:
                                    {
                                        NavisworksApiWrapper.UnhideAllItems();
                                        // The recolor goes to the selected items when
                                        // IsolateSelected is set, and to the isolated items
                                        // otherwise.
                                        useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.IsolateSelected ? request.Selected : request.Isolated, request.VisualOperation, cancelToken);
                                        // The selection is cleared before the None pass runs on
                                        // the selected items.
                                        doc.CurrentSelection.Clear();
                                        useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, vim.Switchback.VisualOperation.None, cancelToken);
                                        break;
                                    }
                            }
                            // Shaded style is set only when at least one ApplyVisualOperation call
                            // returned true.
                            if (useRenderStyle)
                                view.RenderStyle = ViewpointRenderStyle.Shaded;
                        }
                        catch (Exception ex)
                        {
                            DorviLin.SLog.Write(ex.ToString());
                        }
                        // A cancel that arrived during the visual operations stops before the view
                        // is copied back or the transaction committed.
                        if (cancelToken.IsCancellationRequested)
                        {
                            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Cancelled };
                        }

                        doc.CurrentViewpoint.CopyFrom(view);
                        // Committing before ApplySections means section cuts are applied outside
                        // the committed changes to the viewpoint.
                        trns.Commit();

                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            // Section cuts are applied for every request that reaches this point,
                            // including a null or empty SectionCuts value. The handling of such a
                            // value is left to ViewPoints.ApplySections.
                            ViewPoints.ApplySections(request.CommonArgs.SectionCuts, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DorviLin.SLog.Write(ex.ToString());
                }
            }
            // Ok is returned both after success and after a logged exception. Only the early
            // returns report NotAvailable or Cancelled.
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// Moves the view to an issue. The sheet switch, camera and visual operations run only when
        /// the request carries a camera. The transaction is committed and section cuts are applied
        /// either way. Exceptions are logged and Ok is returned.
        /// </summary>
        public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:"))
            {
                try
                {
                    var cancelToken = StartNewOperation();
                    Document doc = Application.ActiveDocument;

                    NavisworksApiWrapper.ResetTool(doc.Tool);

                    using (var trns = new Transaction(doc, "FromIssue"))
                    {
                        // An issue without a camera does not change sheet, camera or visibility.
                        // It gets only the commit and the section cuts.
                        if (request.CommonArgs.Camera != null)
                        {
                            if (!NavisworksApiWrapper.Select3dSheet(cancelToken))
                            {
                                return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.NotAvailable, ErrorMessage = "3d sheet is not found" };
                            }

                            if (cancelToken.IsCancellationRequested)
                            {
                                return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Cancelled };
                            }

                            // Evvirel: we're not storing previous view to return -> it will lead to unexpected behavior if we're returning with another view marker then
                            Viewpoint view = doc.CurrentViewpoint.Value.CreateCopy();

                            NavisworksApiWrapper.ApplyCamera(view, request.CommonArgs.Camera);
                            try
                            {
                                NavisworksApiWrapper.UnhideAllItems();

                                bool useRenderStyle = false;
                                // A non-None operation is applied to the selected items first. The
                                // None pass below always runs on them as well. Before both,
                                // everything is unhidden, so a Hide operation here starts from a
                                // fully visible model.
                                if (request.VisualOperation != vim.Switchback.VisualOperation.None)
                                {
                                    useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, request.VisualOperation, cancelToken);
                                }
                                useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, vim.Switchback.VisualOperation.None, cancelToken);

                                if (useRenderStyle)
                                    view.RenderStyle = ViewpointRenderStyle.Shaded;
                            }
                            catch (Exception ex)
                            {
                                DorviLin.SLog.Write(ex.ToString());
                            }
                            if (cancelToken.IsCancellationRequested)
                            {
                                return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Cancelled };
                            }

                            doc.CurrentViewpoint.CopyFrom(view);
                        }

                        // Committed even when no camera was given and the viewpoint was not
                        // touched.
                        trns.Commit();

                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            // Section cuts are applied after the commit, as in From3d.
                            ViewPoints.ApplySections(request.CommonArgs.SectionCuts, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DorviLin.SLog.Write(ex.ToString());
                }
            }
            // Returns Ok after a logged exception as well; only the early returns report
            // NotAvailable or Cancelled.
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// Moves the view to a clash marker. The camera and sheet switch are optional, but unhiding
        /// and the None pass on the selected items always run. Only red or orange recolor
        /// operations are applied; other operations such as Hide add nothing beyond the None pass.
        /// </summary>
        public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:"))
            {
                try
                {
                    var cancelToken = StartNewOperation();
                    Document doc = Application.ActiveDocument;

                    NavisworksApiWrapper.ResetTool(doc.Tool);

                    using (var trns = new Transaction(doc, "View marker"))
                    {
                        // Evvirel: we're not storing previous view to return -> it will lead to unexpected behavior if we're returning with another view marker then
                        Viewpoint view = doc.CurrentViewpoint.Value.CreateCopy();

                        // Without a camera the current sheet is kept, and the viewpoint copy keeps
                        // the current camera.
                        if (request.CommonArgs.Camera != null)
                        {
                            if (!NavisworksApiWrapper.Select3dSheet(cancelToken))
                            {
                                return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.NotAvailable, ErrorMessage = "3d sheet was not found" };
                            }
                            NavisworksApiWrapper.ApplyCamera(view, request.CommonArgs.Camera);
                        }
                        try
                        {
                            NavisworksApiWrapper.UnhideAllItems();
                            bool useRenderStyle = false;
                            // Recolor is applied only for RecolorRed and RecolorOrange.
                            if (request.VisualOperation == vim.Switchback.VisualOperation.RecolorRed ||
                                request.VisualOperation == vim.Switchback.VisualOperation.RecolorOrange)
                            {
                                useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, request.VisualOperation, cancelToken);
                            }
                            // The None pass always runs on the selected items, whatever
                            // VisualOperation was requested.
                            useRenderStyle |= NavisworksApiWrapper.ApplyVisualOperation(request.Selected, vim.Switchback.VisualOperation.None, cancelToken);
                            if (useRenderStyle)
                                view.RenderStyle = ViewpointRenderStyle.Shaded;
                        }
                        catch (Exception ex)
                        {
                            DorviLin.SLog.Write(ex.ToString());
                        }
                        if (cancelToken.IsCancellationRequested)
                        {
                            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Cancelled };
                        }

                        doc.CurrentViewpoint.CopyFrom(view);
                        trns.Commit();

                        using (new ralveto.Utils.LogStopwatch("On SectionsExecute:"))
                        {
                            ViewPoints.ApplySections(request.CommonArgs.SectionCuts, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DorviLin.SLog.Write(ex.ToString());
                }
            }
            // Ok is also returned after a logged exception.
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// Switches to the sheet a 2D marker refers to, inside one transaction. The first sheet
        /// that matches by GUID, by id or by display name becomes active. A request without a sheet
        /// changes nothing. Every path, including a logged exception, returns Ok.
        /// </summary>
        public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback :"))
            {
                try
                {
                    var cancelToken = StartNewOperation();
                    Document doc = Application.ActiveDocument;

                    NavisworksApiWrapper.ResetTool(doc.Tool);

                    // Without sheet data no transaction is opened and Ok is returned.
                    if (request.Sheet != null)
                    {
                        using (Transaction trns = new Transaction(Application.ActiveDocument, "From2d"))
                        {
                            DocumentInfo docInfo = doc.DocumentInfo;

                            using (new ralveto.Utils.LogStopwatch("On searching SheetInfo (for sheets):"))
                            {
                                // Saved items that are not SheetInfo, such as folders, are
                                // skipped.
                                foreach (SavedItem sItem in docInfo.Children)
                                {
                                    // A cancel stops the search, and the transaction is still
                                    // committed with whatever was already done.
                                    if (cancelToken.IsCancellationRequested)
                                    {
                                        break;
                                    }
                                    if (sItem is SheetInfo shInfo)
                                    {
                                        string guid = shInfo.Guid.ToString().ToLower();
                                        string id = shInfo.Id.ToLower();

                                        // A sheet matches when its lowercase GUID is contained in
                                        // the request's guid, when its id contains the first 36
                                        // characters of that guid, or when its display name equals
                                        // "Sheet: " + number + " - " + name. For example, number
                                        // "A-101" and name "Plan" match "Sheet: A-101 - Plan". A
                                        // request guid shorter than 36 characters makes Substring
                                        // throw; the outer catch logs it.
                                        if (request.Sheet.guid.ToLower().Contains(guid) ||
                                            id.Contains(request.Sheet.guid.Substring(0, 36).ToLower()) ||
                                            shInfo.DisplayName == "Sheet: " + request.Sheet.number + " - " + request.Sheet.name)
                                        {
                                            // Only the first matching sheet is activated, because
                                            // the loop breaks right after.
                                            doc.SetActiveSheet(shInfo.Id);
                                            break;
                                        }
                                    }
                                }
                            }
                            // Committed whether or not any sheet matched.
                            trns.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    DorviLin.SLog.Write(ex.ToString());
                }
            }
            // Ok does not mean a sheet was found.
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }
        #endregion
    }
}
