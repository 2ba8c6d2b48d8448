/*
 * A COM-visible add-in that the SketchUp side drives through callbacks. OnStartUp5 must run first:
 * it registers the host app, the embedded assembly resolver, logging, the issue tracker and the
 * SketchUPClient5 used by the UI handlers. During an export the dll_ methods stream hierarchy
 * components, materials and faces into the static Export.CurrentScenePart, and dll_Finish closes
 * the current mesh and the whole export. Export keeps the shared project, scene part, progress bar
 * and view sheets in static fields: Init fills them, and Close commits and ends the progress with
 * a final result.
 */
namespace Beldelin
{
    using amazon.lib;
    using DorviLin;
    using System;
    using System.Windows.Threading;

    using PellaTia;

    using ReadWrite = System.Threading.ReaderWriterLockSlim;
    using System.Runtime.InteropServices;

    using vimexp;
    using PB_command = vim.PB_command;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UserEvents))]
    public class skAddin5 : IskAddin5
    {
        /// <summary>
        /// Assigned in OnStartUp5. UI handlers that use it before start-up would dereference null.
        /// </summary>
        SketchUPClient5 client;
        public Evvirel.IssueTracker m_issueTracker;

        #region AddinIntarface

        public skAddin5()
        {
        }

        public event EventDel5 OnExport5Event;
        public event EventDel5 OnCancel5Event;
        public event EventDelA OnIssue3dEvent;

        /// <summary>
        /// StartUp Event
        /// </summary>
        [ComVisible(true)]
        public void OnStartUp5(string version_number)
        {
            vim.HostApp.set(vim.HostApp.Runtime.NET, vim.HostApp.Id.SKP);

            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("SketchUpAddin5");

            Logging.InitializeTraceListener();
            Log.Write("Sketchup plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
            System.Diagnostics.Trace.WriteLine("OnStart");
            m_issueTracker = new Evvirel.IssueTracker(this, OnIssue3dEvent);
            client = new SketchUPClient5(this);
            client.OnStartUP(version_number);
        }

        /// <summary>
        /// OnOpen Model Event
        /// </summary>
        [ComVisible(true)]
        public void OnOpen5(string path)
        {
            System.Diagnostics.Trace.WriteLine("OnOpen");
            // Unsaved models arrive with a null path and are passed on as "untitled".
            if (path == null)
                path = "untitled";
            client.OnOpen(path);
        }

        [ComVisible(true)]
        public void OnButtonExport5(int number_faces_in_model, Int64 shadowinfo, Double Latitude, Double Longitude, Double NorthAngle)
        {
            client.OnButtonExport(number_faces_in_model, shadowinfo, Latitude, Longitude, NorthAngle);
        }

        [ComVisible(true)]
        public void OnLinkSettings5()
        {
            client.OnButtonLinkSettings();
        }

        [ComVisible(true)]
        public void OnIssueTrecker5()
        {
            client.OnButtonIssueTracker();
        }

        [ComVisible(true)]
        public void OnNewIssue5(Object data_path, Object data_cam, Object data_sel)
        {
            System.Diagnostics.Trace.WriteLine("OnNewIssue");

            // The request runs asynchronously. Its callback hops back to SketchUPClient5's
            // dispatcher before creating the issue, and the issue command only runs when
            // CreateNewIssue succeeds. The local client shadows the field and refers to the app
            // master client, not the SketchUp client.
            try
            {
                var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                if (client != null)
                {
                    // Skips the new-issue request while another command is in progress.
                    if (client.isCmdBusy)
                        return;
                      client.RequestGetSwitchbackLink((vim.SwitchbackLink switchbackLink) => 
                        { 

                            SketchUPClient5.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (System.Action)(() =>
                            {
                                vim.Switchback.ToIssue_Request request;
                                if (m_issueTracker.CreateNewIssue(switchbackLink, data_path, data_cam, data_sel, out request))
                                {
                                    client.CommandNewIssueExecuted(request);
                                }
                            }));

                         });
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("Exception in OnNewIssue5 occurred : {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        public void RunEvent()
        {
            OnExport5Event(10);
        }

        public void RunCancelEvent()
        {
            OnCancel5Event(10);
        }

        /// <summary>
        /// OnQuit Event
        /// </summary>
        [ComVisible(true)]
        public void OnQuit5()
        {
            System.Diagnostics.Trace.WriteLine("OnQuit");
            client.OnQuit();
        }

        #endregion

        #region DllIntarface

        [ComVisible(true)]
        public void dll_CreatePositionComponent(object obj_transform, object obj_name, Int32 entityID)
        {
            Export.CurrentScenePart.CreateHierComponent(obj_transform, obj_name, entityID);
        }

        [ComVisible(true)]
        public void dll_PopTransform(Int32 entityID)
        {
            Export.CurrentScenePart.CloseCurrentMesh(entityID);
            Export.CurrentScenePart.CloseHierComp();
            Export.CurrentScenePart.m_sk_def_active = string.Empty;
        }

        [ComVisible(true)]
        public bool dll_hasMaterial(string material_name)
        {
            return Export.CurrentScenePart.m_materials.ContainsKey(material_name);
        }

        [ComVisible(true)]
        public void dll_AddMaterial(Object obj_material)
        {
            try
            {
                Array arr = obj_material as Array;
                if (arr == null)
                {
                    MaterialDesc mat = new MaterialDesc();
                    Export.CurrentScenePart.m_mat = mat;

                    if (!Export.CurrentScenePart.m_materials.ContainsKey("default"))
                        Export.CurrentScenePart.m_materials.Add("default", mat);
                    return;
                }

                if (arr.Length == 1)
                {
                    Export.CurrentScenePart.m_mat = Export.CurrentScenePart.m_materials[arr.GetValue(0) as string];
                    return;
                }

                MaterialDesc mt = new MaterialDesc(obj_material);
                Export.CurrentScenePart.m_mat = mt;

                if (!Export.CurrentScenePart.m_materials.ContainsKey(mt.data.name))
                    Export.CurrentScenePart.m_materials.Add(mt.data.name, mt);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll Material: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_AddCamera(Object obj_pos, Object obj_dir, Object obj_up, Int64 shadowinfo)
        {
        }

        [ComVisible(true)]
        public void dll_AddFace(Int32 polygon_count, Object obj_face, string def_guid)
        {
            try
            {   // np * 5(face[3] and uv[2]) doubles for each vertex 
                // A positive ProgressBar result means there is no progress bar or the user
                // cancelled. The cancel event fires and the face is not added.
                if (ProgressBar("Export faces ...", 0, 2) > 0)
                {
                    OnCancel5Event(1);
                    return;
                }
                Export.CurrentScenePart.AddFace(polygon_count, obj_face, def_guid);
                obj_face = null;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll AddFace: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_Finish()
        {
            Export.CurrentScenePart.CloseCurrentMesh(0);
            bool isCanceled = client == null || client.exportProgress == null || client.exportProgress.isCanceled;
            SketchUPClient5.m_export.Close(isCanceled);
        }

        [ComVisible(true)]
        public void dll_CreateImage(string filename, Object obj_img, Object obj_transf)
        {
            try
            {
                Export.CurrentScenePart.CreateImage(filename, obj_img, obj_transf);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll CreateImage: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreateLight(Object obj_light, string s_guid)
        {
        }

        [ComVisible(true)]
        public void dll_CreateViewpoints(object obj_viewpoints)
        {
            try
            {
                Viewpoints.CreateViewpoints(obj_viewpoints, Export.vsheets);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll CreateViewpoints: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public void dll_CreatePreview(string jpg_preview)
        {
            if (!System.IO.File.Exists(jpg_preview))
            {
                return;
            }

            try
            {
                using (System.IO.FileStream fileStream = new System.IO.FileStream(jpg_preview, System.IO.FileMode.Open))
                {
                    Export.project.WritePreview(fileStream);
                }

                System.IO.File.Delete(jpg_preview);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll CreatePreview: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
        }

        [ComVisible(true)]
        public string GetLocalizedString(string key)
        {
            // Keys with no mapping are returned unchanged, so the caller shows the raw key.
            switch (key)
            {
                case "ProductName": return Resources.ProductName;
                case "ExportToBeldelin": return Resources.ExportToBeldelin;
                case "IssueTracker": return Resources.IssueTracker;
                case "NewIssue": return Resources.Menu_NewIssue;
                case "LinkSettings": return Resources.LinkSettings;
                case "Help": return Resources.Menu_Help;
                case "OpenIssueTracker": return Resources.OpenIssueTracker;
                case "NewIssueTooltip": return Resources.Menu_NewIssueTooltip;
                default: return key;
            };
        }

        [ComVisible(true)]
        public void ChangeLanguage(string language_id)
        {
            // Passing the id through CultureInfo normalises it to the standard culture name before
            // it is set.
            Evvirel.Languages.SetLocale(new System.Globalization.CultureInfo(language_id).Name, false);
        }

        [ComVisible(true)]
        public int ProgressBar(string message, int progress, int command)
        {
            if (client == null || client.exportProgress == null)
                return 1;
            var exportProgress = client.exportProgress;

            try
            {
                switch ((PB_command)command)
                {
                    case PB_command.START:
                        client.exportProgress.m_elements_count = progress;
                        client.exportProgress.m_current_element = 0;
                        client.exportProgress.Begin(message);
                        break;
                    case PB_command.END:
                        client.exportProgress.End(ResultInfo.Ok);
                        break;
                    case PB_command.STEP:
                        client.exportProgress.PerformStep(message);
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(string.Format("dll ProgressBar: {0}, stack: {1}", ex.Message, ex.StackTrace));
            }
            return exportProgress.isCanceled ? 1 : 0;
        }

        #endregion
    }
    #region Global Var

    /// <summary>
    /// Carries the model path and scene date into attribute export for each node in Export.Init.
    /// </summary>
    public class SKP_Project
    {
        public string path;
        public DateTime sceneDate;

        public SKP_Project()
        {
        }
    }
    #endregion 

    /// <summary>
    /// Static fields hold the state shared by one export: the project, scene part, progress bar,
    /// document id and view sheets. The constructor stores the export arguments and progress bar in
    /// static fields, and Init and Close work on those statics.
    /// </summary>
    public class Export
    {
        static vim.ExportArgs exportArgs;
        public static vimexp.Project project;

        SketchUpEntityExport nodesEntities;

        public Export(vim.ExportArgs axport_args, Evvirel.ProgressBar _exportProgress)
        {
            exportArgs = axport_args;
            exportProgress = _exportProgress;
        }

        /// <summary>
        /// Creates Moger project object
        /// </summary>
        public void Init()
        {
            try
            {
                var settings = new vimexp.Project.ExportContext()
                {
                    AuthoringToolName = "SketchUp version...",
                    CadModelFilePath = SketchUPClient5.Instance.m_scene_name,
                    CadModelName = System.IO.Path.GetFileNameWithoutExtension(SketchUPClient5.Instance.m_scene_name),
                    ExportArgs = exportArgs
                };
                vim.Transform_d identity = vim.Transform_d.CreateIdentity();
                SKP_Project skpProject = new SKP_Project() { path = SketchUPClient5.Instance.m_scene_name, sceneDate = SketchUPClient5.Instance.sceneDate };

                project = Project.OpenProject(settings, (s) => nodesEntities = SketchUpEntityExport.Create(s));
                string id = vim.Hash.Long(settings.CadModelName).ToString();
                m_docId = settings.CadModelName;
                CurrentScenePart = new Scene(project.CreateScenePart(
                    id, 
                    settings.CadModelFilePath,
                    CurrentScenePart != null ? CurrentScenePart.Node : null,
                    identity, 
                    settings.CadModelName,
                    null, 
                    new DefaultModelAttributesExporter((int nodeId) =>
                    {
                        nodesEntities.ExportEntityAttributes(nodeId, skpProject);
                    })));

                // Runs after the scene part exists, before the view sheets are created from the
                // project.
                project.nodesEntities.DoneEntity();

                vsheets = new VSHEETS(project);
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception occured during Init of the project", ex);
            }
        }

        /// <summary>
        /// Closes current Moger project. Frees project resources.
        /// </summary>
        public ResultInfo Close(bool cancel)
        {
            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
            {
                ResultInfo ri = new ResultInfo(Result.Fail);
                try
                {
                    project.planesExp = vsheets;
                    if (CurrentScenePart == null)
                        return ri;

                    ri = new ResultInfo(Result.Fail);
                    CurrentScenePart.Done();
                    try
                    {
                        // ri stays failed unless the scene close returns an OK result.
                        if (CurrentScenePart.Close(cancel).IsOk)
                            ri = ResultInfo.Ok;
                    }
                    catch (System.Exception ex)
                    {
                        ri = new ResultInfo(Result.FailException, ex.Message);
                        cancel = true; // to avoid double exceptions
                    }
                    // The progress handler is attached only while project.Close runs, and is
                    // removed afterwards.
                    project.OnProgress += exportProgress.updateCommitSceneMsg;
                    exportProgress.SetInfo(PellaTia.Resources.CommittingScenes, true);
                    ResultInfo ri_project = project.Close();
                    if (ri.IsOk && !ri_project.IsOk)
                        ri = ri_project;
                    project.OnProgress -= exportProgress.updateCommitSceneMsg;
                }
                catch (System.Exception ex)
                {
                    SLog.Write("Exception occured during export closing: {0}", ex.ToString());
                    // A later exception never overwrites an earlier failure; it is recorded only
                    // if the result was still OK.
                    if (ri.IsOk)
                        ri = new ResultInfo(Result.FailException, ex.Message);
                }
                if (exportProgress != null)
                    exportProgress.End(ri);
                return ri;
            }
        }

        public static Evvirel.ProgressBar exportProgress;
        public static Scene CurrentScenePart { get; private set; }
        public static string m_docId;
        public static VSHEETS vsheets;
    }
}
