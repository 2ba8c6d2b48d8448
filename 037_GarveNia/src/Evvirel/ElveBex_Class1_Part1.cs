/*
 * Serves requests that arrive through the service client and turns Revit document events into
 * broadcasts. Requests that read or change the model (export, views, file description, merge data,
 * sheet selection) are queued with _viewEvent.Raise and answered from the callback. That callback
 * receives a UIApplication and stores it in UiApp, which later synchronous handlers read. Document
 * handlers post SMarkerApi broadcasts for opened, activated, closed and renamed documents, sharing
 * the static Documents map and _currentClosingDocPath. While _sheetsInProgress is set during sheet
 * export, most of those broadcasts are suppressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using DorviLin;
using GarveNia;
using GarveNia.LIILS;
using GarveNia.Sheets;
using Evvirel.LIILS;
using vim;
using Win = System.Windows;
using LogStopwatch = ralveto.Utils.LogStopwatch;

namespace Evvirel
{
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public partial class ElveBex : ICadExporter, IProgressBarHolder
    {
        /// <summary>
        /// Path of the document that was active when the export button was pressed. OnExport
        /// refuses to run once the active document differs from it. The scheduler button sets it to
        /// null, which turns that check off.
        /// </summary>
        private string _documentForExport;
        /// <summary>
        /// Written in OnDocumentClosing and read in OnDocumentClosed, whose handler has no document
        /// left to name. The closed broadcast therefore reports the name captured just before
        /// closing.
        /// </summary>
        private string _currentClosingDocPath;
        /// <summary>
        /// Name each document had when it was opened; OnViewActivated uses it when GetDocName
        /// returns an empty name. Entries are added in OnDocumentOpened and this class never
        /// removes them.
        /// </summary>
        private static Dictionary<Document, String> Documents { get; } = new Dictionary<Document, string>();

        private AppRevitMaster _appMaster;
        private UIControlledApplication _uiControlledApplication;
        /// <summary>
        /// Callbacks passed to Raise on these events receive a UIApplication. The events are
        /// created in MarkersApp_OnStartup and disposed in MarkersApp_OnShutdown. Keeping them
        /// separate lets callbacks chain, as when the _switchbackEvent callback raises
        /// _visualOperationsEvent.
        /// </summary>
        private RevitEvent _switchbackEvent;
        private RevitEvent _viewEvent;
        private RevitEvent _revitEvent;
        private RevitEvent _fitViewEvent;
        private RevitEvent _fit2dViewEvent;
        private RevitEvent _visualOperationsEvent;
        private RevitEvent _nightExportStartEvent;
        /// <summary>
        /// When true, OnDialogBoxShowing answers task dialogs by message and other dialogs by id
        /// from the LocalizedData tables. It is set at startup for full scheduled runs and again by
        /// OpenProjectForScheduler.
        /// </summary>
        private bool _unresolvedReferences;
        /// <summary>
        /// Scheduled-run settings read from the process environment at startup. It is null in an
        /// ordinary session, which keeps scheduler-only paths such as link reporting off.
        /// </summary>
        private ExportNightEnv _environment;
        /// <summary>
        /// True while PlansExporter gathers documents and sheets. OnViewActivated, OnDocumentOpened
        /// and OnDocumentClosed return early while it is set.
        /// </summary>
        private bool _sheetsInProgress;
        /// <summary>
        /// Name or UniqueId of the view a scheduled export works in. Each scheduled OnExport clears
        /// it. OpenProjectForScheduler sets it to the environment's view uuid and then to that
        /// view's name.
        /// </summary>
        private string _nightExportViewNameOrGuid;
        /// <summary>
        /// Button names double as lookup keys: Application_ThemeChanged finds the ribbon buttons
        /// again by these names to swap their icons.
        /// </summary>
        private const string ExportButtonName = "Export to Evvirel";
        private const string MarkersButtonName = "Issue Tracker";
        private const string IssueButtonName = "New Issue";
        private const string NightButtonName = "Export Scheduler";
        private const string LinkButtonName = "Link to Evvirel";
        private const string TestButtonName = "Run Tests";
        /// <summary>
        /// Win32 WM_CLOSE message id, which ExitFromRevit sends to Revit's main window.
        /// </summary>
        private const uint WmClose = 16u;
        private BcfSettings _bcfSettings;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Dispatcher of the thread that ran MarkersApp_OnStartup; OnButtonNewIssue queues issue
        /// creation onto it.
        /// </summary>
        public Win.Threading.Dispatcher dispatcher { get; private set; }

        /// <summary>
        /// Non-null while an export runs. OnExport treats any non-null value as an export already
        /// in progress and answers 'Protocol conflict'.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// Set from every _viewEvent callback and, while still null, from event senders. Most
        /// handlers read the active document through it.
        /// </summary>
        public UIApplication UiApp { get; set; }

        /// <summary>
        /// When true, OnDialogBoxShowing also answers the dialogs listed in
        /// LocalizedData.QuitOpeningWorksetsDialog. Interactive exports clear it and
        /// OpenProjectForScheduler sets it.
        /// </summary>
        public bool QuitOpeningWorksetsDialog { get; set; }

        /// <summary>
        /// Runs an export request end to end. A stale document, a busy exporter or unreadable
        /// arguments are answered at once with res = -3. Otherwise a ProgressBar is created and
        /// Export runs inside a _viewEvent callback. Afterwards the hooks are removed, the document
        /// is relinquished and End receives the result.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            SLog.Write("===========================================================");
            SLog.Write("OnExport");
            SLog.Flush();
            // The check is skipped when _documentForExport is null, as it is for scheduled
            // exports.
            if (_documentForExport != null && _documentForExport != _appMaster.documentActive)
            {
                SLog.Write("ActiveDocumentChanged. Export cannot continue.");
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "", user_message = string.Format(PellaTia.Resources.ActiveDocumentChanged,_documentForExport)}));
                return;
            }

            // A new HookManager is made for each request. It is unhooked once Export returns, and
            // again at shutdown if it is still set.
            CommonUtils.HookManager = new GarveNia.WindowInterceptor.HookManager();
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs exportArgs;
            try
            {
                exportArgs = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string s = e.ToString();
                SLog.Write(s);
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = s }));
                return;
            }

            // Interactive runs leave the worksets dialog to the user. Scheduled runs clear the
            // stored export view, so OnViewActivated broadcasts every view again until
            // OpenProjectForScheduler sets a new one.
            if (!exportArgs.is_night)
            {
                QuitOpeningWorksetsDialog = false;
            }
            else
            {
                _nightExportViewNameOrGuid = null;
            }

            // Created before the event is raised, so exportProgress already rejects other requests
            // while the callback is still waiting to run.
            exportProgress = new ProgressBar(this, answer, progress);
            _viewEvent.Raise(app =>
            {
                UiApp = app;

                UiApp?.ActiveUIDocument?.RefreshActiveView();

                if (!exportArgs.is_night)
                {
                    // For interactive runs, an IO error while saving asks through the master
                    // client whether to retry or cancel. The message gets the free-space text with
                    // the drive of branch_folder, which stays empty when DriveInfo cannot parse
                    // that path.
                    vim.Vimexp2.Saver.IOExceptionRetryHandler = msg =>
                    {
                        string logicalDrive = "";
                        try
                        {
                            DriveInfo driveInfo = new DriveInfo(exportArgs.branch_folder);
                            logicalDrive = driveInfo.Name;
                        }
                        catch
                        {
                        }

                        msg += Environment.NewLine + string.Format(PellaTia.Resources.FreeDiskSpace, logicalDrive);
                        return ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdRequestRetryCancel(from, msg);
                    };
                }

                // Export runs synchronously here. Whatever it returns, the hook removal, the
                // relinquish and End below all follow.
                var res = Export(exportArgs, exportProgress);
                
                if (CommonUtils.HookManager != null) CommonUtils.HookManager.UnHook();

                if (UiApp != null && UiApp.ActiveUIDocument != null)
                    CommonUtils.RelinquishDocument(UiApp.ActiveUIDocument.Document);
                SLog.Flush();
                exportProgress?.End(res);
            });
        }

        /// <summary>
        /// Blocks untitled documents and remembers the active document for OnExport's
        /// stale-document check. It then asks the master client to start an export.
        /// </summary>
        public void OnButtonExport()
        {
            if (IsDocumentUnsaved())
                return;

            _documentForExport = _appMaster.documentActive;
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdExport();
        }

        /// <summary>
        /// Answers synchronously, without a Revit event, using the UiApp cached by an earlier
        /// callback. The answer is true when at least one element is selected.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");
            var isSelected = UiApp.ActiveUIDocument.Selection.GetElementIds().Count > 0;
            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = isSelected } }));
        }

        /// <summary>
        /// Also synchronous: reports Document.IsModified of the active document through the cached
        /// UiApp.
        /// </summary>
        public void OnIsUnsavedChanges(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsUnsavedChanges");
            bool isChanged = UiApp.ActiveUIDocument.Document.IsModified;
            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = isChanged } }));
        }

        /// <summary>
        /// The check needs Revit's context, so the answer is sent from the _viewEvent callback.
        /// CheckCurrentView returns false only for a 3D export without an active 3D view.
        /// </summary>
        public void OnCheckCurrentView(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnCheckCurrentView");
            var exportArgs = ExportArgs.Deserialize(data);
            _viewEvent.Raise(app =>
            {
                UiApp = app;

                var isCurrentView3D = CheckCurrentView(exportArgs);
                answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = isCurrentView3D } }));
            });
        }

        /// <summary>
        /// GetViews must run before GetWorksets, which picks its reference 3D view from the current
        /// or first view that GetViews recorded.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) =>
            _viewEvent.Raise(app =>
            {
                using (var _ = LogStopwatch.New("OnGetViews"))
                {
                    UiApp = app;

                    // CommonUtils has no application yet if OnIdling has not run; the first
                    // callback fills it.
                    if (CommonUtils.UiApplication == null)
                        CommonUtils.UiApplication = app;

                    var nightExportViewsAndWorksets = new ExportNightViewsAndWorksets();
                    GetViews(nightExportViewsAndWorksets);
                    GetWorksets(nightExportViewsAndWorksets);
                    answer(ExportNightViewsAndWorksets.SerializeToBytes(nightExportViewsAndWorksets));
                }
            });

        public void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetFileDesc");
            _viewEvent.Raise(app =>
            {
                UiApp = app;

                ObjectDescripData objDescr = null;
                objDescr = ObjectDescripData.FromDictionary(GarveNia.Sheets.SheetUtils.GetA360_ProjectIdentities());
                // When no identities come back, an empty list is created. The
                // DEFAULT_SHEET_EXPORT_FLAGS entry is then still added, holding the flags'
                // ToString text.
                if (objDescr == null)
                {
                    objDescr = new ObjectDescripData { descriptions = new List<EntryStringString>() };
                }

                var defaultSheetExportFlags = SheetsProvider.GetExportFlagsByPrinterType(SheetsProvider.DefaultPrinterType);
                objDescr.descriptions.Add(new EntryStringString { key = "DEFAULT_SHEET_EXPORT_FLAGS", value = defaultSheetExportFlags.ToString() });

                answer(objDescr != null ? ObjectDescripData.SerializeToBytes(objDescr) : null);
            });
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            _viewEvent.Raise(app =>
            {
                UiApp = app;

                var mergeData = GetMergeData();
                // GetMergeData returns null when there is no document or when it fails, and the
                // caller then receives null.
                answer(mergeData != null ? CadMergeData.SerializeToBytes(mergeData) : null);
            });
        }

        /// <summary>
        /// Returns true to stop a command when no document is active or its path is empty (never
        /// saved), after showing a warning box. Any exception, for example from a null UiApp, also
        /// counts as unsaved.
        /// </summary>
        private bool IsDocumentUnsaved()
        {
            try
            {
                if (UiApp.ActiveUIDocument == null || string.IsNullOrEmpty(UiApp.ActiveUIDocument.Document.PathName))
                {
                    System.Windows.Forms.MessageBox.Show(
                        string.Format(PellaTia.Resources.Warning_UntitledProject, HostApp.IdToCadOfficialName(HostApp.Id.Revit)), 
                        PellaTia.Resources.Warning_UntitledProject_Title, 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Last view reported by ViewActivated. Issue creation is based on this view rather than on
        /// the document's ActiveView.
        /// </summary>
        private View ActiveView { get; set; }

        public static void OnButtonProjectLink()
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdProjectLink();
        }

        /// <summary>
        /// Shows the sheet selection window in Revit's context. The log indent pushed before
        /// SelectSheets is popped inside its answer callback, just before the result with its
        /// cancel and prev flags is sent.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnSheets {");
            var args = ExportSheetsDialog.Deserialize(data);
            _viewEvent.Raise(
                app =>
                {
                    amazon.lib.Log.PushIndent();
                    SelectSheets(args, (prms, cancel, prev) =>
                    {
                        ExportSheetsDialog res = new ExportSheetsDialog { export_params = prms, is_cancel = cancel, is_prev = prev };
                        amazon.lib.Log.PopIndent();
                        SLog.Write("} OnSheets end");
                        answer(ExportSheetsDialog.SerializeToBytes(res));
                    });
                });
        }

        /// <summary>
        /// Broadcasts DocumentActivated for the new view's document. Nothing is sent while sheets
        /// are exported, nor during a scheduler run for views other than the export view. A
        /// document without a name is sent under the name recorded when it opened, or as 'Revit
        /// Scene'.
        /// </summary>
        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            ActiveView = e.CurrentActiveView;
            if (_sheetsInProgress)
            {
                SLog.Write("OnViewActivated: " + ActiveView.Document.Title + ":'" + (ActiveView != null ? ActiveView.Name : "null") + "' ");
                return;
            }

            if (CommonUtils.IsOpenProjectForScheduler && !string.IsNullOrEmpty(_nightExportViewNameOrGuid))
            {
                // The target may hold a view name (after OpenProjectForScheduler resolves it) or a
                // UniqueId (as read from the environment), so both are compared.
                if (ActiveView?.Name != _nightExportViewNameOrGuid && e.CurrentActiveView.UniqueId != _nightExportViewNameOrGuid)
                {
                    amazon.lib.Log.Write("OnViewActivated: " + ActiveView.Document.Title + ":'" + (ActiveView?.Name ?? "<null>") +
                                         "': skip broadcast for nightexport (not an export view)");
                    return;
                }
            }

            string docName = CommonUtils.GetDocName(ActiveView.Document);
            using (LogStopwatch.New("OnViewActivated: " + docName + ":'" + (ActiveView != null ? ActiveView.Name : "null") + "' "))
            {
                if (UiApp == null)
                {
                    UiApp = sender as UIApplication;
                    CommonUtils.UiApplication = sender as UIApplication;
                }

                bool isLocalPath = true;
                string localPath = null;
                // For paths that A360IsPath accepts, a search for local copies runs and
                // LinkPathToAbsolutePath is consulted for this document.
                if (CommonUtils.A360IsPath(docName))
                {
                    isLocalPath = false;
                    CommonUtils.A360SearchingLocalCopyForProject();
                    if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                    {
                        CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
                    }
                }

                if (string.IsNullOrEmpty(docName))
                {
                    string sceneName = Documents.FirstOrDefault(p => p.Key.Equals(e.CurrentActiveView.Document)).Value ?? "Revit Scene";
                    _appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DocumentActivated, file_name = sceneName, model_name = sceneName, result = 0 });
                    return;
                }

                _appMaster.PostAsBroadcast(new SMarkerApi
                {
                    code = SMarkerApi.Code.DocumentActivated,
                    file_name = isLocalPath && !string.IsNullOrEmpty(localPath) ? localPath : docName,
                    model_name = docName,
                    result = 0
                });
            }
        }

        private void OnDocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            string docName = CommonUtils.GetDocName(e.Document);
            SLog.Write("OnDocumentCreated: {0}", docName);
            _appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DocumentOpened, file_name = docName, model_name = docName, result = 0 });
        }

        /// <summary>
        /// Records the document name and broadcasts DocumentOpened. For workshared documents the
        /// model name is the user-visible central path; any failure reading it falls back to the
        /// document name.
        /// </summary>
        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            if (e.Document == null)
                return;

            string docName = CommonUtils.GetDocName(e.Document);
            ModelPath centralModelPath = null;
            try
            {
                if (e.Document.IsWorkshared)
                {
                    centralModelPath = e.Document.GetWorksharingCentralModelPath();
                }
            }
            catch (Exception)
            {
            }

            string modelName = centralModelPath != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(centralModelPath) : docName;
            SLog.Write("OnDocumentOpened: {0}, Model Name: {1}", docName, modelName);
            // Documents opened during sheet export are logged but neither recorded nor broadcast.
            if (_sheetsInProgress)
                return;

            if (!Documents.ContainsKey(e.Document))
            {
                Documents.Add(e.Document, docName);
            }

            _appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DocumentOpened, file_name = docName, model_name = modelName, result = 0 });
        }

        /// <summary>
        /// The name is captured and the cache entry dropped before closing, while the document can
        /// still be read.
        /// </summary>
        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            string docName = CommonUtils.GetDocName(e.Document);
            SLog.Write("OnDocumentClosing: {0}", docName);
            _currentClosingDocPath = docName;
            CommonUtils.RemoveDocFromNameCache(e.Document);
        }

        private void OnDocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            if (_sheetsInProgress)
                return;

            // A close that did not succeed sends no broadcast.
            if (e.Status.Equals(RevitAPIEventStatus.Succeeded))
            {
                SLog.Write("OnDocumentClosed: {0}", _currentClosingDocPath);
                _appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DocumentClosed, file_name = _currentClosingDocPath, model_name = _currentClosingDocPath, result = 0 });
            }
        }

        /// <summary>
        /// Sends DocumentRenamed once worksharing is enabled. The cache entry is dropped first so
        /// GetDocName computes the name afresh. file_name is the local copy when one is found,
        /// while file_name_prev and model_name are the document name.
        /// </summary>
        private void OnDocumentWorkSharedEnabled(object sender, DocumentWorksharingEnabledEventArgs e)
        {
            CommonUtils.RemoveDocFromNameCache(e.GetDocument());
            string docName = CommonUtils.GetDocName(e.GetDocument());
            if (UiApp == null)
            {
                UiApp = sender as UIApplication;
                CommonUtils.UiApplication = sender as UIApplication;
            }

            string localPath = null;
            if (CommonUtils.A360IsPath(docName))
            {
                CommonUtils.A360SearchingLocalCopyForProject();
                if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                {
                    CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
                }
            }

            SLog.Write("OnDocumentWorksharedEnabled: " + docName + " -> " + (localPath ?? "local path not found"));
            _appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.DocumentRenamed,
                file_name_prev = docName,
                file_name = string.IsNullOrEmpty(localPath) ? docName : localPath,
                model_name = docName,
                result = 0
            });
        }

        /// <summary>
        /// Drops the cached name and recomputes it. The new name is stored as the master's active
        /// document and model, and DocumentRenamed is broadcast from the previous path to the new
        /// one.
        /// </summary>
        private void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            CommonUtils.RemoveDocFromNameCache(e.Document);
            string docName = CommonUtils.GetDocName(e.Document);
            if (UiApp == null)
            {
                UiApp = sender as UIApplication;
                CommonUtils.UiApplication = sender as UIApplication;
            }

            string localPath = null;
            if (CommonUtils.A360IsPath(docName))
            {
                CommonUtils.A360SearchingLocalCopyForProject();
                if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                {
                    CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
                }
            }

            // When Revit gives no OriginalPath, the master's previous active document is used. For
            // example, OriginalPath '' and documentActive 'a.rvt' give previousPath 'a.rvt', and
            // the log notes the empty original.
            string previousPath = string.IsNullOrEmpty(e.OriginalPath) ? _appMaster.documentActive : e.OriginalPath;
            string originalPathInfo = previousPath != e.OriginalPath ? " (e.OriginalPath = '" + e.OriginalPath + "')" : "";
            SLog.Write("OnDocumentSavedAs: '" + previousPath + "' -> '" + docName + "' " + originalPathInfo);
            // The local copy, when found, becomes the active document, while the model keeps the
            // document name.
            _appMaster.documentActive = string.IsNullOrEmpty(localPath) ? docName : localPath;
            _appMaster.modelActive = docName;
            _appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.DocumentRenamed,
                file_name_prev = previousPath,
                file_name = _appMaster.documentActive,
                model_name = _appMaster.modelActive,
                result = 0
            });
        }
    }
}
