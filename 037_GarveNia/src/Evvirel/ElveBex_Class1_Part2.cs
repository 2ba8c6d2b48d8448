/*
 * Starts and stops the Revit add-in and carries out the heavy work behind the request handlers.
 * OnStartup builds the ribbon, starts the service client, hooks document and dialog events and
 * reads scheduled-run settings from the environment. OnIdling finishes setup once and, for
 * scheduler runs, opens the target project. Export builds the link scene hierarchy, exports the 3D
 * model through CustomExporter, collects and exports sheets, then always closes the project and
 * restores the view. Issue creation turns the current view, selection and camera into a
 * ToIssue_Request. The switchback methods work the other way, applying a camera, section box,
 * selection or sheet zoom through chained Revit events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using IO = System.IO;
using Environment = System.Environment;
using DorviLin;
using GarveNia;
using GarveNia.Application.Plugin;
using GarveNia.Sheets;
using GarveNia.Sheets.PlansExport;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using vim;
using vimexp;
using vim.Switchback;
using Autodesk.Revit.UI.Macros;
using System.Windows.Media.Imaging;
using System.Drawing;
using GarveNia.WindowInterceptor;
using V = amazon.lib.Log;
using Win = System.Windows;
using System.Windows.Interop;
using LogStopwatch = ralveto.Utils.LogStopwatch;
using Project = vimexp.Project;
using Guid = System.Guid;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using Entity = vim.Switchback.Entity;
using PlansExporter = GarveNia.Sheets.PlansExport.PlansExporter;
using LinkInfoExtensions = GarveNia.SheetWindow.Info.LinkInfoExtensions;

namespace Evvirel
{
    public partial class ElveBex : ICadExporter, IProgressBarHolder, IExternalApplication, ISwitchbackSupporter, ITransformProviderSupporter
    {
        /// <summary>
        /// Set in MarkersApp_OnStartup; static helpers such as CollectSheets reach the instance
        /// flags through it.
        /// </summary>
        internal static ElveBex InternalInstance { get; private set; }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; private set; }

        /// <summary>
        /// While true, OnDialogBoxShowing answers with result 1 every dialog not handled by an
        /// earlier rule. CollectSheets turns it on for its duration.
        /// </summary>
        public bool IgnoreIncompatiblePrinterSettingMessage { get; set; }

        /// <summary>
        /// While true, only the dialog with id TaskDialog_Printing_Setting_Changed_For_Shaded_Views
        /// is answered with 1.
        /// </summary>
        public bool IgnorePrintingSettingsChangedForShadedViewsMessage { get; set; }

        /// <summary>
        /// Entry point Revit calls when loading the add-in; the localized resources resolver must
        /// be registered before any PellaTia access.
        /// </summary>
        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication application)
        {
            using (new LogStopwatch("Evvirel plugin initializing", null, true, false))
            {
                HostApp.set(HostApp.Runtime.Native, HostApp.Id.Revit);

                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler(nameof(GarveNia));
                // Icons are chosen per theme at startup, and this handler chooses them again
                // whenever the theme changes.
                application.ThemeChanged += Application_ThemeChanged;
                application.CreateRibbonTab("Evvirel 5");

                // The tab and the panel share one name, which Application_ThemeChanged uses to
                // find the panel again.
                RibbonPanel ribbonPanel = application.CreateRibbonPanel("Evvirel 5", "Evvirel 5");
                return MarkersApp_OnStartup(application, ribbonPanel);
            }
        }

        /// <summary>
        /// Gives each known button the white small and large images under the dark theme and the
        /// regular ones otherwise, matching what MarkersApp_OnStartup chose. Buttons are matched by
        /// name; any other ribbon item is left unchanged.
        /// </summary>
        private static void Application_ThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            // The sender is the UIApplication, and only the first panel carrying the tab's name is
            // updated.
            var uiApplication = sender as UIApplication;
            var thisRibbonPanel = uiApplication.GetRibbonPanels("Evvirel 5").FirstOrDefault();

            if (thisRibbonPanel != null)
            {
                foreach (RibbonItem item in thisRibbonPanel.GetItems())
                {
                    switch (item)
                    {
                        case PushButton exportButton when exportButton.Name.Equals(ExportButtonName):
                        {
                            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                            {
                                exportButton.Image = LoadBitmap(new Bitmap(Resource.ExportToEvvirel_16_Icon_External_5_0vers_white_16));
                                exportButton.LargeImage = LoadBitmap(new Bitmap(Resource.ExportToEvvirel_32_Icon_External_5_0vers_white_32));
                                // continue moves on to the next ribbon item, so the light-theme
                                // images below are set only when the theme is not dark.
                                continue;
                            }

                            exportButton.Image = LoadBitmap(new Bitmap(Resource.evvirel_export_16));
                            exportButton.LargeImage = LoadBitmap(new Bitmap(Resource.export3d));
                            continue;
                        }
                        case PushButton issueTrackerButton when issueTrackerButton.Name.Equals(MarkersButtonName):
                        {
                            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                            {
                                issueTrackerButton.Image = LoadBitmap(new Bitmap(Resource.IssueTracker_16_Icon_External_5_0vers_white_16));
                                issueTrackerButton.LargeImage = LoadBitmap(new Bitmap(Resource.IssueTracker_32_Icon_External_5_0vers_white_32));
                                continue;
                            }

                            issueTrackerButton.Image = LoadBitmap(new Bitmap(Resource.issue_tracker_16));
                            issueTrackerButton.LargeImage = LoadBitmap(new Bitmap(Resource.issue_tracker));
                            continue;
                        }
                        case PushButton newIssueButton when newIssueButton.Name.Equals(IssueButtonName):
                        {
                            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                            {
                                newIssueButton.Image = LoadBitmap(new Bitmap(Resource.NewIssue_16_Icon_External_5_0vers_white_16));
                                newIssueButton.LargeImage = LoadBitmap(new Bitmap(Resource.NewIssue_32_Icon_External_5_0vers_white_32));
                                continue;
                            }

                            newIssueButton.Image = LoadBitmap(new Bitmap(Resource.new_issue_16));
                            newIssueButton.LargeImage = LoadBitmap(new Bitmap(Resource.new_issue));
                            continue;
                        }
                        case PushButton sceneSchedulerButton when sceneSchedulerButton.Name.Equals(NightButtonName):
                        {
                            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                            {
                                sceneSchedulerButton.Image = LoadBitmap(new Bitmap(Resource.SchedulerExport_16_Icon_External_5_0vers_white_16));
                                sceneSchedulerButton.LargeImage = LoadBitmap(new Bitmap(Resource.SchedulerExport_32_Icon_External_5_0vers_white_32));
                                continue;
                            }

                            sceneSchedulerButton.Image = LoadBitmap(new Bitmap(Resource.sheduler_16));
                            sceneSchedulerButton.LargeImage = LoadBitmap(new Bitmap(Resource.sheduler));
                            continue;
                        }
                        case PushButton linkButton when linkButton.Name.Equals(LinkButtonName):
                        {
                            if (UIThemeManager.CurrentTheme == UITheme.Dark)
                            {
                                linkButton.Image = LoadBitmap(new Bitmap(Resource.LinkSettings_16_Icon_External_5_0vers_white_16));
                                linkButton.LargeImage = LoadBitmap(new Bitmap(Resource.Links_32_Icon_External_5_0vers_white_32));
                                continue;
                            }

                            linkButton.Image = LoadBitmap(new Bitmap(Resource.link_settings_16));
                            linkButton.LargeImage = LoadBitmap(new Bitmap(Resource.link_settings));
                            continue;
                        }
                    }
                }
            }
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return MarkersApp_OnShutdown(application);
        }

        /// <summary>
        /// Captures the instance and dispatcher and initializes the log before any SLog call. It
        /// then creates the master and starts the service client, adds the five buttons, and
        /// subscribes to view, document, dialog and idle events. After that it sets the scheduler
        /// flags from the environment and creates the named RevitEvent objects.
        /// </summary>
        private Autodesk.Revit.UI.Result MarkersApp_OnStartup(UIControlledApplication application, RibbonPanel ribbonPanel)
        {
            // Static code and OnIdling reach this instance through InternalInstance.
            InternalInstance = this;
            dispatcher = Win.Threading.Dispatcher.CurrentDispatcher;
            string curAssemblyDir = null;
            // A failure to read the location just leaves it null for the log setup.
            try { curAssemblyDir = Assembly.GetExecutingAssembly().Location; } catch { ; }
            ralveto.Utils.LogHelper.InitializeLog("revit", null, null, curAssemblyDir);

            _uiControlledApplication = application;
            ControlledApplication = application.ControlledApplication;

            SLog.Write("Revit plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            try
            {
                SLog.Write("Revit version: " + application.ControlledApplication.VersionName + ", build: " +
                           application.ControlledApplication.VersionBuild);
                SLog.Write("Revit subversion: " + application.ControlledApplication.SubVersionNumber);
            }
            catch
            {
                ;
            }

            // The Revit version name is the master's id; a config whose custom_id differs is only
            // logged.
            _appMaster = new AppRevitMaster(application.ControlledApplication.VersionName, this);
            if (_appMaster.config.custom_id != application.ControlledApplication.VersionName)
            {
                V.Write("appMaster.config.custom_id('" + _appMaster.config.custom_id + "') != application.ControlledApplication.VersionName('" + application.ControlledApplication.VersionName + "')");
            }

            ServiceClient.Singleton.Init(_appMaster, ServiceClient.NewAppMirror);
            ServiceClient.Singleton.Begin(30);

            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            // Each button runs an external command class from this assembly. The default icons are
            // set first and replaced by the white ones under the dark theme.
            PushButtonData pushButtonData = new PushButtonData(ExportButtonName, PellaTia.Resources.ExportToEvvirel, thisAssembly.Location,
                typeof(ExportCommand).FullName);
            PushButton button = ribbonPanel.AddItem(pushButtonData) as PushButton;
            button.ToolTip = PellaTia.Resources.ExportToBeldelin;
            button.Image = LoadBitmap(new Bitmap(Resource.evvirel_export_16));
            button.LargeImage = LoadBitmap(new Bitmap(Resource.export3d));
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                button.Image = LoadBitmap(new Bitmap(Resource.ExportToEvvirel_16_Icon_External_5_0vers_white_16));
                button.LargeImage = LoadBitmap(new Bitmap(Resource.ExportToEvvirel_32_Icon_External_5_0vers_white_32));
            }

            PushButtonData pushButtonData2 = new PushButtonData(MarkersButtonName, PellaTia.Resources.IssueTracker, thisAssembly.Location,
                typeof(ActivateCommand).FullName);
            PushButton button2 = ribbonPanel.AddItem(pushButtonData2) as PushButton;
            button2.ToolTip = PellaTia.Resources.OpenIssueTracker;
            button2.Image = LoadBitmap(new Bitmap(Resource.issue_tracker_16));
            button2.LargeImage = LoadBitmap(new Bitmap(Resource.issue_tracker));
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                button2.Image = LoadBitmap(new Bitmap(Resource.IssueTracker_16_Icon_External_5_0vers_white_16));
                button2.LargeImage = LoadBitmap(new Bitmap(Resource.IssueTracker_32_Icon_External_5_0vers_white_32));
            }

            PushButtonData pushButtonData3 = new PushButtonData(IssueButtonName, PellaTia.Resources.Menu_NewIssue, thisAssembly.Location,
                typeof(NewIssueCommand).FullName);
            PushButton button3 = ribbonPanel.AddItem(pushButtonData3) as PushButton;
            button3.ToolTip = PellaTia.Resources.Menu_NewIssueTooltip;
            button3.Image = LoadBitmap(new Bitmap(Resource.new_issue_16));
            button3.LargeImage = LoadBitmap(new Bitmap(Resource.new_issue));
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                button3.Image = LoadBitmap(new Bitmap(Resource.NewIssue_16_Icon_External_5_0vers_white_16));
                button3.LargeImage = LoadBitmap(new Bitmap(Resource.NewIssue_32_Icon_External_5_0vers_white_32));
            }

            PushButtonData pushButtonData4 = new PushButtonData(NightButtonName, PellaTia.Resources.ExportScheduler, thisAssembly.Location,
                typeof(NightCommand).FullName);
            PushButton button4 = ribbonPanel.AddItem(pushButtonData4) as PushButton;
            button4.ToolTip = PellaTia.Resources.ExportScheduleDesc;
            button4.Image = LoadBitmap(new Bitmap(Resource.sheduler_16));
            button4.LargeImage = LoadBitmap(new Bitmap(Resource.sheduler));
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                button4.Image = LoadBitmap(new Bitmap(Resource.SchedulerExport_16_Icon_External_5_0vers_white_16));
                button4.LargeImage = LoadBitmap(new Bitmap(Resource.SchedulerExport_32_Icon_External_5_0vers_white_32));
            }

            PushButtonData pushButtonData5 = new PushButtonData(LinkButtonName, PellaTia.Resources.LinkSettings, thisAssembly.Location,
                typeof(LinkCommand).FullName);
            PushButton button5 = ribbonPanel.AddItem(pushButtonData5) as PushButton;
            button5.ToolTip = PellaTia.Resources.LinkModelTooltip;
            button5.Image = LoadBitmap(new Bitmap(Resource.link_settings_16));
            button5.LargeImage = LoadBitmap(new Bitmap(Resource.link_settings));
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                button5.Image = LoadBitmap(new Bitmap(Resource.LinkSettings_16_Icon_External_5_0vers_white_16));
                button5.LargeImage = LoadBitmap(new Bitmap(Resource.Links_32_Icon_External_5_0vers_white_32));
            }

            // These subscriptions are undone in MarkersApp_OnShutdown. DocumentWorksharingEnabled
            // is attached later, in OnIdling, through the full application object.
            application.ViewActivated += OnViewActivated;
            application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentClosed += OnDocumentClosed;
            application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;

            // Idling is attached here, and OnIdling detaches itself after its first run with a
            // UIApplication sender.
            application.DialogBoxShowing += OnDialogBoxShowing;
            application.Idling += OnIdling;

            CommonUtils.IsNightExport = false;
            CommonUtils.IsSettingsFromNewScheduler = false;
            // A scheduled run is signalled by the BELDELIN_EXPORT_FILE environment variable of
            // this process. Settings-only runs just set a flag; full runs also auto-answer
            // unresolved-reference dialogs. A missing or unreadable value leaves both flags false.
            try
            {
                string exportEnvVar = Environment.GetEnvironmentVariable("BELDELIN_EXPORT_FILE", EnvironmentVariableTarget.Process);
                _environment = ExportNightEnvVariable.Deserialize(exportEnvVar);
                // A switch on a bool with a guard: settings-only runs match the first case, other
                // scheduled runs the second, and a null environment matches neither.
                switch (_environment != null)
                {
                    case true when _environment.OnlyForSettings:
                        CommonUtils.IsSettingsFromNewScheduler = true;
                        break;
                    case true:
                        _unresolvedReferences = true;
                        CommonUtils.IsNightExport = true;
                        break;
                }
            }
            catch
            {
                ;
            }

            // Each event has its own name, and callbacks chain across them. The switchback
            // callback raises _visualOperationsEvent through Set3dInternal and _fitViewEvent
            // through Set3dView, and Set2dView raises _fit2dViewEvent.
            _revitEvent = new RevitEvent("BeldelinAddMarker");
            _switchbackEvent = new RevitEvent("BeldelinViewMarker");
            _viewEvent = new RevitEvent("BeldelinView2Marker");
            _fitViewEvent = new RevitEvent("BeldelinSwitchbackFitView");
            _fit2dViewEvent = new RevitEvent("BeldelinSwitchbackFit2dView");
            _visualOperationsEvent = new RevitEvent("BeldelinSwitchbackVops");
            _nightExportStartEvent = new RevitEvent("BeldelinNightExportStart");
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Undoes startup in order: it removes any window hook, detaches the view and document
        /// handlers and disposes every RevitEvent. It then closes the preview and ends the service
        /// client.
        /// </summary>
        private Autodesk.Revit.UI.Result MarkersApp_OnShutdown(UIControlledApplication application)
        {
            if (CommonUtils.HookManager != null) CommonUtils.HookManager.UnHook();

            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
            application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;

            _revitEvent.Dispose();
            _switchbackEvent.Dispose();
            _viewEvent.Dispose();
            _fitViewEvent.Dispose();
            _fit2dViewEvent.Dispose();
            _visualOperationsEvent.Dispose();
            _nightExportStartEvent.Dispose();

            _appMaster.CmdClosePreview();
            ServiceClient.Singleton.End();

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Chooses automatic answers for Revit dialogs in priority order. In unattended mode,
        /// task-dialog messages are matched by substring and then dialog ids are looked up in
        /// DialogBoxActions. DialogBoxActionsAlways follows for any session, then the worksets
        /// table when QuitOpeningWorksetsDialog is set, then the two printer flags. The first match
        /// overrides the result and stops; with no match the dialog is left to the user.
        /// </summary>
        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            var taskDialogEventArgs = e as TaskDialogShowingEventArgs;
            if (_unresolvedReferences)
            {
                // The message is lower-cased while the keys are compared case-sensitively with
                // Contains, so only lower-case keys can ever match.
                var message = taskDialogEventArgs?.Message.ToLower();

                if (!string.IsNullOrEmpty(message))
                {
                    V.Write("TaskDialogShowing: " + taskDialogEventArgs.Message);

                    foreach (var dialogMessage in LocalizedData.TaskDialogMessages)
                    {
                        if (message.Contains(dialogMessage.Key))
                        {
                            e.OverrideResult(dialogMessage.Value);
                            return;
                        }
                    }
                }
                
                // In unattended mode a dialog without an id returns here, before any of the id
                // tables below are consulted.
                if (string.IsNullOrEmpty(e.DialogId))
                {
                    return;
                }
                
                V.Write("OnDialogBoxShowing: " + e.DialogId);

                if (LocalizedData.DialogBoxActions.TryGetValue(e.DialogId, out var dialogBoxAction))
                {
                    e.OverrideResult(dialogBoxAction);
                    return;
                }
            }

            // This table applies in every session, unattended or not.
            if (LocalizedData.DialogBoxActionsAlways.TryGetValue(e.DialogId, out var dialogBoxActionAlways))
            {
                e.OverrideResult(dialogBoxActionAlways);
                return;
            }
            
            if (QuitOpeningWorksetsDialog && LocalizedData.QuitOpeningWorksetsDialog.TryGetValue(e.DialogId, out var dialogBoxActionForWorksets))
            {
                e.OverrideResult(dialogBoxActionForWorksets);
                return;
            }

            // While this flag is on, any dialog reaching this point gets result 1, whatever its
            // id.
            if (IgnoreIncompatiblePrinterSettingMessage)
            {
                e.OverrideResult(1);
                return;
            }

            if (IgnorePrintingSettingsChangedForShadedViewsMessage && e.DialogId.Equals("TaskDialog_Printing_Setting_Changed_For_Shaded_Views"))
            {
                e.OverrideResult(1);
            }
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource through its HBITMAP, as the ribbon images
        /// need.
        /// </summary>
        private static BitmapSource LoadBitmap(Bitmap source)
        {
            return Imaging.CreateBitmapSourceFromHBitmap(source.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Multithreaded sheet export needs the option to be on, and it is refused when only sheet
        /// binding is exported.
        /// </summary>
        private static bool IsMtSheetExportAllowed(ExportArgs exportArgs)
        {
            if (!exportArgs.export_params.multithreaded_export)
            {
                return false;
            }

            if (exportArgs.export_params.exportFlags.HasFlag(ExportParams.ExportFlags.sheet_binding_only))
            {
                V.Write("multithreaded_export is turned off due 'sheet_binding_only' flag");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the host document and its linked documents and creates one scene part per document
        /// or instance. It records, per document key, the scene whose binding data sheets will use.
        /// Link and point-cloud instances are checked against what the given 3D view shows. Without
        /// a view both visibility lists are empty, so every Revit link instance is created hidden.
        /// </summary>
        private static void CreateLinksHierarchy(Document document, View3D view3d, Project vibProject,
            VimedTreeNode cadParentNode, IDictionary<string, Project.SceneStorageDesc> doc2BindNode,
            bool noNestedLinkInstansing)
        {
            var parentNode = cadParentNode;
            List<Instance> visLinkedDocs;
            List<Instance> visPointCloudInst;
            if (view3d != null)
            {
                // A collector built with a view id yields only elements visible in that view, so
                // links hidden there are missing from these lists.
                var linkTypesCollector = new FilteredElementCollector(document, view3d.Id).WhereElementIsViewIndependent();
                visLinkedDocs = linkTypesCollector.OfType<RevitLinkInstance>().Cast<Instance>().ToList();
                visPointCloudInst = linkTypesCollector.OfType<PointCloudInstance>().Cast<Instance>().ToList();
            }
            else
            {
                visLinkedDocs = new List<Instance>();
                visPointCloudInst = new List<Instance>();
            }

            var evvirelSceneIdByDocId = new Dictionary<string, string>();

            // Called by TraverseLinkDocsWithParent for each document, with a null instance for the
            // host. It creates the scene part and returns its node, which is also stored in
            // parentNode.
            VimedTreeNode TransformToScene(Instance linkInstance, Document doc, Transform transform,
                VimedTreeNode parent)
            {
                bool invisible;
                // Point clouds count as hidden only when their doc is the host document and they
                // are absent from the view's list. Revit links are hidden when absent from the
                // view's list. The host itself, with a null instance, is never hidden.
                if (linkInstance is PointCloudInstance)
                {
                    invisible = document.Equals(doc) &&
                                !visPointCloudInst.Any(linkId => linkId.Id == linkInstance.Id);
                }
                else
                {
                    invisible = linkInstance != null && !visLinkedDocs.Any(linkId => linkId.Id == linkInstance.Id);
                }

                // A link whose document is not loaded (doc null) is identified by its link file
                // name instead of a document id.
                var docId = doc != null ? CommonUtils.GetDocId(doc) : CommonUtils.GetLinkInstanceFileName(linkInstance);
                var decName = doc != null ? CommonUtils.GetDocName(doc) : docId;
                var docKey = docId;
                var vimTransform = CommonUtils.GetTransform(transform);
                var instanceNum = linkInstance != null ? CommonUtils.GetLinkInstanceNum(linkInstance as RevitLinkInstance) : null;
                // Link instances get their own merge data, while the host gets the document's main
                // merge data.
                var mergeData = linkInstance != null
                    ? RevitLinkMerger.GetLinkInstanceMergeData(linkInstance)
                    : RevitLinkMerger.GetMainMergeData(document);
                
                // With nested-link instancing off, a nested link's key becomes GetCombinedLinkName
                // of the instance and id, so it no longer shares the plain document key.
                if (noNestedLinkInstansing && linkInstance != null && CommonUtils.IsNestedLink(linkInstance))
                {
                    docKey = CommonUtils.GetCombinedLinkName(linkInstance, docId);
                }

                var databaseToUseLinkDocs = new Dictionary<ulong, string>();
                var sceneId = ElveBex.GetSceneId(vibProject, docKey, databaseToUseLinkDocs).ToString();
                // The first scene created for a key is stored below and passed as parentSceneId to
                // later instances with the same key.
                evvirelSceneIdByDocId.TryGetValue(docKey, out var parentSceneId);
                var isMirrored = CommonUtils.IsMirrored(linkInstance);
                var modelExportPart = RevitEntityExport.CreateModelAttributesExporter(doc, decName, instanceNum, isMirrored);

                var res = vibProject.CreateScenePart(sceneId, decName, cadParentNode,
                    vimTransform, docId, mergeData, modelExportPart, invisible, null, parentSceneId);

                // The first scene per key is kept, but a hidden entry is replaced by a visible
                // one, so bindings prefer a visible instance.
                if (!doc2BindNode.TryGetValue(docKey, out var sceneStorageDesc))
                {
                    doc2BindNode.Add(docKey, res);
                }
                else if (sceneStorageDesc.node.invisible && !res.node.invisible)
                {
                    doc2BindNode[docKey] = res;
                }

                if (!evvirelSceneIdByDocId.ContainsKey(docKey))
                {
                    evvirelSceneIdByDocId[docKey] = res.ExternalUuid;
                }

                vibProject.nodesEntities.DoneEntity();
                return parentNode = res.node;
            }

            // The traversal starts from the host with no instance, the identity transform and the
            // given parent node.
            CommonUtils.TraverseLinkDocsWithParent
            (null, document, Transform.Identity, parentNode,
                TransformToScene);
        }

        /// <summary>
        /// Hashes the project's scene id with the document id and returns the hash. The dictionary
        /// remembers which document produced each hash, so two different documents with the same
        /// hash are logged as an error, yet the hash is still returned.
        /// </summary>
        private static ulong GetSceneId(Project project, string documentId,
            IDictionary<ulong, string> docSceneIdChecker)
        {
            var id = CommonUtils.GetSceneId(project.CadSceneEvvirelId, documentId);
            if (!docSceneIdChecker.TryGetValue(id, out var docId))
            {
                docSceneIdChecker.Add(id, documentId);
            }
            else
            {
                if (!string.Equals(docId, documentId))
                {
                    V.WriteError($"GetSceneId : scene '{docId}' and '{documentId}' has same hash {id}");
                }
            }

            return id;
        }

        /// <summary>
        /// Runs the work on a new thread. WrapThread catches and logs any exception, so it cannot
        /// escape the thread.
        /// </summary>
        private static void StartThread(ThreadStart process) =>
            new Thread(() => { WrapThread(process); }).Start();

        /// <summary>
        /// This overload also reports an exception to answer as Error with a 'PartialExport: '
        /// prefix, so whoever waits on answer still gets a reply.
        /// </summary>
        private static void StartThread(ThreadStart process, Action<amazon.lib.Result, string> answer) =>
            StartThread(() =>
            {
                try
                {
                    process();
                }
                catch (Exception e)
                {
                    V.Write("{0}", e.ToString());
                    answer(amazon.lib.Result.Error, "PartialExport: " + e.Message);
                }
            });

        private static void WrapThread(ThreadStart process)
        {
            try
            {
                process();
            }
            catch (Exception e)
            {
                V.Write("{0}", e.ToString());
            }
        }

        /// <summary>
        /// True when no node in the tree is GROUP_SET, meaning the tree only filters. A null group
        /// is false, and a group without a child list is true. For example, a root whose children
        /// are a filter and a set gives false.
        /// </summary>
        private static bool IsGroupFiltering(VisGroup sheetGroup)
        {
            if (sheetGroup == null)
                return false;

            if (sheetGroup.childs == null)
                return true;

            foreach (var innerGroups in sheetGroup.childs)
            {
                if (innerGroups.type == VisGroup.GroupType.GROUP_SET)
                    return false;

                if (!IsGroupFiltering(innerGroups))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the sheet is to be excluded. A leaf excludes when disabled, and an
        /// enabled GROUP_FILTER leaf keeps every sheet. Any other leaf keeps the sheet only if its
        /// parameter named categoryName has the leaf's name as value; a missing parameter excludes
        /// it. An inner node excludes only when every child excludes, and a GROUP_SET child keeps
        /// the sheet. Example: filter 'Discipline' with leaf 'A' keeps a sheet whose Discipline is
        /// A.
        /// </summary>
        private static bool SheetFiltered(ViewSheet sheet, VisGroup sheetGroup, string categoryName)
        {
            if (sheetGroup == null)
                return false;

            if (sheetGroup.childs == null || sheetGroup.childs.Count == 0)
            {
                if (!sheetGroup.HasFlag(VisGroup.Flags.enabled))
                    return true;

                if (sheetGroup.type == VisGroup.GroupType.GROUP_FILTER)
                    return false;

                if (sheet.ParametersMap.Contains(categoryName))
                    return GarveNia.SheetWindow.Extension.GetSheetCategoryValue(sheet.ParametersMap[categoryName]).Value != sheetGroup.name;

                return true;
            }

            if (sheetGroup.type == VisGroup.GroupType.GROUP_FILTER)
                categoryName = sheetGroup.name;

            foreach (var innerGroups in sheetGroup.childs)
            {
                if (innerGroups.type == VisGroup.GroupType.GROUP_SET)
                    return false;

                if (!SheetFiltered(sheet, innerGroups, categoryName))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills viewSheets by one of three routes: a named sheet set, the explicit int_sheets list
        /// matched to documents, or all sheets found by GetDocsSheets. The last two are
        /// deduplicated and group-filtered. Printer-setting dialogs are answered automatically
        /// meanwhile. The stopwatch's dispose callback turns the flag off again only if it was off
        /// on entry.
        /// </summary>
        private static void CollectSheets(Document document, ExportParams exportParams, List<ViewSheet> viewSheets, ProgressBar progressBar)
        {
            var muted = InternalInstance.IgnoreIncompatiblePrinterSettingMessage;
            using (var stopwatch = new LogStopwatch("collectSheets", onDispose: () =>
                   {
                       if (!muted)
                       {
                           InternalInstance.IgnoreIncompatiblePrinterSettingMessage = false;
                       }
                   }))
            {
                // Set after muted is captured, so a caller that had already muted the dialogs
                // keeps them muted on exit.
                InternalInstance.IgnoreIncompatiblePrinterSettingMessage = true;
                var sheetSet = IsGroupFiltering(exportParams.sheetGroup);
                // The sheet-set route applies only when the tree is purely filtering and the group
                // is marked as a sheet set.
                if (sheetSet && exportParams.sheetGroup.IsSheetSet)
                {
                    var sheetSetCollector = CommonUtils.GetSheetSets(document).OfType<ViewSheetSet>();
                    // Names are expected as 'prefix : set name', and the part after ' : ' must
                    // equal the set's name. For example, 'Project : Issued' matches the set
                    // 'Issued'. Any other shape falls back to EndsWith on the full name.
                    var nameParts = exportParams.sheetGroup.name.Split(new []{ " : " }, StringSplitOptions.RemoveEmptyEntries);
                    if (nameParts.Length != 2)
                    {
                        V.Write("Unexpected sheetSet name format " + exportParams.sheetGroup.name);   
                    }
                    foreach (var sheetSetItem in sheetSetCollector)
                    {
                        var eq = nameParts.Length == 2
                            ? nameParts[1] == sheetSetItem.Name
                            : exportParams.sheetGroup.name.EndsWith(sheetSetItem.Name);
                        // The first matching set decides. Its drawing sheets are added and the
                        // method returns, skipping the path reset and the stats below.
                        if (eq)
                        {
                            foreach (View view in sheetSetItem.Views)
                            {
                                if (view.ViewType != ViewType.DrawingSheet)
                                {
                                    continue;
                                }

                                if (document.GetElement(view.Id) is ViewSheet sheet)
                                {
                                    viewSheets.Add(sheet);
                                }
                            }
                            stopwatch.ExtInfo = $"({viewSheets.Count} sheets from '{exportParams.sheetGroup.name}' (name='{sheetSetItem.Name}'))";
                            return;
                        }
                    }
                    // With no matching set, the general routes below run instead.
                    V.Write($"No sheet set with name '{exportParams.sheetGroup.name}' found");
                }

                CommonUtils.LinkPathToAbsolutePath.Clear();
                SheetStats stats = new SheetStats();
                // The explicit list is used when not all sheets are wanted and the group tree
                // contains a GROUP_SET.
                if (!exportParams.all_sheets && !sheetSet)
                {
                    var traversedDocs = new List<Document>();
                    CommonUtils.TraverseDocs(document, d =>
                    {
                        traversedDocs.Add(d);
                        return true;
                    });

                    stats.NumDocs = traversedDocs.Count;

                    // int_sheets holds element id values. When int_sheets_doc_id has entries,
                    // entry i indexes docs_sheets to give the owning document's name, compared
                    // case-insensitively. Example: doc index 1 with docs_sheets ['Host', 'Link']
                    // looks the id up in 'Link'. If int_sheets_doc_id is empty, docSheetId stays
                    // empty and no sheet is added for that entry.
                    for (int i = 0; i < exportParams.int_sheets.Count; i++)
                    {
                        string docSheetId = string.Empty;
                        if (exportParams.int_sheets_doc_id.Count > 0)
                        {
                            var doIndex = exportParams.int_sheets_doc_id.ElementAtOrDefault(i);
                            docSheetId = exportParams.docs_sheets.ElementAtOrDefault(doIndex);
                        }

                        ElementId sheetElementId = new ElementId(exportParams.int_sheets[i]);
                        foreach (var doc in traversedDocs)
                        {
                            var docName = CommonUtils.GetDocName(doc);
                            if (!string.IsNullOrEmpty(docSheetId) &&
                                docSheetId.Equals(docName, StringComparison.OrdinalIgnoreCase) &&
                                doc.GetElement(sheetElementId) is ViewSheet viewSheet)
                            {
                                // Integer progress, for example i = 3 of 12 sheets gives 25.
                                int percent = 100 * i / exportParams.int_sheets.Count;
                                var filtered = SheetFiltered(viewSheet, stats, stopwatch, progressBar, viewSheets,
                                    exportParams, string.Empty, percent);
                                if (!filtered)
                                {
                                    viewSheets.Add(viewSheet);
                                    // Once a document supplies the sheet, the search stops, so an
                                    // equal id in another document is not added as well.
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Here the callback returns true to drop a sheet, using the same per-sheet
                    // check as the explicit route.
                    CommonUtils.GetDocsSheets(document, viewSheets,
                        !exportParams.sheets_from_linked_docs, (viewSheet, docName, percent) =>
                    {
                        var filtered = SheetFiltered(viewSheet, stats, stopwatch, progressBar, viewSheets,
                            exportParams, docName, percent);
                        return filtered;
                    });
                }
                // The summary is attached to the stopwatch's log line, for example '(12 sheets
                // from 3 docs) skippedFiltered: 4'. Counters that are zero are left out.
                StringBuilder message = new StringBuilder();
                message.AppendFormat("({0} sheets from {1} docs)", viewSheets.Count, stats.NumDocs);
                if (stats.SkippedSameUniqueId != 0)
                {
                    message.AppendFormat(" skippedSameUniqueId: {0}", stats.SkippedSameUniqueId);
                }
                if (stats.SkippedSameUuidEx != 0)
                {
                    message.AppendFormat(" skippedSameUuidEx: {0}", stats.SkippedSameUuidEx);
                }
                if (stats.SkippedFiltered != 0)
                {
                    message.AppendFormat(" skippedFiltered: {0}", stats.SkippedFiltered);
                }

                stopwatch.ExtInfo = message.ToString();
            }
        }

        /// <summary>
        /// Per-sheet check shared by both routes. It drops a sheet whose extended uuid is already
        /// collected, counted as SkippedSameUuidEx. It then applies the group tree only when that
        /// tree is purely filtering, counting exclusions as SkippedFiltered.
        /// </summary>
        private static bool SheetFiltered(ViewSheet viewSheet, SheetStats stats, LogStopwatch stopwatch,
            ProgressBar progressBar, List<ViewSheet> viewSheets, ExportParams exportParams, string docName, int percent)
        {
            var sheetUidEx = CommonUtils.GetSheetUuidEx(viewSheet);

            // Progress text is shown only after collection has taken more than 5 seconds.
            if (stopwatch.ElapsedMilliseconds > 5000)
            {
                progressBar?.SetInfo($"collectSheets {percent}% from '{docName}'", false);
            }

            if (viewSheets.Exists(s => CommonUtils.GetSheetUuidEx(s) == sheetUidEx))
            {
                stats.SkippedSameUuidEx++;
                return true;
            }

            if (!IsGroupFiltering(exportParams.sheetGroup))
                return false;

            var filtered = SheetFiltered(viewSheet, exportParams.sheetGroup, exportParams.sheetGroup.name);
            if (filtered)
            {
                stats.SkippedFiltered++;
            }

            return filtered;
        }

        /// <summary>
        /// Opens the modal sheets window over the sheets GetDocsSheets returns for the active
        /// document, and reports through answer(params, cancel, prev). A missing document, an
        /// exception, or an error caught by the view model answers cancel without prev. Closing
        /// without OK answers cancel with prev. On success the selection is written into
        /// args.export_params.
        /// </summary>
        private void SelectSheets(ExportSheetsDialog args, Action<ExportParams, bool, bool> answer)
        {
            try
            {
                UIDocument uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    V.Write("SelectSheets uiDocument == null cancel");
                    answer(null, true, false);
                    return;
                }

                Document doc = uiDocument.Document;
                var exportParams = args.export_params;
                // An empty or missing sheet list means every sheet starts out selected.
                if (exportParams.int_sheets?.Any() != true)
                {
                    exportParams.all_sheets = true;
                }

                List<ViewSheet> allViewSheets = new List<ViewSheet>();
                CommonUtils.GetDocsSheets(doc, allViewSheets, false);
                var sheetProvider = new SheetsProvider(allViewSheets, uiDocument, exportParams, vim.HostApp.id);
                var sheetsWindow = new SharedGui.Cads.Sheets.Views.Windows.SheetsWindow(sheetProvider);

                sheetsWindow.UpdateAvatar(args.avatarUrl);
                sheetsWindow.UpdateOnlineStatus(args.is_online);
                // ShowDialog gives true only when the dialog is confirmed; false and null both go
                // to the cancel path.
                var dialogResult = sheetsWindow.ShowDialog();
                if (dialogResult != true)
                {
                    answer(null, true, true);
                    return;
                }
                
                var viewModel = sheetsWindow.DataContext as SharedGui.Cads.Sheets.ViewModels.SheetsWindowViewModel;
                if (viewModel == null)
                {
                    return;
                }

                if (viewModel.CaughtException != null)
                {
                    var errorSb = new StringBuilder();
                    errorSb.AppendLine("SelectSheets exception:");
                    errorSb.AppendLine(viewModel.CaughtException.ToString());
                    SendReport(errorSb, false);
                    answer(null, true, false);
                    return;
                }

                // The provider writes the selection into the same export_params object that is
                // then sent back.
                sheetProvider.SaveSelectedSheetsToExportParams(args.export_params);
                answer(args.export_params, false, viewModel.Prev);
            }
            catch (Exception e)
            {
                V.Write($"Error at {nameof(SelectSheets)}: '{e}'");
                var errorSb = new StringBuilder();
                errorSb.AppendLine("SelectSheets exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
                answer(null, true, false);
            }
        }

        /// <summary>
        /// Builds a product label of 'Revit ' plus the version number, or just 'Revit ' when the
        /// version cannot be read. It then sends the report on a thread-pool thread so the caller
        /// is not blocked. Informational reports get a subject line; error reports pass null.
        /// </summary>
        private void SendReport(StringBuilder errorSb, bool isInfo)
        {
            var product = "Revit ";
            try
            {
                product += UiApp.Application.VersionNumber;
            }
            catch
            {
            }

            var reportSubject = isInfo ? ExceptionSubmit.MakeSubjectString(product) : null;
            ThreadPool.QueueUserWorkItem(state =>
            {
                ExceptionSubmit.Send(reportSubject, errorSb.ToString(), product);
            });
        }

        /// <summary>
        /// Returns false only when a 3D model export is requested and the active view is not a 3D
        /// view. A missing document, a non-3D export and any error all return true, so the export
        /// is not blocked here.
        /// </summary>
        private bool CheckCurrentView(ExportArgs exportArgs)
        {
            try
            {
                UIDocument uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    V.Write("On CheckCurrentView error: {0}", "Please run this command in an active project document.");
                    return true;
                }

                View3D activeView3D = uiDocument.Document.ActiveView as View3D;
                if (!exportArgs.export_params.model3d)
                {
                    return true;
                }

                return activeView3D != null;
            }
            catch (Exception ex)
            {
                V.Write("On CheckCurrentView: {0}, stack: {1}", ex.Message, ex.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("CheckCurrentView exception:");
                errorSb.AppendLine(ex.ToString());
                SendReport(errorSb, false);
                return true;
            }
        }

        /// <summary>
        /// Lists every printable, non-template 3D view by name and UniqueId, and records the active
        /// view as current_view when it is 3D. Worksets are reset to null for GetWorksets to fill.
        /// Errors are logged and reported, leaving whatever was listed.
        /// </summary>
        private void GetViews(ExportNightViewsAndWorksets viewsAndWorksets)
        {
            viewsAndWorksets.views = new List<ExportWorkset>();
            try
            {
                UIDocument uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    V.Write("On {0} error: {1}", nameof(GetViews), "Please run this command in an active project document.");
                    return;
                }
                Document document = uiDocument.Document;

                var views = new List<View3D>(new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                    .Where(v => v.CanBePrinted && !v.IsTemplate));

                foreach (var view in views)
                {
                    viewsAndWorksets.views.Add(new ExportWorkset
                    {
                        name = view.Name,
                        uuid = view.UniqueId
                    });
                }
                
                var activeView = document.ActiveView as View3D;
                if (activeView != null)
                {
                    viewsAndWorksets.current_view = new ExportWorkset
                    {
                        name = activeView.Name,
                        uuid = activeView.UniqueId
                    };
                }

                viewsAndWorksets.worksets = null;
            }
            catch (Exception ex)
            {
                V.Write("On GetViews: {0}, stack: {1}", ex.Message, ex.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetViews exception:");
                errorSb.AppendLine(ex.ToString());
                SendReport(errorSb, false);
            }
        }
        
        /// <summary>
        /// Lists user worksets with their id, open state, owner and kind. It goes ahead only if a
        /// 3D view is found, either the current view or else the first listed view; otherwise the
        /// list stays empty.
        /// </summary>
        private void GetWorksets(ExportNightViewsAndWorksets viewsAndWorksets)
        {
            try
            {
                viewsAndWorksets.worksets = new List<ExportWorkset>();
                UIDocument uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    V.Write("On {0} error: {1}", nameof(GetWorksets), "Please run this command in an active project document.");
                    return;
                }
                Document document = uiDocument.Document;

                var openView = viewsAndWorksets.current_view != null
                    ? document.GetElement(viewsAndWorksets.current_view.uuid) as View3D
                    : viewsAndWorksets.views.Count > 0
                        ? document.GetElement(viewsAndWorksets.views[0].uuid) as View3D
                        : null;

                if (openView == null)
                {
                    V.Write("On GetWorksets: active view is not View3D, Getting worksets failed ");
                    return;
                }
                
                // An error while reading worksets is only logged, and the entries gathered so far
                // are kept.
                try
                {
                    var worksetCollector = new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset);
                    var worksetTable = document.GetWorksetTable();
                    foreach (var workset in worksetCollector)
                    {
                        // The uuid field carries the workset's integer id as text.
                        var item = new ExportWorkset
                        {
                            name = workset.Name,
                            uuid = workset.Id.IntegerValue.ToString(),
                        };

                        // The workset table, looked up by UniqueId, supplies the open state, owner
                        // and kind.
                        var user = worksetTable.GetWorkset(workset.UniqueId);
                        if (user.IsOpen)
                        {
                            item.open = true;
                        }
                        item.owner = user.Owner;
                        // The kind is cast between two enums, so both must keep the same numeric
                        // values.
                        item.kind = (vim.ExportWorkset.Kind)user.Kind;

                        viewsAndWorksets.worksets.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    V.Write("On GetWorksets: {0}, stack: {1}", ex.Message, ex.StackTrace);
                }
            }
            catch (Exception ex)
            {
                V.Write(string.Format("On {0}: {1}, stack: {2}", nameof(GetWorksets), ex.Message, ex.StackTrace));
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetWorksets exception:");
                errorSb.AppendLine(ex.ToString());
                SendReport(errorSb, false);
            }
        }

        /// <summary>
        /// Returns null when the request carried no models. Otherwise it builds merge data for the
        /// current document and its links, and ScenesMerger.FindMatchesForRevitModel matches it
        /// against the models sent. The caller stores the result as scene_merge_params.
        /// </summary>
        private CadMergeData MergeModelDataForScheduledExport(CadMergeData evvirelLinks)
        {
            if (evvirelLinks?.models?.Any() != true)
            {
                return null;
            }

            var mergeData = GetMergeData();
            ScenesMerger.FindMatchesForRevitModel(evvirelLinks, mergeData);
            return mergeData;
        }

        /// <summary>
        /// Runs one full export and returns its ResultInfo. It checks the document, then handles
        /// links for night runs or switches to the requested view for interactive ones. It requires
        /// a 3D view and rendering support, saves when asked, opens the project, builds link
        /// bindings, collects sheets and exports the 3D model and then sheets or views. Whatever
        /// happens, the finally block closes the project, restores links and the view.
        /// </summary>
        private amazon.lib.ResultInfo Export(ExportArgs exportArgs, ProgressBar progressBar)
        {
            Exception exception = null;

            // murks gathers error text from every stage. A non-empty buffer at the end triggers
            // SendReport, as an informational report only when no exception was caught.
            StringBuilder murks = new StringBuilder();
            try
            {
                ralveto.Utils.GlobalConfig.ResetLogFlags();
                // The property definition version comes from the persistent options, defaulting to
                // 0 when they are absent.
                RevitEntityExport.LoadDefinitionUnitTypes(exportArgs.export_params.persistent_options?.rvt_double_props_version ?? 0);
                
                // Export data is cleared here and again in the outer finally, so nothing from an
                // earlier run is carried in.
                CommonUtils.ClearExportData();
                using (new LogStopwatch("Export v5"))
                {
                    CommonUtils.UiApplication = UiApp;
                    CommonUtils.UiDocument = UiApp.ActiveUIDocument;
                    var uiDocument = UiApp.ActiveUIDocument;
                    // The active view is remembered before any switch so RestoreActiveView can
                    // return to it. Its id is kept too, in case the object becomes invalid.
                    View activeView = uiDocument?.ActiveView;
                    ElementId activeViewId = activeView?.Id;
                    if (uiDocument == null)
                    {
                        V.Write("ActiveUIDocument is null. Exit.");
                        var errInfo = new amazon.lib.ResultInfo(amazon.lib.Result.Error, PellaTia.Resources.Revit_Error_Export_UiDocument);
                        errInfo.info = "";
                        return errInfo;
                    }

                    Document document = uiDocument.Document;
                    ralveto.Utils.PrintCollisionCats($"Revit_{UiApp.Application.Language}", CommonUtils.GetCollisionCategories(document));

                    if (exportArgs.is_night)
                    {
                        // Scheduled runs check links first and may stop here, depending on
                        // RevitLinksSkipSetting.
                        var runLinks = HandleLinksForScheduledExport(document, exportArgs);
                        if (!runLinks.IsOk)
                        {
                            return runLinks;
                        }

                        exportArgs.scene_merge_params =
                            MergeModelDataForScheduledExport(exportArgs.scene_merge_params);
                    }
                    else if (!string.IsNullOrEmpty(exportArgs.export_params.view_uuid))
                    {
                        // Interactive runs with a chosen view switch to it; an unknown uuid is
                        // only logged, and the current view is used.
                        using (new LogStopwatch("activate view: '" + exportArgs.export_params.view + "' uuid: (" +
                                                exportArgs.export_params.view_uuid + ")"))
                        {
                            var view = document.GetElement(exportArgs.export_params.view_uuid) as View3D;
                            if (view != null)
                            {
                                uiDocument.ActiveView = view;
                                uiDocument.RefreshActiveView();
                            }
                            else
                            {
                                V.Write("view not found!");
                            }
                        }
                    }

                    // These checks return Error with an empty info before anything is written to
                    // the project.
                    if (exportArgs.export_params.model3d && CommonUtils.Get3DView(document) == null)
                    {
                        V.Write("Getting 3D view returned null. Exit.");
                        var errInfo =
                            new amazon.lib.ResultInfo(amazon.lib.Result.Error, PellaTia.Resources.Revit_Error_Export_Select3DView);
                        errInfo.info = "";
                        return errInfo;
                    }

                    if (!CustomExporter.IsRenderingSupported())
                    {
                        var errInfo =
                            new amazon.lib.ResultInfo(amazon.lib.Result.Error, PellaTia.Resources
                                .Revit_Error_Export_Rendering3DViewNotSupported);
                        errInfo.info = "";
                        return errInfo;
                    }

                    // SaveDocument saves only for interactive sheet exports of a modified document
                    // with save_changes set.
                    var saveResult = SaveDocument(document, exportArgs);
                    if (!saveResult.IsOk)
                    {
                        return saveResult;
                    }

                    var view3d = CommonUtils.Get3DView(document);
                    var modelBasePoints = CommonUtils.GetModelBasePoints(document);

                    // Tree flags from the global settings: DontFixTree turns needFixRightId off,
                    // and DontCreatePreview skips the preview step.
                    var treeFlags = (TreeFlags)(ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags ?? 0);
                    var exportContext = new Project.ExportContext
                    {
                        AuthoringToolName = UiApp.Application.VersionName,
                        CadModelFilePath = uiDocument.Document.PathName,
                        CadModelName = uiDocument.Document.Title,
                        ExportArgs = exportArgs,
                        modelBasePoints = modelBasePoints,
                        needFixRightId = !treeFlags.HasFlag(TreeFlags.DontFixTree),
                    };
                    // The model name is forced to end in .rvt, so 'Tower' becomes 'Tower.rvt'. The
                    // test ignores case, so 'Tower.RVT' is kept as it is.
                    if (!exportContext.CadModelName.ToLowerInvariant().EndsWith(".rvt"))
                    {
                        exportContext.CadModelName += ".rvt";
                    }

                    using (Project vibProject =
                        Project.OpenProject(exportContext, s => new RevitEntityExport(s), new RevitLinkMergeFactory()))
                    {
                        // A reference location switches the project into reference mode and
                        // supplies the root node for the link hierarchy; otherwise the root is
                        // null.
                        VimedTreeNode parentNode= exportArgs.sceneReferenceLocation != null ? vibProject.SetReferenceMode() : null;
                        // The state file in the branch folder carries step and progress state
                        // between runs. Its FirstSheetStep decides whether bindings and progress
                        // times are created anew or read back.
                        var exportParamsState = new ExportStateFile(vibProject.CurrentBranchFolderPath());

                        var bindNode = GetBindingDataTree(vibProject, document, view3d, parentNode, exportParamsState,
                            modelBasePoints, exportArgs.export_params.persistent_options?.rvt_no_nested_link_instancing ?? false);

                        List<ViewSheet> viewSheets = new List<ViewSheet>();
                        // Sheets are collected only when sheets are requested and int_sheets is
                        // not null, even when it is empty.
                        if (exportArgs.export_params.sheets && exportArgs.export_params.int_sheets != null)
                        {
                            CollectSheets(document, exportArgs.export_params, viewSheets, progressBar);

                            V.Write("collectSheets: {0}/{1} sheets to export", viewSheets.Count,
                                exportArgs.export_params.int_sheets.Count);
                        }

                        // InnerSuccess is the starting value, so a run that exports neither a 3D
                        // model nor sheets keeps it.
                        amazon.lib.ResultInfo res = new amazon.lib.ResultInfo(amazon.lib.Result.InnerSuccess);
                        try
                        {
                            if (exportArgs.export_params.model3d)
                            {
                                // Only the current selection is exported when only_selected is
                                // set; otherwise an empty list is passed.
                                IEnumerable<ElementId> elementsToExport = exportArgs.only_selected ? 
                                    GarveNia.Export.GetSelection(document, uiDocument) : 
                                    new List<ElementId>();
                                using (var exportContext3d = new GarveNia.Export(vibProject, document, elementsToExport, exportArgs, progressBar))
                                using (CustomExporter customExporter =
                                    new CustomExporter(document, exportContext3d))
                                {
                                    customExporter.Export(view3d);
                                    // Errors logged during the custom export are appended to
                                    // murks.
                                    amazon.lib.Log.GetErrorsString(murks);

                                    res = exportContext3d.ResultInfo;
                                    if (!res.IsSucceeded)
                                    {
                                        murks.AppendLine(res.ToString());
                                        // A failed 3D export returns at once, but the finally
                                        // block below still closes the project and restores the
                                        // view.
                                        return exportContext3d.ResultInfo;
                                    }
                                    else if (!progressBar.isCanceled)
                                    {
                                        // After a successful, uncancelled export the scenes must
                                        // be in a valid state, or the result becomes Error. Only a
                                        // successful result records Model3D in the state file.
                                        if (vibProject.CheckScenesValidState())
                                        {
                                            res = new amazon.lib.ResultInfo(res.res, "Export of 3D scene was finished");
                                        }
                                        else
                                        {
                                            res = new amazon.lib.ResultInfo(amazon.lib.Result.Error,
                                                "Some of project scenes are in an invalid state");
                                        }

                                        if (res.IsSucceeded && exportArgs.export_params.model3d)
                                        {
                                            exportParamsState.SetModel3D();
                                        }
                                    }
                                    else
                                    {
                                        res = new amazon.lib.ResultInfo(amazon.lib.Result.Interrupted, "Export of 3D scene was canceled");
                                    }
                                }

                                // A preview is made once, only when the project has none and the
                                // global flags allow it. Any other 3D result returns before the
                                // sheet step.
                                if (res.IsOk || res.res == amazon.lib.Result.InnerSuccess)
                                {
                                    if (!treeFlags.HasFlag(TreeFlags.DontCreatePreview))
                                    {
                                        if (vibProject.Prj4_GetTrumb() == null)
                                        {
                                            progressBar.SetInfo(PellaTia.Resources.Revit_Export_GeneratingPreview, true);
                                            CommonUtils.CreatePreview(vibProject);
                                        }
                                        else
                                        {
                                            V.Write("skip generating preview : already exist");
                                        }
                                    }
                                    else
                                    {
                                        V.Write("skip generating preview (by GlobalConfig flags)");
                                    }
                                }
                                else
                                {
                                    return res;
                                }
                            }

                            if (exportArgs.export_params.sheets || exportArgs.export_params.views_within_model)
                            {
                                // Interactive runs call LinksOperation(false) before the sheet
                                // step. The finally block makes the matching LinksOperation(true)
                                // call, even after a failure.
                                if (!exportArgs.is_night)
                                {
                                    CommonUtils.LinksOperation(false);
                                }

                                var plansExp = new PlansExporter(vibProject, bindNode);

                                // While set, view and document events raised by the sheet step are
                                // not broadcast. The stopwatch's dispose callback clears it, even
                                // when an exception leaves the block.
                                _sheetsInProgress = true;

                                using (new LogStopwatch("getting list of docs",
                                    () => { _sheetsInProgress = false; }))
                                {

                                    // On a first step, progress is advanced past the 3D share and
                                    // the commit and sheet times are stored. On a resumed step,
                                    // the stored times and progress are restored instead.
                                    if (exportParamsState.FirstSheetStep)
                                    {
                                        progressBar.Step(vibProject.progressSettings.tm_3d, PellaTia.Resources.Revit_Export_GettingListOfDocs);
                                        exportParamsState.StatsSetPSTimes(vibProject.progressSettings.tm_commit,
                                            vibProject.progressSettings.tm_sheets);
                                    }
                                    else
                                    {
                                        vibProject.progressSettings.SetTimes(exportParamsState.ProgressTmCommit,
                                            exportParamsState.ProgressTmSheets);
                                        exportProgress.Step(exportParamsState.Progress, exportProgress.GetInfo());
                                    }

                                    var isMultithreaded = IsMtSheetExportAllowed(exportArgs);
                                    res = plansExp.GetListOfPlans2D(exportArgs.export_params, viewSheets, document,
                                        progressBar, isMultithreaded);
                                    // Previews are cancelled after a failure or interruption, and
                                    // otherwise awaited before the project is closed.
                                    if (res.res == amazon.lib.Result.Interrupted || !res.IsSucceeded)
                                    {
                                        Previews_Cancel();
                                    }
                                    else
                                    {
                                        Previews_WaitUntilFinished(progressBar);
                                    }

                                    // A Warning counts as success for the sheet step.
                                    if (res.res == amazon.lib.Result.Warning)
                                    {
                                        res = amazon.lib.ResultInfo.Ok;
                                    }
                                }

                                vibProject.planesExp = plansExp;

                                // A sheet failure is recorded in murks. It is turned into Ok when
                                // a 3D model was exported too, so the 3D result still gets
                                // committed.
                                if (!res.IsSucceeded)
                                {
                                    murks.AppendLine(res.ToString());
                                    if (exportArgs.export_params.model3d)
                                    {
                                        res = amazon.lib.ResultInfo.Ok;
                                    }
                                }
                            }
                            else if (exportArgs.export_params.model3d &&
                                     !exportArgs.export_params.views_within_model)
                            {
                                // Runs that export only the 3D model still get a PlansExporter,
                                // which adds a home viewpoint when the project has none.
                                var plansExp = new PlansExporter(vibProject, bindNode);
                                plansExp.AddHomeViewpointIfNotExistInProject(document);
                                vibProject.planesExp = plansExp;
                            }
                        }
                        finally
                        {
                            // Night exports skip the commit progress step.
                            if (!CommonUtils.IsNightExport)
                            {
                                progressBar.Step(vibProject.progressSettings.tm_export, PellaTia.Resources.CommittingScenes, false);
                            }

                            if (!exportArgs.is_night)
                            {
                                CommonUtils.LinksOperation(true);
                            }

                            // Commit messages are forwarded to the progress bar only while Close
                            // runs.
                            vibProject.OnProgress += progressBar.updateCommitSceneMsg;
                            var resClose = vibProject.Close(progressBar.ProgressAsync);
                            // A close failure replaces only an Ok result; an earlier failure is
                            // kept.
                            if (res.IsOk && !resClose.IsOk)
                            {
                                res = resClose;
                            }

                            vibProject.OnProgress -= progressBar.updateCommitSceneMsg;

                            exportParamsState.StatsSetProgtess(progressBar.Current);
                            // Reference models are exported and the state marked committed only
                            // after a successful close.
                            if (res.IsOk)
                            {
                                ExportReferenceModels(exportArgs);
                                exportParamsState.SetCommited(true);
                            }

                            RestoreActiveView(exportArgs, activeView, activeViewId);
                            amazon.lib.Log.FlushRepeats();
                            amazon.lib.Log.ShowWarnings();
                        }

                        // Interrupted and InnerSuccess results are not added to the report.
                        if (!res.IsOk && 
                            res.res != amazon.lib.Result.Interrupted && 
                            res.res != amazon.lib.Result.InnerSuccess)
                        {
                            murks.AppendLine(res.ToString());
                        }

                        return res;
                    }
                }
            }
            catch (Exception ex)
            {
                V.Write($"Error during {nameof(Export)}: {ex}");
                // An IO exception recorded by the 3D export takes precedence over the exception
                // caught here, both for the report and for the returned result.
                exception = GarveNia.Export.IoException != null
                    ? GarveNia.Export.IoException
                    : ex;
                murks.AppendLine(exception.ToString());

                try
                {
                    murks.AppendLine(UiApp.Application.VersionName);
                    murks.AppendLine("Journal:");
                    // The report gets the Revit version and the recording journal, appended
                    // through logAppendFile. A failure while adding them is ignored.
                    ExceptionSubmit.logAppendFile(UiApp.Application.RecordingJournalFilename, 0, murks, 32768);
                    murks.AppendLine();
                }
                catch
                {
                    ;
                }

                // Any exception becomes a ResultInfo labelled 'Export 3D' instead of propagating
                // to the caller.
                return amazon.lib.ResultInfo.FromException(exception, $"Export 3D");
            }
            finally
            {
                CommonUtils.ClearExportData();

                V.ClearErrors();

                if (murks.Length > 0)
                {
                    SendReport(murks, exception == null);
                }
            }
        }

        /// <summary>
        /// One LinkInfo per link visited by IterateOverLinks, duplicates included.
        /// </summary>
        private static List<GarveNia.SheetWindow.Info.LinkInfo> CheckLinks(Document document)
        {
            var linkResults = new List<GarveNia.SheetWindow.Info.LinkInfo>();
            CommonUtils.IterateOverLinks(document, (_, link, doc) => { linkResults.Add(new GarveNia.SheetWindow.Info.LinkInfo(link, doc));});

            return linkResults;
        }

        /// <summary>
        /// Deduplicates links by their text form and logs them. For scheduler task runs it also
        /// reports broken or unloaded links. With RevitLinksSkipSetting Skip, a warning and a
        /// partial failure go to the scheduler service; with Fail, the export stops with Failed and
        /// the description. Runs without a task id return Ok.
        /// </summary>
        private amazon.lib.ResultInfo HandleLinksForScheduledExport(Document document, ExportArgs exportArgs)
        {
            using (new LogStopwatch("HandleLinksForScheduledExport", null, true, false))
            {
                var links = CheckLinks(document);
                var uniqueLinks = new List<GarveNia.SheetWindow.Info.LinkInfo>();
                foreach (var group in links.GroupBy(info => info.ToString()))
                {
                    // A duplicated link keeps one entry only when none of its copies is loaded
                    // with the host document as parent; otherwise the whole group is dropped.
                    if (group.Count() == 1)
                    {
                        uniqueLinks.AddRange(group);
                    }
                    else if (!group.Any(info => info.LinkedFileStatus == LinkedFileStatus.Loaded &&
                                                info.Parent.PathName == document.PathName))
                    {
                        uniqueLinks.Add(group.First());
                    }
                }

                V.Write(string.Join("\n", uniqueLinks.Select(info => info.ToString())));

                // Only scheduler task runs, those with a TaskRunUuid, report link problems.
                if (_environment != null && ralveto.Utility.StrHelper.HasValue(_environment.TaskRunUuid))
                {
                    var notFoundLinks = LinkInfoExtensions.GetNotFoundLinks(uniqueLinks);
                    var unloadedLinks = LinkInfoExtensions.GetUnloadedLinks(uniqueLinks);
                    var description = string.Empty;
                    // With both name lists empty a generic description is used. Otherwise the text
                    // names the not-found links, the unloaded links, or both when both statuses
                    // occur.
                    if (string.IsNullOrEmpty(notFoundLinks) && string.IsNullOrEmpty(unloadedLinks))
                    {
                        description = PellaTia.Resources.Scheduler_RevitBrokenMissingLinks_Description;
                    }
                    else
                    {
                        if (LinkInfoExtensions.HasNotFoundStatus(uniqueLinks))
                        {
                            description = string.Format(PellaTia.Resources.Scheduler_RevitBrokenLinks_Description, notFoundLinks);
                        }

                        if (LinkInfoExtensions.HasUnloadedStatus(uniqueLinks))
                        {
                            description = string.IsNullOrEmpty(description)
                                ? string.Format(PellaTia.Resources.Scheduler_RevitBrokenUnloadedLinks_Description, unloadedLinks)
                                : string.Format(PellaTia.Resources.Scheduler_RevitBrokenNotFoundAndUnloadedLinks_Description, notFoundLinks, unloadedLinks);
                        }
                    }

                    // Skip keeps the export going but marks the task as partly failed.
                    if (LinkInfoExtensions.HasFailedStatus(uniqueLinks) &&
                        exportArgs.export_params.RevitLinksSkipSetting == RevitLinksSetting.Skip)
                    {
                        var schedulerService = RPC.GetClient<ISchedulerService>();
                        schedulerService.ActionReportTaskMessage(ServiceClient.Singleton.appMaster,
                            Scheduler.Proto.TaskRunMessage.Warning(_environment.TaskRunUuid,
                                PellaTia.Resources.Scheduler_RevitBrokenLinks_Message, description));
                        schedulerService.ActionReportTaskPartialFailure(ServiceClient.Singleton.appMaster,
                            "Some of link was not found or unloaded");
                    }

                    // Fail stops the export here with the description as its message.
                    if (LinkInfoExtensions.HasFailedStatus(uniqueLinks) &&
                        exportArgs.export_params.RevitLinksSkipSetting == RevitLinksSetting.Fail)
                    {
                        return new amazon.lib.ResultInfo(amazon.lib.Result.Failed, description);
                    }
                }

                return amazon.lib.ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Returns one Positioning per PositioningType for which an absolute location can be
        /// computed. Null base points give an empty list.
        /// </summary>
        private static List<vim.Positioning> GetAvailablePositionings(ModelBasePoints modelBasePoints)
        {
            var positionings = new List<vim.Positioning>();
            if (modelBasePoints == null)
                return positionings;

            foreach (PositioningType posType in Enum.GetValues(typeof(PositioningType)))
            {
                var modelLocation = vimexp.Utils.GetModelAbsoluteLocation(modelBasePoints, posType);
                if (modelLocation == null)
                    continue;

                var positioning = new vim.Positioning {Name = posType.ToString(), Transform = modelLocation};
                positionings.Add(positioning);
            }

            return positionings;
        }

        /// <summary>
        /// Maps each document key to the binding id and world transform that sheets use to place
        /// content. On a first sheet step it saves positionings and builds the hierarchy anew. On a
        /// resumed step it reads the previous link nodes from the project instead, keyed by display
        /// name.
        /// </summary>
        private static Dictionary<string, BindingData> GetBindingDataTree(Project vibProject, Document document, View3D view3d, VimedTreeNode parentNode, ExportStateFile exportParamsState,
            ModelBasePoints modelBasePoints, bool noNestedLinkInstansing)
        {
            if (exportParamsState.FirstSheetStep)
            {
                vibProject.nodesEntities.SavePositioningsToDb(GetAvailablePositionings(modelBasePoints));

                using (new LogStopwatch("Creating scene hierarchy", null, true, false))
                {
                    var doc2BindNode = new Dictionary<string, Project.SceneStorageDesc>();
                    CreateLinksHierarchy(document, view3d, vibProject, parentNode, doc2BindNode,
                        noNestedLinkInstansing);
                    DocumentStack.SetDoc2BindNode(doc2BindNode);
                    
                    // Without nested-link instancing, keys are reduced to the short link name, so
                    // instances sharing it collapse into one entry. A visible entry replaces a
                    // hidden one; otherwise the first entry stays.
                    if (noNestedLinkInstansing)
                    {
                        Dictionary<string, (BindingData bindData, bool invisible)> noNestedLinkLinkDictionary =
                            new Dictionary<string, (BindingData bindData, bool invisible)>();
                        foreach (var docBind in doc2BindNode)
                        {
                            var key = CommonUtils.GetShortLinkName(docBind.Key);
                            var value = (new BindingData
                            {
                                bindId = docBind.Value.bindData,
                                worldTransform = new Transform_d(docBind.Value.node.worldTransform)
                            }, docBind.Value.node.invisible);
                            if (noNestedLinkLinkDictionary.TryGetValue(key, out var check))
                            {
                                if (check.invisible && !docBind.Value.node.invisible)
                                {
                                    noNestedLinkLinkDictionary[key] = value;
                                }
                            }
                            else
                            {
                                noNestedLinkLinkDictionary.Add(key, value);
                            }
                        }
                        // Item1 is the BindingData of the chosen tuple; the visibility flag is
                        // only needed while choosing.
                        return noNestedLinkLinkDictionary.ToDictionary(p => p.Key, p => p.Value.Item1);
                    }

                    return doc2BindNode.ToDictionary(p => p.Key, p => new BindingData
                    {
                        bindId = p.Value.bindData,
                        worldTransform = new Transform_d(p.Value.node.worldTransform)
                    });
                }
            }
            else
            {
                V.Write("UsePrevLinks");
                // Previous nodes are grouped by display name, so a name appearing twice yields a
                // single binding.
                var lookup = vibProject.UsePrevLinks().childs.ToLookup(item => item.display_name);

                var result = new Dictionary<string, BindingData>();
                foreach (var grouping in lookup)
                {
                    var name = grouping.Key;

                    // A visible node is preferred; a group of only hidden nodes falls back to its
                    // first node.
                    var node = grouping.FirstOrDefault(item => !item.invisible) ?? grouping.First();

                    // Binding ids of reused nodes are rebuilt from each node's EvvirelId and
                    // unique_id.
                    ralveto.Project.PermanentInstanceCadPartId instanceCadPartId = ralveto.Project.PermanentInstanceCadPartId.Create(node.EvvirelId, (long) node.unique_id);
                    var bindingData = new BindingData
                    {
                        bindId = instanceCadPartId,
                        worldTransform = node.transform
                    };

                    result[name] = bindingData;
                }

                return result;
            }
        }

        /// <summary>
        /// Saves only when all four hold: sheets are requested, the run is interactive, the
        /// document has unsaved changes and save_changes is set. Every other case is Ok without
        /// saving. A save failure becomes an Error whose message ends with the exception text.
        /// </summary>
        private static amazon.lib.ResultInfo SaveDocument(Autodesk.Revit.DB.Document document, ExportArgs exportArgs)
        {
            if (!exportArgs.export_params.sheets || exportArgs.is_night || !document.IsModified ||
                !exportArgs.save_changes)
            {
                return amazon.lib.ResultInfo.Ok;
            }

            using (new LogStopwatch("save document"))
            {
                try
                {
                    document.Save();
                    return amazon.lib.ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    V.Write("On Export document.Save: '" + ex.Message + "'," + Environment.NewLine + " stack: " +
                            ex.StackTrace);
                    var errInfo = new amazon.lib.ResultInfo(amazon.lib.Result.Error,
                        PellaTia.Resources.Revit_Error_Export_ExceptionSavingDocument + Environment.NewLine +
                        ex.Message);
                    errInfo.info = "";
                    return errInfo;
                }
            }
        }

        /// <summary>
        /// Exports one referenced file in a separate CAD process. It finds the importer path, asks
        /// the master's shared app to launch it with the file, and continues in
        /// PartialExportRequestThread with the launch reply. Without an importer path it answers
        /// Error at once.
        /// </summary>
        private void PartialExport(string ifcFile, ExportArgs exportPartArgs, RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            var importerLocation = GetImporterLocation();
            if (string.IsNullOrEmpty(importerLocation))
            {
                V.Write("Location 'ImportIFC' not found");
                answer(amazon.lib.Result.Error, "Location 'ImportIFC' not found");
                return;
            }

            // The file name is wrapped in quotes so a path with spaces stays one argument. The
            // message also carries a true flag.
            var runCad = new MsgArg
            {
                asStrings = new MsgStrings
                {
                    list = new List<string>(2) { importerLocation, "\"" + ifcFile + "\"" },
                },
                asBool = new MsgArgBool { val = true }
            };
            // The launch reply arrives in a callback, and the rest of the work moves to a new
            // thread.
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                "rpcRequestLaunchCad", MsgArg.SerializeToBytes(runCad),
                (launchResult, launchData) =>
                {
                    PartialExportRequestThread(launchResult, launchData, importerLocation,
                        ifcFile, exportPartArgs, progressAsync, (res, msg) =>
                        {
                            V.Write(msg);
                            answer(res, msg);
                        });
                });
        }

        /// <summary>
        /// Reads the 'Location' value under the per-CAD key named by config.custom_id, first for
        /// the current user and then for the machine.
        /// </summary>
        private string GetImporterLocation()
        {
            var subKey = @"Software\Evvirel SA\Beldelin\CADs\" + _appMaster.config.custom_id;
            var importerLocation =
                ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, subKey, "Location");
            return !string.IsNullOrEmpty(importerLocation) ? importerLocation : ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, subKey, "Location");
        }

        /// <summary>
        /// On a worker thread, checks the launch result and peer id. It then waits until the
        /// launched CAD reports ifcFile (case-insensitive) as its active document, giving up after
        /// 60 minutes or if the peer disconnects. Once the file is loaded, it sends the
        /// rpcPartExport task.
        /// </summary>
        private static void PartialExportRequestThread(RPC.Result launchResult, byte[] launchData, string importerLocation,
            string ifcFile, ExportArgs exportPartArgs, RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            StartThread(() =>
            {
                if (launchResult != RPC.Result.Ok)
                {
                    answer(amazon.lib.Result.Error, "PartialExport: Error launch " + importerLocation + " '" + ifcFile + "'");
                    return;
                }

                // A negative peer id is treated as a failed launch.
                var peerId = MsgArgInt.Deserialize(launchData).val;
                if (peerId < 0)
                {
                    answer(amazon.lib.Result.Error, "PartialExport: Error launch " + importerLocation + " '" + ifcFile + "'");
                    return;
                }

                var app = ServiceClient.Singleton.GetApp(peerId);
                // A peer that is not an AppCadMirrorClient throws, and the StartThread overload
                // turns that into an Error answer.
                if (!(app is AppCadMirrorClient appCad))
                {
                    throw new InvalidOperationException("Unable get AppCadMirrorClient");
                }

                V.Write("PartialExport: LoadingCad: {0}", DateTime.Now);
                var sw = DateTime.Now;
                for (;;)
                {
                    if (appCad.documentActive.Equals(ifcFile, StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }

                    if (DateTime.Now - sw > TimeSpan.FromMinutes(60))
                    {
                        answer(amazon.lib.Result.Error, "PartialExport: Timeout Cad loading scene");
                        return;
                    }

                    if (appCad.IsConnected == false)
                    {
                        answer(amazon.lib.Result.Error, "PartialExport: Cad ended on open scene");
                        return;
                    }
                }

                V.Write("PartialExport: LoadedCad: {0}", DateTime.Now);
                var argBytes = ExportArgs.SerializeToBytes(exportPartArgs);
                appCad.rpc.task("rpcPartExport", argBytes, (exportRpcResult, exportData) =>
                {
                    PartialExportTaskThread(exportRpcResult, exportData, appCad, importerLocation, ifcFile,
                        progressAsync, answer);
                }, progressAsync);
            }, answer);
        }

        /// <summary>
        /// Closes the helper CAD first if it is still connected, whatever the result. It then maps
        /// the outcome: an RPC error gives Error, no data gives NotConnected, res 0 gives Ok, a
        /// requested cancel gives Interrupted, and anything else becomes res cast to Result with
        /// the error message.
        /// </summary>
        private static void PartialExportTaskThread(RPC.Result exportRpcResult, byte[] exportData, AppCadMirrorClient appCad,
            string importerLocation, string ifcFile, RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            StartThread(() =>
            {
                if (appCad.IsConnected)
                {
                    // The helper is closed by its peer id through the master's shared app.
                    var closeAppCadArg = new MsgArg {asInt = new MsgArgInt {val = appCad.PeerID}};
                    ServiceClient.Singleton.appMaster.rpc.action("rpcActionCloseCad",
                        MsgArg.SerializeToBytes(closeAppCadArg), ServiceClient.Singleton.appMaster.appShare);
                }

                if (exportRpcResult != RPC.Result.Ok)
                {
                    answer(amazon.lib.Result.Error, $"{nameof(PartialExport)}: {importerLocation} '{ifcFile}' RPC error: {exportRpcResult}");
                    return;
                }

                if (exportData == null)
                {
                    answer(amazon.lib.Result.NotConnected, "PartialExport: exporter return data == null");
                    return;
                }

                var exportPartResult = ExportArgs.Deserialize(exportData);
                if (exportPartResult.res == 0)
                {
                    V.Write("PartialExport: EndedCad: {0}", DateTime.Now);
                    answer(amazon.lib.Result.Ok, null);
                }
                else
                {
                    if (progressAsync.isCancelRequest())
                    {
                        answer(amazon.lib.Result.Interrupted, $"{nameof(PartialExport)}: export canceled");
                        return;
                    }
                    // The remote res is cast directly to Result, so both sides must use the same
                    // codes.
                    var errCode = (amazon.lib.Result) exportPartResult.res;
                    V.Write("PartialExport: export error {0} '{1}' '{2}'", errCode, exportPartResult.error_message, exportPartResult.user_message);
                    answer(errCode, exportPartResult.error_message);
                }
            }, answer);
        }

        /// <summary>
        /// Runs only after a main 3D export, since a run with sceneReferenceLocation set returns at
        /// once. It reads one file path per line from revit_batch.txt in the working folder and
        /// exports each with PartialExport, sharing one progress object. An exception is logged as
        /// a warning and ends the loop.
        /// </summary>
        private void ExportReferenceModels(ExportArgs exportArgs)
        {
            if (!exportArgs.export_params.model3d || exportArgs.sceneReferenceLocation != null)
            {
                return;
            }

            var path = IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "revit_batch.txt");
            if (!IO.File.Exists(path)) return;

            var revitReferenceModels = IO.File.ReadAllLines(path);
            if (!revitReferenceModels.Any())
            {
                return;
            }

            V.Write($"Count of reference models count is: {revitReferenceModels.Length}");
            try
            {
                var partialExportProgress = new RPC.ProgressAsync(null);
                foreach (var reference in revitReferenceModels)
                {
                    // Each part copies the project folder, CAD document and revision ids and asks
                    // for a 3D model with a reference location.
                    var partExportArgs = new ExportArgs
                    {
                        project_folder_name = exportArgs.project_folder_name,
                        document_cad_id = exportArgs.document_cad_id,
                        project_revision_id = exportArgs.project_revision_id,
                        sceneReferenceLocation = new SceneReferenceLocation(),
                        export_params = new ExportParams {model3d = true}
                    };
                    // answered is set by the answer callback on another thread and polled once per
                    // second, so files run one after another. The result itself is not used.
                    bool answered = false;
                    Task.Factory.StartNew(() => PartialExport(reference, partExportArgs, partialExportProgress,
                        (res, msg) => answered = true));

                    while (!answered)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                V.Warning($"Error at {nameof(ExportReferenceModels)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns interactive users to the view that was active before export. If the saved View
        /// object is no longer valid, it is fetched again by id. Night runs keep the export view,
        /// and errors are only logged.
        /// </summary>
        private void RestoreActiveView(ExportArgs exportArgs, View activeView, ElementId activeViewId)
        {
            if (exportArgs.is_night || UiApp?.ActiveUIDocument == null)
                return;

            try
            {
                if (activeView == null || !activeView.IsValidObject)
                {
                    if (activeViewId != null)
                        activeView = UiApp.ActiveUIDocument.Document.GetElement(activeViewId) as View;
                }
                UiApp.ActiveUIDocument.ActiveView = activeView;
            }
            catch (Exception e)
            {
                V.Write("ERROR restoring activeView [" + (activeView?.Name ?? "n/a") + "]: " + e.Message);
            }
        }

        /// <summary>
        /// Builds merge data with the host model first, then each Revit link and point-cloud
        /// instance of the host. It also adds point clouds inside each loaded link's document.
        /// Errors are logged and reported and give null.
        /// </summary>
        private CadMergeData GetMergeData()
        {
            try
            {
                UIDocument uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument?.Document == null)
                {
                    V.Write($"{nameof(GetMergeData)} uiDocument == null cancel");
                    return null;
                }

                Document document = uiDocument.Document;

                var mergeData = new CadMergeData
                {
                    models = new List<CadModelMergeData> { RevitLinkMerger.GetMainMergeData(document) }
                };

                var pipeTypesCollector = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance));
                var pointCloudTypesCollector = new FilteredElementCollector(document).OfClass(typeof(PointCloudInstance));
                var instances = pipeTypesCollector.Concat(pointCloudTypesCollector).OfType<Instance>();
                foreach (var linkInstance in instances)
                {
                    var linkInstanceMergeData = RevitLinkMerger.GetLinkInstanceMergeData(linkInstance);
                    mergeData.models.Add(linkInstanceMergeData);

                    // Only point clouds are taken from inside a link; links nested in it are not
                    // visited.
                    if (linkInstance is RevitLinkInstance revitLinkInstance)
                    {
                        var doc = revitLinkInstance.GetLinkDocument();
                        if (doc != null)
                        {
                            var doc2ndCollector = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance));
                            foreach (var linkInstance2d in doc2ndCollector.OfType<Instance>())
                            {
                                var linkInstanceMergeData2d = RevitLinkMerger.GetLinkInstanceMergeData(linkInstance2d);
                                mergeData.models.Add(linkInstanceMergeData2d);
                            }
                        }
                    }
                }

                return mergeData;
            }
            catch (Exception exception)
            {
                V.Write("On GetMergeData: {0}, stack: {1}", exception.Message, exception.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetMergeData exception:");
                errorSb.AppendLine(exception.ToString());
                SendReport(errorSb, false);
                return null;
            }
        }

        /// <summary>
        /// Opens the export scheduler. _documentForExport is cleared so OnExport skips its
        /// active-document check.
        /// </summary>
        public void OnButtonNightExport()
        {
            if (IsDocumentUnsaved())
                return;

            _documentForExport = null;
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdNight();
        }

        /// <summary>
        /// One-time setup on an idle event. It captures the UIApplication, attaches
        /// DocumentWorksharingEnabled and unsubscribes itself. It then logs loaded add-ins and, for
        /// a scheduler run, queues StartOpenProjectForScheduler on the dispatcher.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            SLog.Write("OnIdling");
            CommonUtils.UiApplication = sender as UIApplication;
            // If the sender is not a UIApplication, the handler stays subscribed and tries again
            // on the next idle.
            if (CommonUtils.UiApplication == null)
            {
                V.Write("CommonUtils.UiApplication == null");
                return;
            }

            V.Write("Journal file: '" + CommonUtils.UiApplication.Application.RecordingJournalFilename + "'");

            CommonUtils.UiApplication.Application.DocumentWorksharingEnabled += OnDocumentWorkSharedEnabled;

            if (_uiControlledApplication != null)
                _uiControlledApplication.Idling -= OnIdling;

            using (LogStopwatch.New("loaded apps:", null, true, false))
            {
                foreach (var loadedApp in CommonUtils.UiApplication.LoadedApplications)
                {
                    string assemblyName = loadedApp.GetType().Assembly.ToString();
                    string location = loadedApp.GetType().Assembly.Location;
                    // Add-ins outside Revit's base folder are logged with their location; those
                    // inside it are logged by assembly name only.
                    if (!location.StartsWith(AppDomain.CurrentDomain.BaseDirectory))
                        V.Write($"{assemblyName} {location}");
                    else
                        V.Write($"{assemblyName ?? ""}");
                }
            }

            if (CommonUtils.IsOpenProjectForScheduler)
            {
                // Queued rather than run here, so opening the project happens after this idle
                // handler returns.
                MarkersApp.Instance.dispatcher.BeginInvoke(Win.Threading.DispatcherPriority.Normal,
                    (Action) InternalInstance.StartOpenProjectForScheduler);
            }
        }

        /// <summary>
        /// Opens the scheduled project inside a Revit event callback. Any exception closes Revit
        /// with an internal-error message. The settings-only flag is cleared in every case.
        /// </summary>
        internal void StartOpenProjectForScheduler()
        {
            _nightExportStartEvent.Raise(app =>
            {
                try
                {
                    using (new LogStopwatch("StartOpenProjectForScheduler from OnIdling", null, true, false))
                    {
                        OpenProjectForScheduler(CommonUtils.UiApplication.Application);
                    }
                }
                catch (Exception ex)
                {
                    V.WriteError("StartOpenProjectForScheduler", ex);
                    ExitFromRevit(PellaTia.Resources.Scheduler_RunExport_InternalError_Description);
                }
                finally
                {
                    CommonUtils.IsSettingsFromNewScheduler = false;
                }
            });
        }

        /// <summary>
        /// Prepares unattended mode before opening: dialog auto-answers, popup suppression on a new
        /// HookManager, LinksOperation(false) and macros allowed. It then opens and activates the
        /// project, exiting Revit when that fails. When a view uuid is given, that 3D view is
        /// requested, and its name replaces the uuid in _nightExportViewNameOrGuid for
        /// OnViewActivated.
        /// </summary>
        private void OpenProjectForScheduler(Autodesk.Revit.ApplicationServices.Application application)
        {
            _unresolvedReferences = true;
            QuitOpeningWorksetsDialog = true;
            UIApplication uiApplication = new UIApplication(application);
            _nightExportViewNameOrGuid = _environment.view_uuid;
            HookManager.m_force_suppress_enabled = _environment.suppress_popups;
            CommonUtils.UiApplication = uiApplication;
            CommonUtils.HookManager = new HookManager();
            CommonUtils.LinksOperation(false);
            UIMacroManager.SetUIDocumentMacroSecurityOptions(uiApplication, UIDocumentMacroOptions.AllowRun);
            // With worksets listed, an exception from the first open attempt is logged and the
            // open is tried once more.
            if (_environment.worksetUUIDs != null && _environment.worksetUUIDs.Count > 0)
            {
                using (new LogStopwatch("Open night project", null, true, false))
                {
                    try
                    {
                        GarveNia.Sheets.SheetUtils.OpenAndActivate(_environment, uiApplication);
                        if (uiApplication.ActiveUIDocument == null)
                        {
                            ExitFromRevit(
                                string.Format(PellaTia.Resources.Revit_Error_ScheduledExport_CantOpenTheProject, _environment.path));
                        }
                    }
                    catch (Exception ex)
                    {
                        V.Write($"Exception occurred during GetUserWorksetInfo: {ex}");
                        GarveNia.Sheets.SheetUtils.OpenAndActivate(_environment, uiApplication);
                        if (uiApplication.ActiveUIDocument == null)
                        {
                            ExitFromRevit(
                                string.Format(PellaTia.Resources.Revit_Error_ScheduledExport_CantOpenTheProject, _environment.path));
                        }
                    }
                }
            }
            else if (GarveNia.Sheets.SheetUtils.OpenAndActivate(_environment, uiApplication) == null)
            {
                ExitFromRevit(PellaTia.Resources.Revit_Error_Export_CanNotOpenAndActivateDocument);
            }
            // A missing 3D view for the given uuid ends the run through ExitFromRevit.
            if (!string.IsNullOrEmpty(_environment.view_uuid) &&
                uiApplication.ActiveUIDocument?.Document != null)
            {
                var activeUiDocument = uiApplication.ActiveUIDocument;

                var element = (activeUiDocument.Document.GetElement(_environment.view_uuid) as View3D);
                if (element == null)
                {
                    V.Write("Set Active View: not found");
                    ExitFromRevit(PellaTia.Resources.Revit_Error_Export_CanNotFound3DView);
                }
                else
                {
                    _nightExportViewNameOrGuid = element.Name;
                    activeUiDocument.RequestViewChange(element);
                    activeUiDocument.RefreshActiveView();
                }
            }
        }

        /// <summary>
        /// Ends an unattended run. It removes the hook, writes a non-empty message to the state
        /// file in the log folder, relinquishes the active document and sends WM_CLOSE to Revit's
        /// main window. Any error is only logged.
        /// </summary>
        private void ExitFromRevit(string errorMessage)
        {
            try
            {
                if (CommonUtils.HookManager != null)
                    CommonUtils.HookManager.UnHook();
                if (!string.IsNullOrEmpty(errorMessage))
                    new ExportStateFile(ralveto.Utils.MakeLogDirPath()).SetErrorMessage(errorMessage);
                if (UiApp?.ActiveUIDocument != null) CommonUtils.RelinquishDocument(UiApp.ActiveUIDocument.Document);
                SendMessage(Process.GetCurrentProcess().MainWindowHandle, WmClose, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
        }

        public static void OnButtonActivate() =>
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdActivate();

        /// <summary>
        /// Requests the current switchback link from the master client, then builds the issue on
        /// the dispatcher from the last activated view. It does nothing when the client is missing
        /// or already busy with a command.
        /// </summary>
        public void OnButtonNewIssue()
        {
            var appMaster = ServiceClient.Singleton.appMaster;
            var client = appMaster as AppCadMasterClient;
            if (client == null)
                return;
            if (client.isCmdBusy)
                return;
            client.RequestGetSwitchbackLink(switchbackLink =>
            {
                dispatcher.BeginInvoke(Win.Threading.DispatcherPriority.Normal, new Action(() => // queued, not waited for: Mono's WindowsBase has no Invoke(Action) and its Invoke never returns
                {
                    if (TryCreateNewIssueRequest(switchbackLink, ActiveView, out var issueRequest))
                    {
                        client.CommandNewIssueExecuted(issueRequest);
                    }
                }));
            });
        }
        
        public void ExitApp(bool isOk)
        {
        }

        /// <summary>
        /// Stores the BCF options. TrySetCamera uses the camera flag and SetSectionBox uses the box
        /// scale. Until this is called, BCF views use SetCameraForBcf and a scale of 1.
        /// </summary>
        public void OpBcfSettings(float bcfSectionBoxSizeMultiplicator, bool useCameraPositionFromBcfEnabled)
        {
            _bcfSettings = new BcfSettings
            {
                BcfSectionBoxSizeMultiplicator = bcfSectionBoxSizeMultiplicator,
                UseCameraPositionFromBcfEnabled = useCameraPositionFromBcfEnabled
            };
        }

        /// <summary>
        /// Builds a section box in front of a camera. Camera values are converted from the viewer's
        /// axes to Revit's as (-x, -z, y), or the reference points are used when there is no
        /// camera. A forward Z component above 0.3 keeps only 1 unit below the camera; below -0.3,
        /// only 1 unit above; otherwise 1000 both ways. X and Y span 0 to 10000.
        /// </summary>
        private static BoundingBoxXYZ CreateIsometricBoundingBox(CameraSwitchback camera, XYZ posRef, XYZ forwardRef)
        {
            try
            {
                var position = camera != null
                    ? new XYZ(-camera.Position.x, -camera.Position.z, camera.Position.y)
                    : posRef;
                var forward = camera != null
                    ? new XYZ(-camera.Forward.x, -camera.Forward.z, camera.Forward.y)
                    : forwardRef;

                var horizCameraVec = new XYZ(forward.X, forward.Y, 0).Normalize();
                var transform = Transform.Identity;
                // The horizontal forward crossed with Z gives the right-hand side, so Y runs along
                // the view and Z stays up.
                transform.BasisX = horizCameraVec.CrossProduct(XYZ.BasisZ);
                transform.BasisY = horizCameraVec;
                transform.BasisZ = XYZ.BasisZ;

                // Rotating by 45 degrees makes the local (1, 1) diagonal point along the
                // horizontal view direction. The box, spanning 0 to 10000 in local X and Y,
                // therefore opens ahead of the camera with its corner at the camera position.
                transform = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 4) * transform;
                transform.Origin = position;

                var dotAngle = XYZ.BasisZ.DotProduct(forward);
                var BBAddBottomMin = dotAngle > 0.3 ? new XYZ(0, 0, -1) : new XYZ(0, 0, -1000);
                var BBAddBottomMax = dotAngle < -0.3 ? new XYZ(10000, 10000, 1) : new XYZ(10000, 10000, 1000);

                var boundingBox = new BoundingBoxXYZ {Transform = transform, Max = BBAddBottomMax, Min = BBAddBottomMin};
                return boundingBox;
            }
            catch (Exception exception)
            {
                SLog.Write("Error creating section box for issue: {0}", exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// One plane is a single cut applied to the box around the active view's elements, and six
        /// planes describe a full box. Any other count, or null, gives null.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBox(IReadOnlyList<SPlane5> sectionCuts, Document document)
        {
            if (sectionCuts is { Count: 1 })
            {
                return CreateBoundingBoxFromPlane(sectionCuts, document);
            }

            if (sectionCuts is not { Count: 6 })
            {
                return null;
            }

            return CreateBoundingBox(sectionCuts);
        }

        /// <summary>
        /// Expects six planes in opposing pairs (0, 1), (2, 3), (4, 5). The centre is minus half
        /// the sum of normal × dist. Each half-length is |d1 + d2| / 2 of the pair whose first
        /// normal leans most along that axis. Example: normals +X and -X with dists 3 and 1 give
        /// centre x = -1 and half-length 2.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBox(IReadOnlyList<SPlane5> sectionCuts)
        {
            try
            {
                XYZ[] normals = new XYZ[6];
                double[] dists = new double[6];
                XYZ posRef = XYZ.Zero;
                for (int i = 0; i < 6; i++)
                {
                    Plane3d plane = new Plane3d {normal = sectionCuts[i].normal.ToVector3d(), dist = sectionCuts[i].dist};
                    var n = plane.normal.ToBCF();
                    normals[i] = new XYZ(n.x, n.y, n.z).Normalize();
                    dists[i] = plane.dist;
                    posRef += normals[i] * dists[i];
                }

                posRef *= -0.5;
                int maxX = 0;
                int maxY = 0;
                int maxZ = 0;
                // Only the first plane of each pair (indices 0, 2, 4) is compared, so the pair's
                // first normal decides its axis.
                for (int i = 2; i < 6; i += 2)
                {
                    if (Math.Abs(normals[i].X) > Math.Abs(normals[maxX].X))
                    {
                        maxX = i;
                    }

                    if (Math.Abs(normals[i].Y) > Math.Abs(normals[maxY].Y))
                    {
                        maxY = i;
                    }

                    if (Math.Abs(normals[i].Z) > Math.Abs(normals[maxZ].Z))
                    {
                        maxZ = i;
                    }
                }

                double lenX = Math.Abs(dists[maxX] + dists[maxX + 1]) / 2;
                double lenY = Math.Abs(dists[maxY] + dists[maxY + 1]) / 2;
                double lenZ = Math.Abs(dists[maxZ] + dists[maxZ + 1]) / 2;

                // The box is turned only about Z, by the angle of the X pair's normal in the
                // horizontal plane.
                var angle = Math.Atan2(normals[maxX].Y, normals[maxX].X);
                var transform = Transform.CreateRotation(new XYZ(0, 0, 1), angle);
                transform.Origin = posRef;

                var boundingBox = new BoundingBoxXYZ
                {
                    Transform = transform, Min = new XYZ(-lenX, -lenY, -lenZ), Max = new XYZ(lenX, lenY, lenZ)
                };
                return boundingBox;
            }
            catch (Exception exception)
            {
                SLog.Write("Error creating bounding box: {0}", exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Combines one cut plane with six planes built around the active view's elements. The cut
        /// normal is converted as (x, z, -y). If it is mostly vertical, its distance replaces that
        /// of the Z plane (4 or 5) facing it most, and an axis-aligned box is returned. Otherwise
        /// its distance replaces plane 0, and the box is rotated about Z toward the normal.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBoxFromPlane(IReadOnlyList<SPlane5> sectionCuts, Document document)
        {
            try
            {
                Plane3d documentPlane = new Plane3d {normal = sectionCuts[0].normal.ToVector3d(), dist = sectionCuts[0].dist};
                var documentNormal = new XYZ(documentPlane.normal.x, documentPlane.normal.z, -documentPlane.normal.y)
                    .Normalize();

                var planes = CommonUtils.CreatePlanesByBoundingBox(GetActiveVieBBox(document));
                XYZ[] normals = new XYZ[6];
                double[] dists = new double[6];
                for (int i = 0; i < 6; i++)
                {
                    normals[i] = new XYZ(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z);
                    dists[i] = planes[i].dist;
                }

                int nPlane = -1;
                var maxDot = 0.0;
                // maxDot starts at 0, so a Z plane is chosen only when it faces the cut normal
                // positively. When none is chosen, the distances are left as they are.
                if (new XYZ(documentNormal.X, documentNormal.Y, 0).GetLength() < Math.Abs(documentNormal.Z))
                {
                    for (int i = 4; i < 6; i++)
                    {
                        if (normals[i].DotProduct(documentNormal) > maxDot)
                        {
                            nPlane = i;
                            maxDot = normals[i].DotProduct(documentNormal);
                        }
                    }

                    if (nPlane >= 0)
                    {
                        dists[nPlane] = documentPlane.dist;
                    }
                }

                // Max takes the distances of planes 0, 2 and 4, and Min those of planes 1, 3 and
                // 5.
                if (new XYZ(documentNormal.X, documentNormal.Y, 0).GetLength() <= Math.Abs(documentNormal.Z))
                {
                    return new BoundingBoxXYZ
                    {
                        Max = new XYZ(dists[0], dists[2], dists[4]), Min = new XYZ(dists[1], dists[3], dists[5])
                    };
                }

                var angle = Math.Atan2(documentNormal.Y, documentNormal.X);
                var transform = Transform.CreateRotation(new XYZ(0, 0, 1), angle);
                dists[0] = documentPlane.dist;
                return new BoundingBoxXYZ
                {
                    Max = new XYZ(dists[0], dists[2], dists[4]),
                    Min = new XYZ(dists[1], dists[3], dists[5]),
                    Transform = transform
                };
            }
            catch (Exception exception)
            {
                SLog.Write("Error creating bounding box from plane: {0}", exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// Unions the view-specific boxes of all categorized elements collected for the active
        /// view, growing the box component by component. The result is null when no element has a
        /// box.
        /// </summary>
        private static BoundingBoxXYZ GetActiveVieBBox(Document document)
        {
            View activeView = document.ActiveView;
            var elements = new FilteredElementCollector(document, activeView.Id).ToElements()
                .Where(e => e.Category != null);

            var bboxes = elements.Select(e => e.get_BoundingBox(activeView))
                .Where(b => b != null);

            BoundingBoxXYZ bbox = null;

            foreach (var bb in bboxes)
            {
                if (bbox == null) bbox = bb;
                bbox.Max = new XYZ(bb.Max.X > bbox.Max.X ? bb.Max.X : bbox.Max.X,
                    bb.Max.Y > bbox.Max.Y ? bb.Max.Y : bbox.Max.Y, bb.Max.Z > bbox.Max.Z ? bb.Max.Z : bbox.Max.Z);
                bbox.Min = new XYZ(bb.Min.X < bbox.Min.X ? bb.Min.X : bbox.Min.X,
                    bb.Min.Y < bbox.Min.Y ? bb.Min.Y : bbox.Min.Y, bb.Min.Z < bbox.Min.Z ? bb.Min.Z : bbox.Min.Z);
            }

            return bbox;
        }

        /// <summary>
        /// Turns the switchback link data and an element id string into the selection items stored
        /// in an issue's visual operation.
        /// </summary>
        private readonly LIILS.ISelectionStorageItemLIILSProviderFactory<GarveNia.LIILS.SwitchbackLinkData, string> _liilsFactory =
            new GarveNia.LIILS.ProviderFactory();
        /// <summary>
        /// Three slots refreshed by UpdateVimProjectLocation: project position (or null), origin,
        /// and the negated project base point.
        /// </summary>
        private readonly vim.ProjectLocation[] _projectLocations = new vim.ProjectLocation[3];

        /// <summary>
        /// Builds an issue from the active document, the given view and the current selection. It
        /// fails when there is no document, or when the view cannot be printed or is a template.
        /// The camera and section cuts depend on the view: 3D views are processed directly, sheets
        /// by themselves, views placed on a sheet through that sheet, and any other view on its
        /// own.
        /// </summary>
        private bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, View activeView,
            out ToIssue_Request result)
        {
            SLog.Write("CreateNewIssueRequest");
            result = null;
            Document document = UiApp?.ActiveUIDocument?.Document;
            if (document == null)
            {
                SLog.Write($"{nameof(TryCreateNewIssueRequest)} uiApp?.ActiveUIDocument?.Document == null. cancel");
                return false;
            }

            // Property pattern: a null view, a view that cannot be printed and a template all
            // cancel here.
            if (activeView is not { CanBePrinted: true, IsTemplate: false })
            {
                SLog.Warning(
                    $"{nameof(TryCreateNewIssueRequest)} You must be in a 2D or 3D view to create a new issue. cancel");
                return false;
            }

            // Refreshed first so the location slots match the current document.
            UpdateVimProjectLocation();

            V.Write($"Selected SwitchbackLink type: {switchbackLink.Type.ToString()}");
            // An additional link gets its world-to-local transform from the positioning named in
            // the link.
            if (switchbackLink.Type == SwitchbackLink.LinkType.additional && TryGetPositioningTransform((PositioningType) switchbackLink.Positioning, out var addTransform))
            {
                switchbackLink.WorldToLocal = addTransform;
                V.Write($"Successfully got transform: {addTransform}");
            }

            // ToList runs the lazy expansion once, before the ids are shared by the visual
            // operations and the 3D camera.
            var elementIds = GetFilteredElementsIds(UiApp.ActiveUIDocument, activeView).ToList();
            result = new ToIssue_Request
            {
                CadHostAppId = (int) HostApp.Id.Revit,
                Guid = Guid.NewGuid().ToString(),
                Version = 1,
                Snapshot = CommonUtils.GetSnapshot(UiApp.ActiveUIDocument, document),
                VisualOperations = CreateVisualOperations(UiApp.ActiveUIDocument, elementIds, switchbackLink),
                SwitchbackLink = switchbackLink
            };

            if (activeView is View3D view3d)
            {
                ProcessView3D(UiApp.ActiveUIDocument, view3d, elementIds, ref result);
                return true;
            }

            if ((activeView as ViewSheet) is { } viewSheet)
            {
                ProcessViewSheet(viewSheet, null, ref result);
                return true;
            }

            // A plain view placed on a sheet is reported through that sheet, with the view used to
            // pick its viewport.
            if ((viewSheet = FindViewSheet(document, activeView)) != null)
            {
                ProcessViewSheet(viewSheet, activeView, ref result);
                return true;
            }

            ProcessView(activeView, ref result);
            return true;
        }

        /// <summary>
        /// Packs the selection into a single 'Add' selection condition whose storage holds the
        /// serialized items, their count and a hash of the bytes. The selection is expanded through
        /// ExpandSelection first. Errors give null.
        /// </summary>
        private List<vim.SearchProto.VisualOperation> CreateVisualOperations(UIDocument uiDocument,
            ICollection<ElementId> elementIds, SwitchbackLink switchbackLink)
        {
            try
            {
                GarveNia.Export.ExpandSelection(uiDocument.Document, elementIds, false);
                // IFC-based models use each element's IFC GUID when it has one, and the element id
                // text otherwise.
                var ids = CommonUtils.IsIfcModel(uiDocument.Document)
                    ? elementIds.Select(s =>
                        uiDocument.Document.GetElement(s).get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() ??
                        s.ToString())
                    : elementIds.Select(s => s.ToString());
                var sceneIdData = new GarveNia.LIILS.SwitchbackLinkData(switchbackLink);
                // The items are built lazily and materialized by ToList inside the serialization
                // call.
                var selectionItemList = ids.Select(id => _liilsFactory.From(sceneIdData, id).Get());

                var data = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(
                    new vim.SearchProto.SelectionStorageItemsLIILS { items = selectionItemList.ToList() });
                return new List<vim.SearchProto.VisualOperation>
                {
                    new vim.SearchProto.VisualOperation
                    {
                        selection = new vim.SearchProto.SmartSelectionCondition
                        {
                            items = new List<vim.SearchProto.Condition>
                            {
                                new vim.SearchProto.Condition
                                {
                                    selection_cond = new vim.SearchProto.SelectionCondition
                                    {
                                        operaion = vim.SearchProto.SelectionCondition.Operation.Add,
                                        storage_slot = new vim.SearchProto.SelectionStorageSlot
                                        {
                                            storage_format =
                                                (int)vim.SearchProto.SelectionStorageSlot.StorageFormat
                                                    .VimBinaryLIILS,
                                            count = elementIds.Count, storage = data,
                                            storage_hash = (long) Hash.Long(data)
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e);
                return null;
            }
        }

        /// <summary>
        /// Succeeds whenever a document is open, even when the computed location is null.
        /// </summary>
        private bool TryGetPositioningTransform(PositioningType type, out Transform_d transform)
        {
            transform = null;
            Document document = UiApp?.ActiveUIDocument?.Document;
            if (document == null)
            {
                SLog.Write($"{nameof(TryGetPositioningTransform)} uiApp?.ActiveUIDocument?.Document == null. cancel");
                return false;
            }

            var calculatedLocation = vimexp.Utils.GetModelAbsoluteLocation(CommonUtils.GetModelBasePoints(document), type);
            transform = calculatedLocation;
            return true;
        }

        /// <summary>
        /// Clears all three slots, then fills them for the active document. Slot 0 holds the
        /// project position when there is one, slot 1 a zero location, and slot 2 the project base
        /// point negated with angle 0. For example, a base point (10, 20, 5) gives (-10, -20, 0,
        /// -5).
        /// </summary>
        private void UpdateVimProjectLocation()
        {
            _projectLocations[0] = null;
            _projectLocations[1] = null;
            _projectLocations[2] = null;
            if (UiApp?.ActiveUIDocument?.Document == null)
            {
                return;
            }

            var document = UiApp.ActiveUIDocument.Document;
            var projectPosition = CommonUtils.GetProjectPosition(document);
            if (projectPosition != null)
            {
                _projectLocations[0] = new vim.ProjectLocation(projectPosition.EastWest, projectPosition.NorthSouth,
                    projectPosition.Angle, projectPosition.Elevation);
            }

            _projectLocations[1] = new vim.ProjectLocation(0, 0, 0, 0);
            var basePoint = CommonUtils.GetProjectBasePoint(document);
            _projectLocations[2] = new vim.ProjectLocation(-basePoint.X, -basePoint.Y, 0, -basePoint.Z);
        }

        /// <summary>
        /// Returns the first sheet from GetDocsSheets that places the view, or null when the view
        /// is on no sheet.
        /// </summary>
        private static ViewSheet FindViewSheet(Document document, View activeView)
        {
            var sheets = new List<ViewSheet>();
            CommonUtils.GetDocsSheets(document, sheets, true);
            var res = sheets.FirstOrDefault(s => s.GetAllPlacedViews().Contains(activeView.Id));
            return res;
        }

        /// <summary>
        /// Sets the camera from the view, an estimated position and scale, and the weighted centre
        /// of the selection. The section cuts come from GetSectionCuts.
        /// </summary>
        private static void ProcessView3D(UIDocument uiDocument, View3D view3D, ICollection<ElementId> elementIds,
            ref ToIssue_Request result)
        {
            var (posRef, toWorldScale) = GetPositionAndViewToWorldScale(uiDocument, view3D);
            var massCenter = GetMassCenter(uiDocument.Document, view3D, elementIds);
            result.Camera = CommonUtils.GetCameraTransform(view3D, posRef, toWorldScale, massCenter);

            result.SectionCuts = CommonUtils.GetSectionCuts(view3D);
        }

        /// <summary>
        /// Expands selected types into instances in the view: a family symbol yields its family
        /// instances, and any other type yields host objects whose type has the same family name.
        /// Other ids pass through unchanged. The iterator is lazy, so the selection is read only
        /// when it is enumerated.
        /// </summary>
        private static IEnumerable<ElementId> GetFilteredElementsIds(UIDocument uiDocument, View view3D)
        {
            var selection = uiDocument.Selection.GetElementIds();
            foreach (var id in selection)
            {
                var element = uiDocument.Document.GetElement(id);

                if (element is not ElementType elementType)
                {
                    yield return id;
                }
                else
                {
                    if (elementType is FamilySymbol symbol)
                    {
                        var famInstanceCollector = new FilteredElementCollector(uiDocument.Document, view3D.Id);
                        var instanceFilter = new FamilyInstanceFilter(uiDocument.Document, symbol.Id);
                        foreach (var inst in famInstanceCollector.WherePasses(instanceFilter).ToElements())
                        {
                            yield return inst.Id;
                        }
                    }
                    else
                    {
                        var hostObjCollector = new FilteredElementCollector(uiDocument.Document, view3D.Id)
                            .OfClass(typeof(HostObject)).Cast<HostObject>();

                        foreach (var obj in hostObjCollector)
                        {
                            var typeId = obj.GetTypeId();
                            if (uiDocument.Document.GetElement(typeId) is ElementType type &&
                                type.FamilyName.Equals(elementType.FamilyName))
                            {
                                yield return obj.Id;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Perspective views return their origin with scale 0. For orthographic views, the position
        /// starts at the centre of the visible rectangle and the scale is half its on-screen
        /// height. A 15×15 grid of rays is probed from the centre outward in square rings. The
        /// first ray that hits moves the position along the view direction, and the search ends
        /// there.
        /// </summary>
        private static (XYZ viewPosition, float viewScale) GetPositionAndViewToWorldScale(UIDocument uiDocument,
            View3D view3D)
        {
            if (view3D.IsPerspective)
            {
                return (view3D.Origin, 0);
            }

            // The two corners of the visible rectangle, in model coordinates.
            var corners = CommonUtils.GetActiveUiView(uiDocument).GetZoomCorners(); //2 corners
            var viewPosition = 0.5 * (corners[0] + corners[1]);
            var screenDiagonal = corners[1] - corners[0];
            var viewDirection = view3D.ViewDirection;
            // The screen diagonal is split into its right and up parts; half the up part's length
            // is the view-to-world scale.
            var screenRightInclination = view3D.RightDirection * screenDiagonal.DotProduct(view3D.RightDirection);
            var screenUpInclination = view3D.UpDirection * screenDiagonal.DotProduct(view3D.UpDirection);
            var minimumBoundingBoxDistance = (float) (0.5 * screenUpInclination.GetLength());

            var precision = 15;
            var used = new bool[precision, precision];
            // The ring starts at index 7 only; each pass widens it by one on both sides (6..8,
            // then 5..9), and after 8 passes it covers 0..14.
            int first = precision / 2 + 1, last = precision / 2 + 1;
            for (int size = precision / 2 + 1; size > 0; size--)
            {
                for (int i = first - 1; i < last; i++)
                {
                    for (int j = first - 1; j < last; j++)
                    {
                        if (used[i, j])
                        {
                            continue;
                        }

                        var start = corners[0] + 1.0 / (precision + 1) * ((i + 1) * screenRightInclination +
                            (j + 1) * screenUpInclination) + 10000 * viewDirection;
                        // Each sample starts at (i + 1)/16 and (j + 1)/16 of the screen's right
                        // and up extents, 10000 units toward the viewer, and is cast back into the
                        // model.
                        var intersector = new ReferenceIntersector(view3D);
                        var reference = intersector.FindNearest(start, -viewDirection);
                        used[i, j] = true;
                        if (reference == null)
                        {
                            continue;
                        }

                        // The position is moved to 3 scale units in front of the hit along the
                        // view direction. Setting i, j and size to their limits then leaves all
                        // three loops.
                        var difference = reference.GetReference().GlobalPoint - viewPosition;
                        var dot = viewDirection.DotProduct(difference);
                        var delta = (dot + 3f * minimumBoundingBoxDistance) * viewDirection;
                        viewPosition += delta;
                        (i, j, size) = (last, last, 0);
                    }
                }

                --first;
                ++last;
            }

            return (viewPosition, minimumBoundingBoxDistance);
        }

        /// <summary>
        /// Weighted mean of the centres of the elements' boxes in the view, each weighted by
        /// GetWeight. The result is null when there are no ids. When the total weight is 0.1 or
        /// less, the sum is divided by 0.1 instead. Example: one 2×3×4 box centred at (1, 1, 1)
        /// gives weight 24 and centre (1, 1, 1).
        /// </summary>
        private static XYZ GetMassCenter(Document document, View3D view3D, ICollection<ElementId> elementsIds)
        {
            if (elementsIds == null || elementsIds.Count == 0)
                return null;
            XYZ massCenter = XYZ.Zero;
            double sumWeight = 0;
            foreach (var boundingBox in elementsIds.Select(id => GetBoundingBox(document, view3D, id)))
            {
                if (boundingBox != null)
                {
                    var weight = GetWeight(boundingBox);
                    var center = (boundingBox.Max + boundingBox.Min) / 2;
                    massCenter += weight * center;
                    sumWeight += weight;
                }
            }

            var threshold = 0.1;
            var result = Math.Abs(sumWeight) > threshold ? massCenter / sumWeight : massCenter / threshold;
            return result;
        }

        private static BoundingBoxXYZ GetBoundingBox(Document document, View3D view3D, ElementId elementId)
        {
            var boundingBox = document.GetElement(elementId).get_BoundingBox(view3D);
            return boundingBox;
        }

        /// <summary>
        /// Uses the box volume, falling back for flat or thin boxes to a tenth of an area and then
        /// a tenth of a length. A box with no extent weighs 1. Example: sides 2×3×0 give 2 × 3 ×
        /// 0.1 = 0.6.
        /// </summary>
        private static double GetWeight(BoundingBoxXYZ boundingBox)
        {
            var max = boundingBox.Max;
            var min = boundingBox.Min;
            var sides = max - min;
            var checker = new List<double>
            {
                sides.X * sides.Y * sides.Z, sides.X * sides.Y * 0.1, sides.X * sides.Z * 0.1, sides.Y * sides.Z * 0.1,
                sides.X * 0.1, sides.Y * 0.1, sides.Z * 0.1
            };

            var weight = checker.FirstOrDefault(w => w != 0);
            return weight == 0 ? 1 : weight;
        }

        /// <summary>
        /// Fills the issue's sheet marker with a file-safe name, number, id and extended uuid. When
        /// a viewport is found, it adds the viewport id, the screen centre's relative position
        /// inside it (viewMarker), the zoom ratio viewScale and a camera. With the sheet itself
        /// active, the viewport under the screen centre is used; for a placed view, its first
        /// compatible viewport is used.
        /// </summary>
        private void ProcessViewSheet(ViewSheet viewSheet, View selectedView, ref ToIssue_Request result)
        {
            if (viewSheet.Outline == null)
            {
                return;
            }

            var marker = new vim.SMarker.Sheet
            {
                name = GetValidFileName(viewSheet.Name),
                number = viewSheet.SheetNumber,
                id = viewSheet.Id.IntegerValue,
                guid = CommonUtils.GetSheetUuidEx(viewSheet)
            };
            result.Sheet = marker;
            // A placed view without a crop box leaves only the basic sheet data.
            if (selectedView != null && selectedView.CropBox == null)
            {
                return;
            }

            var activeUiView = CommonUtils.GetActiveUiView(UiApp.ActiveUIDocument);
            var corners = activeUiView.GetZoomCorners(); //2 corners
            var busyViewCenter = 0.5 * (corners[0] + corners[1]);
            var sheetSelected = selectedView == null;
            var viewport = sheetSelected
                ? CommonUtils.GetFocusedViewport(viewSheet, busyViewCenter)
                : CommonUtils.GetFirstCompatibleViewport(viewSheet, selectedView.Id);
            if (viewport == null)
            {
                return;
            }

            marker.portId = viewport.UniqueId;
            var boxOutline = viewport.GetBoxOutline();
            var portMin = boxOutline.MinimumPoint;
            var portMax = boxOutline.MaximumPoint;
            if (!sheetSelected)
            {
                // Maps the centre into the placed view: relative to its crop origin, projected on
                // the view's right and up axes, and divided by the view scale. Unless
                // ActiveViewIsViewPort is true, it is then moved from the crop midpoint to the
                // viewport centre.
                busyViewCenter -= selectedView.CropBox.Transform.Origin;
                busyViewCenter = new XYZ(
                    busyViewCenter.DotProduct(selectedView.RightDirection),
                    busyViewCenter.DotProduct(selectedView.UpDirection), 0);
                busyViewCenter /= selectedView.Scale;
                if (!ForUi.ActiveViewIsViewPort(selectedView.Document))
                {
                    var cropMidpoint = (selectedView.Outline.Max + selectedView.Outline.Min) / 2;
                    busyViewCenter -= new XYZ(cropMidpoint.U, cropMidpoint.V, 0);
                    busyViewCenter += (portMin + portMax) / 2;
                }
            }

            var loc = XYZ.Zero;
            var square = portMax - portMin;
            var rel = (busyViewCenter - portMin);
            // loc is zero, so this is rel divided by the viewport size on each axis. For example,
            // a centre 30 units from the left edge of a viewport 120 wide gives x = 0.25.
            var viewCenter = new XYZ((rel.X - loc.X) / (square.X - loc.X),
                (rel.Y - loc.Y) / (square.Y - loc.Y), 0);
            marker.viewMarker = new vim.Vector2 {x = (float) viewCenter.X, y = (float) viewCenter.Y};

            var viewDiagonal = corners[1] - corners[0];
            double vecLen;
            if (!sheetSelected)
            {
                viewDiagonal /= selectedView.Scale;
                vecLen = viewDiagonal.DotProduct(selectedView.UpDirection);
            }
            else
            {
                vecLen = viewDiagonal.Y;
            }

            // Viewport height over visible height; for example, a 40-unit viewport seen through a
            // window 80 units high gives 0.5.
            marker.viewScale = (float) (square.Y / vecLen);

            CommonUtils.CalculateCameraByViewport(UiApp, result, viewport, viewCenter);
            V.Write("Fill camera, viewMarker and viewScale from viewport " + marker.portId);
            result.Sheet = marker;
        }

        /// <summary>
        /// Replaces invalid path characters and '/', '\\', ':' and '.' with '-'. Each match
        /// replaces every copy of that character, so 'A1.01: Plan' becomes 'A1-01- Plan'.
        /// </summary>
        private static string GetValidFileName(string name)
        {
            var acc = name;

            var dangerousChars = "/\\:.".ToCharArray();
            var invalidChars = IO.Path.GetInvalidPathChars().Concat(dangerousChars).ToArray();
            int idx = 0;
            while ((idx = acc.IndexOfAny(invalidChars, idx)) >= 0)
            {
                acc = acc.Replace(acc[idx], '-');
            }

            return acc;
        }

        /// <summary>
        /// Builds a perspective camera and a six-plane section box for a view that is not on a
        /// sheet; image views are skipped. For plans, the target height is the level elevation plus
        /// the cut-plane offset, or the offset alone when there is no level. Without a height,
        /// target and position come from where the view direction meets the crop box.
        /// </summary>
        private static void ProcessView(View view, ref ToIssue_Request request)
        {
            if (view is ImageView)
            {
                return;
            }

            var defCropBoxMin = view.CropBox.Min;
            var defCropBoxMax = view.CropBox.Max;
            var mid = (defCropBoxMax + defCropBoxMin) / 2;
            var levelZ = view.GenLevel?.ProjectElevation;
            if (view is ViewPlan viewPlan)
            {
                var viewRange = viewPlan.GetViewRange();
                if (viewRange != null)
                {
                    if (levelZ == null)
                    {
                        levelZ = viewRange.GetOffset(PlanViewPlane.CutPlane);
                    }
                    else
                    {
                        levelZ += viewRange.GetOffset(PlanViewPlane.CutPlane);
                    }
                }
            }

            var transform = view.CropBox.Transform;
            var posRef = transform.OfPoint(mid);
            var forwardRef = levelZ == null
                ? CommonUtils.GetIntersectionBoxWithViewVector(mid, view.CropBox, view.ViewDirection)
                : new XYZ(posRef.X, posRef.Y, (double) levelZ);
            posRef = levelZ == null
                ? CommonUtils.GetIntersectionBoxWithViewVector(mid, view.CropBox, view.ViewDirection)
                : new XYZ(posRef.X, posRef.Y, (double) levelZ);

            // The camera moves back by half the crop height / tan(30°) so a 60-degree field of
            // view shows the crop height. A crop 20 units high puts it about 17.3 units back.
            posRef += view.ViewDirection * (view.CropBox.Max.Y - view.CropBox.Min.Y) / 2 /
                      Math.Tan(0.5 * (60 * Math.PI / 180.0));
            var forward = view.ViewDirection;
            var up = view.UpDirection;

            // Positions, target and up are written as (-x, z, -y). Forward is written with the
            // opposite signs, so it points into the model rather than along Revit's view
            // direction, which faces the viewer.
            request.Camera = new CameraSwitchback
            {
                HasTarget = true,
                Type = vim.CameraTransform5.CameraType.Perspective,
                Position = new vim.Vector3d {x = -posRef.X, y = posRef.Z, z = -posRef.Y},
                Forward = new vim.Vector3
                {
                    x = (float) forward.X, y = -(float) forward.Z, z = (float) forward.Y
                },
                Up = new vim.Vector3 {x = -(float) up.X, y = (float) up.Z, z = -(float) up.Y},
                Target = new vim.Vector3d {x = -forwardRef.X, y = forwardRef.Z, z = -forwardRef.Y},
                FieldOfView = 60,
                ViewToWorldScale = 1
            };

            var box = new BoundingBoxXYZ {Max = view.CropBox.Max, Min = view.CropBox.Min, Transform = transform};

            // For plans, the top of the box is cut at the target height, measured from the box
            // origin.
            if (levelZ != null)
            {
                box.Max = new XYZ(box.Max.X, box.Max.Y, (double) levelZ - box.Transform.Origin.Z);
            }

            // The planes are added as -X, +X, -Y, +Y, -Z, +Z, the pair layout that
            // CreateBoundingBox reads back.
            var plans = new List<SPlane5>();
            var basisX = box.Transform.BasisX.Normalize();
            plans.Add(GetSectionBoxPlane(box, -basisX, -box.Min.X));
            plans.Add(GetSectionBoxPlane(box, basisX, box.Max.X));
            var basisY = box.Transform.BasisY.Normalize();
            plans.Add(GetSectionBoxPlane(box, -basisY, -box.Min.Y));
            plans.Add(GetSectionBoxPlane(box, basisY, box.Max.Y));
            var basisZ = box.Transform.BasisZ.Normalize();
            plans.Add(GetSectionBoxPlane(box, -basisZ, -box.Min.Z));
            plans.Add(GetSectionBoxPlane(box, basisZ, box.Max.Z));
            request.SectionCuts = plans;
        }

        /// <summary>
        /// The stored normal is the negated basis, converted by ToSVector3, and dist is the basis's
        /// projection of the box origin plus the given face distance.
        /// </summary>
        private static SPlane5 GetSectionBoxPlane(BoundingBoxXYZ boundingBox, XYZ basis, double magnitude)
        {
            return new SPlane5
            {
                normal = CommonUtils.ToSVector3(-basis, true),
                dist = basis.DotProduct(boundingBox.Transform.Origin) + magnitude
            };
        }

        /// <summary>
        /// Checks that a document is open and the active view is not a perspective 3D view. It then
        /// queues Set3dView on _switchbackEvent, and from inside it the selection and optional
        /// visual operation on _visualOperationsEvent. A request arriving while one is pending is
        /// dropped but still answered Ok. Ok only means the work was queued; later errors are
        /// logged.
        /// </summary>
        private PlainResponse Set3dInternal(string methodName, CommonArgs commonArgs,
            List<Entity> selected, List<Entity> isolated, VisualOperation visualOperation)
        {
            using (new LogStopwatch($"Switchback: {methodName}"))
            {
                try
                {
                    if (UiApp?.ActiveUIDocument?.Document == null)
                    {
                        var exception = $"{methodName}: UiApp?.ActiveUIDocument?.Document == null. Cancel";
                        return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, exception);
                    }

                    if (UiApp.ActiveUIDocument.Document.ActiveView is View3D { IsPerspective: true })
                    {
                        var exception = $"{methodName}: view3d != null && view3d.IsPerspective. Cancel";
                        return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.IssueMode3dPerspective, exception);
                    }

                    UpdateVimProjectLocation();
                    if (!_switchbackEvent.IsPending)
                    {
                        _switchbackEvent.Raise(app =>
                        {
                            try
                            {
                                Set3dView(commonArgs, selected, app);
                                _visualOperationsEvent.Raise(application =>
                                {
                                    // Link documents are cached for the visual operations and the
                                    // cache is cleared afterwards.
                                    SwitchbackHelper.CacheLinkDocuments(application);
                                    SwitchbackHelper.ApplyVisualOperation(application, selected, VisualOperation.Select);
                                    // The selection is always applied, while isolated entities get
                                    // the requested operation only when it is not Select.
                                    if (isolated?.Count > 0 && visualOperation != VisualOperation.Select)
                                    {
                                        SwitchbackHelper.ApplyVisualOperation(application, isolated, visualOperation);
                                    }
                                    SwitchbackHelper.ClearLinkDocumentsCache();
                                });
                            }
                            catch (Exception e)
                            {
                                V.WriteError($"{nameof(Set3dInternal)}", e);
                            }
                        });
                    }
                }
                catch (Exception exception)
                {
                    return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error,
                        $"Error on {methodName}: {exception}");
                }
            }

            return new PlainResponse {Result = vim.Switchback.Result.Ok};
        }

        /// <summary>
        /// Same checks as Set3dInternal, then queues Set2dView. A request that finds the event
        /// pending is also answered Ok without being queued.
        /// </summary>
        private PlainResponse Set2dInternal(string methodName, vim.SMarker.Sheet sheet)
        {
            using (new LogStopwatch($"{methodName}"))
            {
                try
                {
                    if (UiApp?.ActiveUIDocument?.Document == null)
                    {
                        var exception = $"{methodName}: UiApp?.ActiveUIDocument?.Document == null. Cancel";
                        return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, exception);
                    }

                    if (UiApp.ActiveUIDocument.Document.ActiveView is View3D { IsPerspective: true })
                    {
                        var exception = $"{methodName}: view3d != null && view3d.IsPerspective. Cancel";
                        return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.IssueMode3dPerspective, exception);
                    }

                    UpdateVimProjectLocation();
                    if (!_switchbackEvent.IsPending)
                    {
                        _switchbackEvent.Raise(app =>
                        {
                            try
                            {
                                Set2dView(sheet, app);
                            }
                            catch (Exception e)
                            {
                                V.WriteError($"{nameof(Set2dInternal)}", e);
                            }
                        });
                        return new PlainResponse {Result = vim.Switchback.Result.Ok};
                    }
                }
                catch (Exception exception)
                {
                    return SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error,
                        $"Error on {methodName}: {exception}");
                }
            }

            return new PlainResponse {Result = vim.Switchback.Result.Ok};
        }

        public PlainResponse From2d(From2d_Request request)
        {
            return Set2dInternal(nameof(From2d), request.Sheet);
        }

        public PlainResponse From3d(From3d_Request request)
        {
            return Set3dInternal(nameof(From3d), request.CommonArgs, request.Selected, request.Isolated,
                request.VisualOperation);
        }

        public PlainResponse FromIssue(From3d_Request request)
        {
            return Set3dInternal(nameof(FromIssue), request.CommonArgs, request.Selected, request.Isolated,
                request.VisualOperation);
        }

        /// <summary>
        /// Clashes pass the selected entities both as the selection and as the set for the visual
        /// operation.
        /// </summary>
        public PlainResponse FromClash(FromClash_Request request)
        {
            return Set3dInternal(nameof(FromClash), request.CommonArgs, request.Selected, request.Selected,
                request.VisualOperation);
        }

        /// <summary>
        /// The transform is null when no document is open.
        /// </summary>
        public GetTransform_Response GetTransformForPositioning(GetTransform_Request request)
        {
            var transform =
                TryGetPositioningTransform(request.Positioning, out var result)
                    ? result
                    : null;
            return new GetTransform_Response
            {
                Transform = transform
            };
        }

        /// <summary>
        /// Any null argument leaves the view unchanged. The camera is converted from viewer axes to
        /// Revit as (-x, -z, y). For BCF without UseCameraPositionFromBcfEnabled, SetCameraForBcf
        /// on the selected authoring-tool ids is used instead. Errors are logged.
        /// </summary>
        private void TrySetCamera(CameraSwitchback camera, ICollection<string> atids, View3D view, Document document,
            bool isBcf)
        {
            if (camera == null)
            {
                V.Write($"{nameof(TrySetCamera)}: {nameof(camera)} == null, revoking");
                return;
            }

            if (atids == null)
            {
                V.Write($"{nameof(TrySetCamera)}: {nameof(atids)} == null, revoking");
                return;
            }

            if (view == null)
            {
                V.Write($"{nameof(TrySetCamera)}: {nameof(view)} == null, revoking");
                return;
            }

            if (document == null)
            {
                V.Write($"{nameof(TrySetCamera)}: {nameof(document)} == null, revoking");
                return;
            }

            try
            {
                var cameraPosition = camera.Position;
                V.Write($"{nameof(TrySetCamera)}: camera position: [" + LitJson.JsonMapper.ToJson(cameraPosition) +
                        "]");
                var cameraUp = camera.Up;
                var cameraForward = camera.Forward;
                var position = new XYZ(-cameraPosition.x, -cameraPosition.z, cameraPosition.y);
                var up = new XYZ(-cameraUp.x, -cameraUp.z, cameraUp.y);
                var forward = new XYZ(-cameraForward.x, -cameraForward.z, cameraForward.y);
                var orientation = new ViewOrientation3D(position, up, forward);
                // BCF orientation is applied only when the stored settings ask for the BCF camera
                // position.
                if (isBcf)
                {
                    if (_bcfSettings == null || !_bcfSettings.UseCameraPositionFromBcfEnabled)
                    {
                        CommonUtils.SetCameraForBcf(document, view, atids);
                        return;
                    }
                }

                view.SetOrientation(orientation);
            }
            catch (Exception e)
            {
                V.WriteError($"{nameof(TrySetCamera)}", e);
            }
        }

        /// <summary>
        /// Switches the section box off when it is not enabled. Outside BCF, the box comes from the
        /// cuts or else from an isometric box in front of the camera. For BCF, the box comes from
        /// the cuts only and is scaled about its centre by BcfSectionBoxSizeMultiplicator. Invalid
        /// boxes are passed through MakeValid, and a missing box leaves the section box off.
        /// </summary>
        private void SetSectionBox(IReadOnlyList<SPlane5> sectionCuts, CameraSwitchback camera, View3D view,
            Document document, bool enableSectionBox, bool isBcf)
        {
            if (sectionCuts == null)
            {
                V.Write($"TrySetSectionBox: {nameof(sectionCuts)} == null, revoking");
                return;
            }

            if (camera == null)
            {
                V.Write($"TrySetSectionBox: {nameof(camera)} == null, revoking");
                return;
            }

            if (view == null)
            {
                V.Write($"TrySetSectionBox: {nameof(view)} == null, revoking");
                return;
            }

            if (document == null)
            {
                V.Write($"TrySetSectionBox: {nameof(document)} == null, revoking");
                return;
            }

            try
            {
                // Switching off happens before the BCF split, so both paths start from an inactive
                // box.
                if (!enableSectionBox)
                {
                    view.IsSectionBoxActive = false;
                }

                if (!isBcf)
                {
                    if (!enableSectionBox)
                    {
                        return;
                    }

                    var boundingBox = CreateBoundingBox(sectionCuts, document) ??
                                      CreateIsometricBoundingBox(camera, new XYZ(), new XYZ());
                    if (boundingBox == null)
                    {
                        view.IsSectionBoxActive = false;
                        return;
                    }

                    if (!BoundingBoxXYZExtensions.IsValid(boundingBox))
                    {
                        V.Write($"Current bounding box is not valid ({boundingBox})");
                        boundingBox = BoundingBoxXYZExtensions.MakeValid(boundingBox);
                        V.Write($"Current bounding box was validated ({boundingBox})");
                    }

                    view.SetSectionBox(boundingBox);
                    boundingBox.Enabled = true;
                    view.IsSectionBoxActive = true;
                }
                else
                {
                    if (!enableSectionBox)
                    {
                        return;
                    }

                    var boundingBox = CreateBoundingBox(sectionCuts, document);
                    if (boundingBox == null)
                    {
                        view.IsSectionBoxActive = false;
                        return;
                    }

                    // Scaling about the centre: a factor of 2 turns a box from 0 to 10 into -5 to
                    // 15.
                    double minMaxMagnify = _bcfSettings?.BcfSectionBoxSizeMultiplicator ?? 1;
                    if (_bcfSettings != null && minMaxMagnify != 1)
                    {
                        var center = (boundingBox.Max + boundingBox.Min) * 0.5;
                        var scale = (boundingBox.Max - boundingBox.Min) * 0.5 * minMaxMagnify;
                        boundingBox.Max = center + scale;
                        boundingBox.Min = center - scale;
                    }

                    if (!BoundingBoxXYZExtensions.IsValid(boundingBox))
                    {
                        V.Write($"Current bounding box is not valid ({boundingBox})");
                        boundingBox = BoundingBoxXYZExtensions.MakeValid(boundingBox);
                        V.Write($"Current bounding box was validated ({boundingBox})");
                    }
                    view.SetSectionBox(boundingBox);
                    boundingBox.Enabled = true;
                    view.IsSectionBoxActive = true;
                }
            }
            catch (Exception ex)
            {
                V.WriteException(nameof(SetSectionBox), ex);
            }
        }

        /// <summary>
        /// Outside BCF, with changeCamera set, the first open view is zoomed to a square around the
        /// view origin sized by GetScale. For BCF the view zooms to fit. Otherwise nothing changes.
        /// </summary>
        private static void FitViewToCamera(UIDocument uiDoc, CameraSwitchback camera, bool changeCamera, bool isBcf)
        {
            if (uiDoc == null)
            {
                V.Write($"MagicWithBcfAndCamera: {nameof(uiDoc)} == null, revoking");
                return;
            }

            if (camera == null)
            {
                V.Write($"MagicWithBcfAndCamera: {nameof(camera)} == null, revoking");
                return;
            }

            if (changeCamera && !isBcf)
            {
                // The corners are the origin plus and minus the scaled up and right vectors, a
                // square with sides of twice the scale.
                var viewToWorldScale = GetScale(camera);
                var scaledUp = (uiDoc.ActiveView.UpDirection.Multiply(viewToWorldScale));
                var scaledRight = (uiDoc.ActiveView.RightDirection.Multiply(viewToWorldScale));

                var cornerFirst = uiDoc.ActiveView.Origin.Add(scaledUp).Subtract(scaledRight);
                var cornerSecond = uiDoc.ActiveView.Origin.Subtract(scaledUp).Add(scaledRight);
                
                uiDoc.GetOpenUIViews().First().ZoomAndCenterRectangle(cornerFirst, cornerSecond);
                return;
            }

            if (!isBcf)
            {
                return;
            }

            CommonUtils.GetActiveUiView(uiDoc).ZoomToFit();
        }

        /// <summary>
        /// A scale of 0 maps to 14, values below 0.2 are multiplied by 9.8 (7 × 1.4), and others by
        /// 1.4. For example, 0.1 gives 0.98 and 1 gives 1.4.
        /// </summary>
        private static float GetScale(CameraSwitchback camera)
        {
            var scale = camera.ViewToWorldScale;
            switch (scale)
            {
                case 0:
                    return 14;
                case < 0.2f:
                    return 7 * scale * 1.4f;
                default:
                    return scale * 1.4f;
            }
        }

        /// <summary>
        /// Uses a per-user isometric view when the document is workshared and a user email is
        /// known, and a shared one otherwise, creating it when missing. Camera and section box are
        /// set in one transaction and the view is activated. Zooming is queued as a separate event.
        /// </summary>
        private void Set3dView(CommonArgs commonArgs, IEnumerable<Entity> selectedEntities, UIApplication app)
        {
            UIDocument uiDocument = app.ActiveUIDocument;
            Document document = uiDocument.Document;
            var viewName = document.IsWorkshared && !string.IsNullOrEmpty(_appMaster.UserEMail)
                ? (PellaTia.Resources.EvvirelIsometric + " (" + _appMaster.UserEMail + ")")
                : PellaTia.Resources.EvvirelIsometric;
            var views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => v.Name.Equals(viewName));
            using (Transaction trans = new Transaction(document, "Set 3D View"))
            {
                trans.Start();
                var view3d = GetView(document, views.ToList(), viewName);
                var atids = selectedEntities?.Select(x => x.AuthoringToolId).ToList();
                TrySetCamera(commonArgs.Camera, atids, view3d, document, commonArgs.IsBcf);
                // A section box is enabled when cuts are given or the camera is perspective.
                var enableSectionBox = commonArgs.SectionCuts != null || commonArgs.Camera.Type == vim.CameraTransform5.CameraType.Perspective;
                SetSectionBox(commonArgs.SectionCuts, commonArgs.Camera, view3d, document, enableSectionBox,
                    commonArgs.IsBcf);
                trans.Commit();
                // The view is activated only after Commit, because Revit does not allow changing
                // the active view while a transaction is open.
                uiDocument.ActiveView = view3d;
                uiDocument.RefreshActiveView();
            }

            _fitViewEvent.Raise(application =>
            {
                FitViewToCamera(uiDocument, commonArgs.Camera, true, commonArgs.IsBcf);
            });
        }

        /// <summary>
        /// Reuses the first existing view with the name; otherwise creates an isometric view from
        /// the first 3D view family type. It must run inside the caller's open transaction.
        /// </summary>
        private static View3D GetView(Document document, IReadOnlyCollection<View3D> views, string viewName)
        {
            if (views.Any())
            {
                return views.First();
            }

            var viewFamilyTypes = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .Select(elem => new {elem, type = elem as ViewFamilyType})
                .Where(a => a.type.ViewFamily == ViewFamily.ThreeDimensional).Select(a => a.type);
            var newView = View3D.CreateIsometric(document, viewFamilyTypes.First().Id);
            newView.Name = viewName;
            return newView;

        }

        /// <summary>
        /// Opens the marker's sheet when it belongs to this document. The extended uuid splits into
        /// the sheet UniqueId and a document suffix, and a non-empty suffix must equal this
        /// document's sheet id. Fitting to the marker's zoom is queued on _fit2dViewEvent.
        /// </summary>
        private void Set2dView(vim.SMarker.Sheet sheet, UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            Document document = uiDocument.Document;
            var markerSheetUuid = ralveto.Project.SplitSheetUuidEx(sheet.guid, out string markerDocSuffix);
            var curDocSheetId = CommonUtils.GetSheetDocId(document);
            if (!string.IsNullOrEmpty(markerDocSuffix) && curDocSheetId != markerDocSuffix)
            {
                V.Write("curDocSheetId != marker_doc_suffix ('" + curDocSheetId + "'/'" + markerDocSuffix + "')");
                return;
            }
            var sheets = new List<ViewSheet>(new FilteredElementCollector(document).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Where(v => string.Equals(v.UniqueId, markerSheetUuid)));
            if (!sheets.Any())
            {
                return;
            }

            var viewSheet = sheets[0];
            uiDocument.ActiveView = viewSheet;
            uiDocument.RefreshActiveView();

            _fit2dViewEvent.Raise(_ =>
            {
                OnFit2dViewEvent(uiApplication, viewSheet, sheet);
            });
        }

        /// <summary>
        /// Zooms so that the marker's viewCenter, a fraction of the sheet outline, sits at the
        /// window centre. The width is the outline width over viewScale, and the height is scaled
        /// by the window's aspect ratio. Example: a 100×60 outline, centre (0.5, 0.5), viewScale 2
        /// and a window twice as wide as high give a 50×15 rectangle around (50, 30).
        /// </summary>
        private static void OnFit2dViewEvent(UIApplication uiApplication, ViewSheet viewSheet, vim.SMarker.Sheet sheet)
        {
            var viewSheetOutline = viewSheet.Outline;
            if (viewSheetOutline == null)
            {
                return;
            }

            var uiView = CommonUtils.GetActiveUiView(uiApplication.ActiveUIDocument);
            var minPoint = viewSheetOutline.Min;
            var diff = viewSheetOutline.Max - minPoint;
            var rectangle = uiView.GetWindowRectangle();
            // An empty window or a zero scale would divide by zero below, so fitting is skipped.
            if (rectangle.Right - rectangle.Left == 0)
            {
                V.Warning("uiView.GetWindowRectangle() returned empty rectangle");
                return;
            }

            if (sheet.viewScale == 0)
            {
                V.Warning("sheet.viewScale is 0");
                return;
            }

            var ratio = (double) (rectangle.Bottom - rectangle.Top) / (rectangle.Right - rectangle.Left);
            var busyViewCenter = new XYZ(minPoint.U + sheet.viewCenter.x * diff.U, minPoint.V + sheet.viewCenter.y * diff.V, 0);
            var viewTopRight = new XYZ(diff.U / sheet.viewScale, ratio * diff.V / sheet.viewScale, 0) * 0.5;
            var secondPoint = busyViewCenter - viewTopRight;
            var firstPoint = busyViewCenter + viewTopRight;
            uiView.ZoomAndCenterRectangle(secondPoint, firstPoint);
        }

        /// <summary>
        /// Throws when no AppCadMasterClient is registered with the service client.
        /// </summary>
        public static void Previews_SetProjectPath(string path)
        {
            if (!(ServiceClient.Singleton.appMaster is AppCadMasterClient appMaster))
            {
                throw new InvalidOperationException("No appCadMasterClient is set for ServiceClient");
            }

            appMaster.ProjectPath = path;
        }

        public static void Previews_Request(string path) =>
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdRequestPreview(path);

        public static void ConvertDwfToPdf_Request(string dwfPath, string pdfPath) =>
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdRequestConvertDwfToPdf(dwfPath, pdfPath);

        private static void Previews_Cancel() =>
            (ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdCancelPreview();

        /// <summary>
        /// Waits half a second, then asks the master to signal when previews finish. It blocks the
        /// calling thread, refreshing the progress text every second, until that signal arrives.
        /// </summary>
        private static void Previews_WaitUntilFinished(ProgressBar progressBar)
        {
            Thread.Sleep(500);
            bool finished = false;
            if (ServiceClient.Singleton.appMaster is AppCadMasterClient appMaster)
            {
                appMaster.CmdWaitPreview(() => finished = true);
            }

            while (!finished)
            {
                Thread.Sleep(1000);
                progressBar.SetInfo(PellaTia.Resources.WaitingForThumbnails, true);
            }
        }
    }
}
