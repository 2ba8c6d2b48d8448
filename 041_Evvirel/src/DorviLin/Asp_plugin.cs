/*
 * Declares the contracts between the CAD plugin and its export pipeline. ICadExporter takes
 * requests as a calling application, a byte payload and an answer callback for the reply bytes,
 * and an export request also gets an async progress channel. IProgressBarHolder owns the active
 * ProgressBar, and NigtExportArg bundles the four arguments of one OnExport call.
 */
using amazon.lib;
using System;
using System.Windows.Threading;
using ralveto;
using vim;


namespace DorviLin
{
    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
        void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}


namespace Evvirel
{
    public interface IProgressBarHolder
    {
        /// <summary>
        /// ProgressBar.End sets this to null before it calls ExitApp, so the holder has no progress
        /// bar once an export has answered.
        /// </summary>
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }


    public delegate void LayerCreatingDel();


    internal struct NigtExportArg
    {
        public DorviLin.AppCommon from;
        public byte[] data;
        public Action<byte[]> answer;
        public ProgressAsyncInterface progress;
    }


    public interface IProgressBar
    {
        int Maximum { get; set; }
        bool isCanceled { get; set; }
        /// <summary>
        /// In ProgressBar this returns true when cancellation has been requested, so callers stop
        /// on true.
        /// </summary>
        bool PerformStep(string message);
        string GetInfo();
        void SetInfo(string prevMessage, bool forceUpdate);

        void updateCommitSceneMsg(float arg1, string arg2);
    }

    internal enum CadFamily
    {
        AutoCAD,
        Civil3D,
        Plant3D,
        Architecture,
        MEP,
        Fabrication,
        AdvanceSteel,
    }
}
