/*
 * Declares the handlers a CAD exporter exposes. Each request handler gets the sender, a raw byte
 * payload and a callback for the byte reply, and export also gets a progress interface.
 */
using System;
using System.Windows.Threading;
using ralveto;

namespace DorviLin
{
    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
        void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnIsUnsavedChanges(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnCheckCurrentView(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer);
        /// <summary>
        /// Unlike the handlers above, this takes typed BCF settings directly and has no answer
        /// callback.
        /// </summary>
        void OpBcfSettings(float bcfSectionBoxSizeMultiplicator, bool isUseCameraPosiontFromBcfEnabled);
    }
}
