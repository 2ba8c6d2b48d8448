/*
 * Declares an export callback that takes the caller, the request bytes, a reply callback and a
 * progress sink.
 */
using System;
using ralveto;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace DorviLin
{
    public interface ICadExporter
    {
        void OnExport(AppCommon from, Byte[] data, Action<Byte[]> answer, ProgressAsyncInterface progress);
    }
}
