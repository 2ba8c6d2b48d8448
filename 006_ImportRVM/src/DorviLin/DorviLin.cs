/*
 * Declares two contracts: one for anything that can be cancelled, and one for an exporter that
 * takes a byte payload from an application object. The exporter also receives a reply callback and
 * a progress interface, and exposes the dispatcher it runs on.
 */
using System;
using ralveto;

namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
    
    public interface ICadExporter
    {
        System.Windows.Threading.Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
    }
}
