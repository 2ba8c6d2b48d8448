/*
 * Declares an exporter that exposes a Dispatcher and handles export requests, replying through a
 * callback.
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
    }
}
