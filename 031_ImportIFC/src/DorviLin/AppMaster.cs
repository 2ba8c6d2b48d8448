/*
 * Handles RPC calls for the ImportIFC app. Export, part-export and exit calls are queued onto the
 * WPF dispatcher and passed to the App's importer, which replies later through the given answer
 * callback and progress object. SetParentTransform runs on the calling thread and answers at once,
 * with an error status when it cannot be handled. CmdNight sends rpcRequestExport to appShare with
 * the main window handle, a true flag and optional project references. rpcActionNightOptions
 * decodes those references and calls CmdNight on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using amazon.lib;
using vim;
using vim.Rpc;
using vimexp;
using Evvirel;
using ImportIFC;
using System.Windows;
using ralveto;

namespace DorviLin
{
    class AppMaster : AppCadMasterClient
    {
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // BeginInvoke only queues the work, so this method returns before the export starts.
            // The importer is responsible for calling answer.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                ((App)Application.Current).importer.OnExport(from, data, answer, progress);
            }));
        }

        public void RpcRequest_PrepareExport_SetParentTransform(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var exportPrepare = Application.Current as IPrepareExportSupporter;
            // If the running Application does not implement IPrepareExportSupporter, the caller
            // still gets a reply, with status UnknownError.
            if (exportPrepare == null)
            {
                answer(SetParentTransformResponse.SerializeToBytes(new SetParentTransformResponse { Status = SetParentTransformStatus.UnknownError }));
                return;
            }

            var request = SetParentTransformRequest.Deserialize(data);
            try
            {
                var response = exportPrepare.SetParentTransform(request);
                answer(SetParentTransformResponse.SerializeToBytes(response));
            }
            catch (Exception e)
            {
                // The error is logged and sent back with the exception message, so the requester
                // learns why it failed rather than waiting with no answer.
                Log.WriteError(nameof(RpcRequest_PrepareExport_SetParentTransform), e);
                answer(SetParentTransformResponse.SerializeToBytes(
                    new SetParentTransformResponse
                    {
                        Status = SetParentTransformStatus.InvernalError,
                        Message = e.Message
                    }));
            }
        }

        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                ((App)Application.Current).importer.OnPartExport(from, data, answer, progress);
            }));
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                ((App)Application.Current).importer.OnActionExit(from, data);
            }));
        }

        public void CmdNight(List<string> projectRef = null)
        {
            SLog.Write("CmdNight");
            // The current process's main window handle is packed into the message as a 64-bit
            // value alongside a boolean set to true.
            var proc = Process.GetCurrentProcess();
            var m = new MsgArg()
            {
                asUInt64 = new MsgArgUInt64()
                {
                    val = (UInt64)proc.MainWindowHandle
                },
                asBool = new MsgArgBool()
                {
                    val = true
                }
            };
            // With null references, asStrings stays unset and the request carries no list.
            if (projectRef != null)
            {
                m.asStrings = new MsgStrings();
                m.asStrings.list = projectRef;
            }
            // The completion callback only writes a log line. Both the result code and the
            // returned data are ignored.
            rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(m), (RPC.Result res, Byte[] _data) =>
            {
                SLog.Write("CmdNight end");
            });
        }

        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                List<string> projectRef = null;
                // Null data, or a message without a string list, leaves projectRef null, so
                // CmdNight sends no references.
                if (data != null)
                {
                    var m = MsgArg.Deserialize(data);
                    if (m.asStrings != null && m.asStrings.list != null)
                    {
                        projectRef = m.asStrings.list;
                    }
                }
                CmdNight(projectRef);
            }));
        }

        /// <summary>
        /// Registers this client as type ImportIFC, version 1.0, passing null as the second base
        /// argument.
        /// </summary>
        public AppMaster() : base(new AppConfig("ImportIFC")
        {
            type = AppType.ImportIFC,
            major_version = 1,
            minor_version = 0
        }, null)
        {
        }
    }
}
