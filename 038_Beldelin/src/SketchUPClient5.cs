// Written from its callers (skAddin5): the add-in's side of the hub link. It registers SketchUp with the
// hub, answers the hub's export request by asking SketchUp (OnExport5Event) to stream the model into a
// new Export, and hands the hub's switchback requests to the issue tracker, which shows them in SketchUp.
using System;
using System.IO;
using System.Windows.Threading;
using DorviLin;

namespace Beldelin
{
    public class SketchUPClient5 : Evvirel.IProgressBarHolder, ICadExporter, vim.Switchback.ISwitchbackSupporter
    {
        public static SketchUPClient5 Instance { get; private set; }
        public static Export m_export;

        private readonly skAddin5 m_addin;
        private AppCadMasterClient appMaster;

        public Dispatcher dispatcher { get; private set; }
        public string m_scene_name = "untitled";
        public DateTime sceneDate = DateTime.Now;
        public Evvirel.ProgressBar exportProgress { get; set; }

        /// <summary>What the last export button press told: faces in the model, shadow info and the geo location.</summary>
        public int m_faces_count;
        public long m_shadowinfo;
        public double m_latitude, m_longitude, m_north_angle;

        public SketchUPClient5(skAddin5 addin)
        {
            m_addin = addin;
            Instance = this;
        }

        public void OnStartUP(string version_number)
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            appMaster = new AppCadMasterClient(new AppConfig("SketchUp " + version_number) { type = AppType.Sketchup, major_version = 5, minor_version = 0 }, this);
            ServiceClient.Singleton.Init(appMaster, ServiceClient.NewAppMirror);
            ServiceClient.Singleton.Begin(30, false);
        }

        public void OnOpen(string path)
        {
            m_scene_name = path;
            sceneDate = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
            appMaster?.PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = path, result = 0 });
        }

        public void OnButtonExport(int number_faces_in_model, long shadowinfo, double latitude, double longitude, double northAngle)
        {
            m_faces_count = number_faces_in_model;
            m_shadowinfo = shadowinfo;
            m_latitude = latitude;
            m_longitude = longitude;
            m_north_angle = northAngle;
            // A finished export leaves its progress bar behind; clearing it lets the next request in.
            exportProgress = null;
            appMaster?.CmdExport();
        }

        public void OnButtonLinkSettings() => appMaster?.CmdProjectLink();

        public void OnButtonIssueTracker() => appMaster?.CmdActivate();

        public void OnQuit() => ServiceClient.Singleton.End();

        /// <summary>The hub's export request: answered at once with PROTOCOL_ERROR while an export runs or
        /// when the arguments don't read; otherwise SketchUp is asked to stream the model, and the export
        /// ends (and is answered) when SketchUp calls dll_Finish.</summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = (int)amazon.lib.Result.PROTOCOL_ERROR, error_message = "Protocol conflict" }));
                return;
            }
            vim.ExportArgs args;
            try
            {
                args = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = (int)amazon.lib.Result.PROTOCOL_ERROR, error_message = e.Message }));
                return;
            }
            exportProgress = new Evvirel.ProgressBar(this, answer, progress);
            m_export = new Export(args, exportProgress);
            m_export.Init();
            Action ask = () => m_addin.RunEvent();
            if (dispatcher == null || dispatcher.CheckAccess())
                ask();
            else
                dispatcher.Invoke(DispatcherPriority.Normal, ask);
        }

        public void ExitApp(bool isOk)
        {
        }

        vim.Switchback.PlainResponse Show(object request)
        {
            m_addin.m_issueTracker?.ShowIssue(request);
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.SUPPORTED };
        }

        public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request) => Show(request);
        public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request) => Show(request);
        public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request) => Show(request);
        public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request) => Show(request);
    }
}
