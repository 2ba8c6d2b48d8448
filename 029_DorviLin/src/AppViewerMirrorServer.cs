/*
 * Server-side mirror of a viewer app: it keeps the viewer's window handle, its open project and
 * its GUI-ready flag, updated from messages the mirror sends and from RPCs, and replays the handle
 * and project to each newly replicated app. The import and scheduler-settings RPCs launch a CAD
 * importer and poll until it reports an active document. They then either ask the service GUI to
 * export into the viewer's open project or send the CAD app an action. The other RPCs launch the
 * service GUI and relay its reply, and every result goes back through the answer callback, usually
 * from a later callback.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using vim;
using static ralveto.Utils;

namespace DorviLin
{
    // Mirror of AppViewer - mirror app - the server side of AppViewer
    public class AppViewerMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// Window handle last reported by a HWND message; it stays 0 until then, and OnReplicated
        /// sends it even while it is 0.
        /// </summary>
        public ulong hwnd;
        /// <summary>
        /// Null while no project is open; a ProjectClosed message resets it to null, and the import
        /// and scheduler flows answer "Viewer close project" when they find it null at the moment
        /// they need it.
        /// </summary>
        public ralveto.ProjectReference projectReference;
        public string projectTitle;
        /// <summary>
        /// Set by ProjectOpened and by rpcOnPositioning, and reset to 0 on ProjectClosed;
        /// rpcOnPositioning changes it without raising any event.
        /// </summary>
        public int projectPositioning;
        public bool isGuiReady = false;
        /// <summary>
        /// Raised on every rpcOnGuiReady call with the new value, even when the value did not
        /// change.
        /// </summary>
        public Action<bool> OnGuiReadyChaged;
        /// <summary>
        /// Raised for both open and close, since ProjectClosed also goes through onProjectOpen;
        /// handlers must check projectReference to tell the two apart.
        /// </summary>
        public Action OnProjectOpenned;

        public AppViewerMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }

        /// <summary>
        /// Converts the wire ProjectRef into a ProjectReference and stores title and positioning; a
        /// null projectRef, passed with a null title and 0 for ProjectClosed, clears the project.
        /// </summary>
        void onProjectOpen(ProjectRef projectRef, string projectTitle, int projectPositioning)
        {
            this.projectReference = projectRef != null ? new ralveto.ProjectReference(projectRef.bucketName, projectRef.filePath) : null;
            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;
            OnProjectOpenned?.Invoke();
        }

        /// <summary>
        /// Brings a newly replicated app up to date after the base replication: HWND always goes
        /// first, and ProjectOpened follows only while a project is open, so a replica joining with
        /// no project gets no project message at all.
        /// </summary>
        public override void OnReplicated(AppServer to)
        {
            base.OnReplicated(to);
            Post(MsgViewer.SerializeToBytes(new MsgViewer { code = MsgViewer.Code.HWND, hwnd = hwnd }), to: to);
            if (projectReference != null)
            {
                Post(MsgViewer.SerializeToBytes(new MsgViewer { code = MsgViewer.Code.ProjectOpened, projectRef = new ProjectRef() { bucketName = projectReference.BucketName, filePath = projectReference.FilePath },
                    projectTitle = this.projectTitle, projectPositioning = projectPositioning }), to: to);
            }
        }
        
        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            projectPositioning = MsgArg.Deserialize(data).asInt.val;
        }

        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            isGuiReady = MsgArg.Deserialize(data).asBool.val;
            OnGuiReadyChaged?.Invoke(isGuiReady);
        }

        /// <summary>
        /// Runs the base handling first, then treats only messages whose low six type bits are zero
        /// as MsgViewer payloads from the mirror; other types are left to the base class.
        /// </summary>
        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            if ((msg.type & 0x3F) == 0) // from the mirror
            {
                try
                {
                    // A payload that fails to deserialize is logged and dropped, so the exception
                    // does not leave OnInputMsg; codes other than the three below are ignored.
                    MsgViewer msgViewer = MsgViewer.Deserialize(msg.buf);
                    switch (msgViewer.code)
                    {
                        case MsgViewer.Code.ProjectOpened:
                            onProjectOpen(msgViewer.projectRef, msgViewer.projectTitle, msgViewer.projectPositioning);
                            break;
                        case MsgViewer.Code.ProjectClosed:
                            onProjectOpen(null, null, 0);
                            break;
                        case MsgViewer.Code.HWND:
                            hwnd = msgViewer.hwnd;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write($"{ex}");
                }
            }
        }
        /// <summary>
        /// Packs a Result as its integer value in asInt plus an optional text in asString; for
        /// example Result.BadArgument with "Unknown import type" gives a MsgArg carrying that
        /// message in asString and the enum's value in asInt.
        /// </summary>
        byte[] resInfoToMsgArg(Result status, string info = null)
        {
            MsgArg arg = new MsgArg { asInt = new MsgArgInt { val = (int)status }, asString = info };
            return MsgArg.SerializeToBytes(arg);
        }
        /// <summary>
        /// Imports the file named in asString into the viewer's open project. It maps the file name
        /// to an importer id and fails early with BadArgument when that id or the location from
        /// RegGetCadLocation is empty. It then launches the importer, waits for its document and
        /// has the service GUI run rpcRequestExport.
        /// </summary>
        public void rpcRequestImport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var importFilePath = MsgArg.Deserialize(data).asString;
            var cadId = ralveto.Utils.GetImporterIdByFileName(importFilePath);
            if (string.IsNullOrEmpty(cadId))
            {
                answer(resInfoToMsgArg(Result.BadArgument, $"Unknown import type"));
                return;
            }
            string filePath = ralveto.Utils.RegGetCadLocation(cadId);
            if (string.IsNullOrEmpty(filePath))
            {
                answer(resInfoToMsgArg(Result.BadArgument, $"Location {cadId} not found"));
                return;
            }

            // Shared by the nested checkOpen closures below, so each retry increments the same
            // counter: checks made while it is 0 to 59 reschedule, and the 61st check that still
            // finds no active document answers "Error loading".
            int countWait = 0;
            // Importers running as a console plugin are started from a ProcessStartInfo with no
            // window and no shell; every other importer goes through the LaunchCad overload below
            // that takes the path and arguments separately.
            if (vim.HostApp.IsPluginRunningAsConsole(ralveto.Utils.GetImporterAppIdByFileName(importFilePath)))
            {
                // The import file path, passed through ProcessArguments.Quote, is the process's
                // only argument.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = ProcessArguments.Quote(importFilePath),
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                ServiceServer.Singleton.appShare.LaunchCad(processStartInfo, false, (appCad) =>
                {
                    // A null app means the launch failed; the request ends with BadArgument naming
                    // the importer id.
                    if (appCad == null)
                    {
                        answer(resInfoToMsgArg(Result.BadArgument, $"Error launch importer {cadId}"));
                        return;
                    }

                    // Polls until the CAD mirror reports a non-empty documentActive, rescheduling
                    // itself through MainThreadActions with a 1.0 delay per retry.
                    void checkOpen(AppCadMirrorServer appCad)
                    {
                        if (string.IsNullOrEmpty(appCad.documentActive))
                        {
                            if (countWait++ < 60)
                            {
                                MainThreadActions.Add(1.0, () => checkOpen(appCad));
                                return;
                            }
                            answer(resInfoToMsgArg(Result.BadArgument, $"Error loading {importFilePath}"));
                            return;
                        }

                        // The service GUI is launched only after the document is open, and
                        // projectReference is checked inside its callback, so a project the viewer
                        // closed during the wait still ends the request.
                        ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
                        {
                            if (appGUI == null)
                            {
                                answer(resInfoToMsgArg(Result.BadArgument, $"Error launch BribeRo"));
                                return;
                            }
                            if (projectReference == null)
                            {
                                answer(resInfoToMsgArg(Result.BadArgument, $"Viewer close project"));
                                return;
                            }

                            // Request for the GUI's rpcRequestExport: mode 0 and not silent per
                            // the inline notes, the CAD app's PeerID in asInt, and the project
                            // bucket (empty string when null) followed by its file path.
                            MsgArg msgArgRPC = new MsgArg
                            {
                                asUInt64 = new MsgArgUInt64 { val = 0 }, // 0 CadOpen , 1 ViewerOpen
                                asBool = new MsgArgBool { val = false }, // isSilent
                                asInt = new MsgArgInt { val = appCad.PeerID },
                                asStrings = new MsgStrings
                                {
                                    list = new List<string> { projectReference.BucketName??"", projectReference.FilePath }
                                }
                            };

                            // Maps the GUI's reply: asUInt64 equal to 1 gives NotFound, otherwise
                            // an asInt other than -1 gives Success; null data, an asInt of -1 or a
                            // reply with neither gives BadArgument. For example a reply holding
                            // only asInt = 7 answers Success.
                            appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(msgArgRPC), (res, _data) =>
                            {
                                if (_data != null)
                                {
                                    MsgArg arg = MsgArg.Deserialize(_data);
                                    if (arg.asUInt64 != null && arg.asUInt64.val == 1)
                                    {
                                        answer(resInfoToMsgArg(Result.NotFound));
                                        return;
                                    }
                                    else if (arg.asInt != null && arg.asInt.val != -1)
                                    {
                                        answer(resInfoToMsgArg(Result.Success));
                                        return;
                                    }
                                }
                                answer(resInfoToMsgArg(Result.BadArgument));
                            });
                        });
                    }

                    checkOpen(appCad as AppCadMirrorServer);
                });
                // Stops here so the console path does not also fall through to the second launch
                // below.
                return;
            }
            // Non-console importers: the same wait, GUI launch and export request as the branch
            // above, with identical answers on each path.
            ServiceServer.Singleton.appShare.LaunchCad(filePath, ProcessArguments.Quote(importFilePath), null, false, (appCad) =>
            {
                if (appCad == null)
                {
                    answer(resInfoToMsgArg(Result.BadArgument, $"Error launch importer {cadId}"));
                    return;
                }

                void checkOpen(AppCadMirrorServer appCad)
                {
                    if (string.IsNullOrEmpty(appCad.documentActive))
                    {
                        if (countWait++ < 60)
                        {
                            MainThreadActions.Add(1.0, () => checkOpen(appCad));
                            return;
                        }
                        answer(resInfoToMsgArg(Result.BadArgument, $"Error loading {importFilePath}"));
                        return;
                    }

                    ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
                    {
                        if (appGUI == null)
                        {
                            answer(resInfoToMsgArg(Result.BadArgument, $"Error launch BribeRo"));
                            return;
                        }
                        if (projectReference == null)
                        {
                            answer(resInfoToMsgArg(Result.BadArgument, $"Viewer close project"));
                            return;
                        }

                        MsgArg msgArgRPC = new MsgArg
                        {
                            asUInt64 = new MsgArgUInt64 { val = 0 }, // 0 CadOpen , 1 ViewerOpen
                            asBool = new MsgArgBool { val = false }, // isSilent
                            asInt = new MsgArgInt { val = appCad.PeerID },
                            asStrings = new MsgStrings
                            {
                                list = new List<string> { projectReference.BucketName ?? "", projectReference.FilePath }
                            }
                        };

                        appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(msgArgRPC), (res, _data) =>
                        {
                            if (_data != null)
                            {
                                MsgArg arg = MsgArg.Deserialize(_data);
                                if (arg.asUInt64 != null && arg.asUInt64.val == 1)
                                {
                                    answer(resInfoToMsgArg(Result.NotFound));
                                    return;
                                }
                                else if (arg.asInt != null && arg.asInt.val != -1)
                                {
                                    answer(resInfoToMsgArg(Result.Success));
                                    return;
                                }
                            }
                            answer(resInfoToMsgArg(Result.BadArgument));
                        });
                    });
                }


                checkOpen(appCad as AppCadMirrorServer);
            });
        }

        /// <summary>
        /// Forwards the caller's bytes unchanged to the service GUI's RpcRequest_Import_MultiImport
        /// and relays its reply bytes as they come back. When the GUI cannot be launched or no data
        /// was given, the answer is a vim.Rpc.Response with Failed status, a different format from
        /// the MsgArg answers of rpcRequestImport; data is checked only after the GUI launch.
        /// </summary>
        public void RpcRequest_Import_MultiImport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null || data == null)
                {
                    answer.Invoke(vim.Rpc.Response.SerializeToBytes(new vim.Rpc.Response()
                    {
                        Status = vim.Rpc.ResultStatus.Failed
                    }));
                    return;
                }
                appGUI.rpc.request("RpcRequest_Import_MultiImport", data, (res, response) =>
                {
                    answer.Invoke(response);
                });
            });
        }

        /// <summary>
        /// Same relay as RpcRequest_Import_MultiImport, sent to the GUI's
        /// RpcRequest_Import_MultiScheduling handler, with the same Failed response when the GUI or
        /// data is missing.
        /// </summary>
        public void RpcRequest_Import_MultiScheduling(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null || data == null)
                {
                    answer.Invoke(vim.Rpc.Response.SerializeToBytes(new vim.Rpc.Response()
                    {
                        Status = vim.Rpc.ResultStatus.Failed
                    }));
                    return;
                }
                appGUI.rpc.request("RpcRequest_Import_MultiScheduling", data, (res, response) =>
                {
                    answer.Invoke(response);
                });
            });
        }

        /// <summary>
        /// Opens the file from the first string in the CAD app named by the second and, once its
        /// document is active, sends that app rpcActionNightOptions with the viewer's project. It
        /// always uses the path-and-arguments LaunchCad, with no console branch and no service GUI.
        /// </summary>
        public void rpcRequestExportSchedulerSettings(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var dataArr = MsgArg.Deserialize(data).asStrings?.list;
            // Fewer than two strings, or no asStrings at all, answers BadData; entries after the
            // second are ignored.
            if (dataArr == null || dataArr.Count < 2) // lets check for the only first 2 must be strictly present
            {
                answer(resInfoToMsgArg(Result.BadData, $"Expected asStrings {{filePath, cadId}}"));
                return;
            }
            var importFilePath = dataArr[0];
            var cadId = dataArr[1];
            string filePath = ralveto.Utils.RegGetCadLocation(cadId);
            if (string.IsNullOrEmpty(filePath))
            {
                answer(resInfoToMsgArg(Result.BadArgument, $"Location {cadId} not found"));
                return;
            }

            // Same retry budget as rpcRequestImport: 60 rescheduled checks before "Error loading".
            int countWait = 0;

            ServiceServer.Singleton.appShare.LaunchCad(filePath, ProcessArguments.Quote(importFilePath), null, false, (appCad) =>
            {
                if (appCad == null)
                {
                    answer(resInfoToMsgArg(Result.BadArgument, $"Error launch importer {cadId}"));
                    return;
                }

                void checkOpen(AppCadMirrorServer appCad)
                {
                    if (string.IsNullOrEmpty(appCad.documentActive))
                    {
                        if (countWait++ < 60)
                        {
                            MainThreadActions.Add(1.0, () => checkOpen(appCad));
                            return;
                        }
                        answer(resInfoToMsgArg(Result.BadArgument, $"Error loading {importFilePath}"));
                        return;
                    }

                    // Checked only after the document is open, so a project closed during the wait
                    // still ends the request.
                    if (projectReference == null)
                    {
                        answer(resInfoToMsgArg(Result.BadArgument, $"Viewer close project"));
                        return;
                    }

                    MsgArg msgArgRPC = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = 0 }, // 0 CadOpen , 1 ViewerOpen
                        asBool = new MsgArgBool { val = false }, // isSilent
                        asInt = new MsgArgInt { val = appCad.PeerID },
                        asStrings = new MsgStrings
                        {
                            list = new List<string> { projectReference.BucketName ?? "", projectReference.FilePath }
                        }
                    };

                    // Sent as an action, not a request, so Success is answered right after
                    // sending, with no reply from the CAD app.
                    appCad.rpc.action("rpcActionNightOptions", MsgArg.SerializeToBytes(msgArgRPC), null, false);
                    answer(resInfoToMsgArg(Result.Success));
                }


                checkOpen(appCad as AppCadMirrorServer);
            });
        }

        /// <summary>
        /// Lets the first rpcRequestUploaderStart call start without the debug delay; later calls
        /// can be delayed.
        /// </summary>
        bool uploaderFirstEntry = true;
        public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // With the debug flag set, blocks the calling thread for DbgCloudDelaySec seconds,
            // times 1000 for Thread.Sleep milliseconds: a value of 5 sleeps 5000 ms before the GUI
            // launch.
            if (!uploaderFirstEntry && ralveto.Utils.Debug.GetFlag(ralveto.Utils.Debug.RegistryFlag.DebugPointCloudUploader, false))
            {
                int dbgCloudDelaySec = ralveto.Utils.Debug.GetValue(ralveto.Utils.Debug.RegistryValue.DbgCloudDelaySec);
                using (ralveto.Utils.LogStopwatch.New($"Dbg: wait for {dbgCloudDelaySec} sec before starting uploader..."))
                    Thread.Sleep(dbgCloudDelaySec * 1000);
            }
            uploaderFirstEntry = false;

            // Answers -1 when the service GUI cannot be launched, otherwise the GUI's PeerID, sent
            // from an action queued on MainThreadActions rather than from the launch callback.
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(MsgArg.SerializeToBytes(new MsgArg
                    {
                        asInt = new MsgArgInt { val = -1 }
                    }));
                    return;
                }
                MainThreadActions.Add(() =>
                {
                    answer(MsgArg.SerializeToBytes(new MsgArg
                    {
                        asInt = new MsgArgInt { val = appGUI.PeerID }
                    }));
                });
            });
        }

        /// <summary>
        /// Asks the service GUI for a switchback link, forwarding only the integer from asInt in a
        /// fresh MsgArg; a missing GUI, null bytes or no asInt answer null, and the GUI's reply
        /// bytes are passed back unchanged, null included.
        /// </summary>
        public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] bytes, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null || bytes == null)
                {
                    answer(null);
                    return;
                }
                var args = MsgArg.Deserialize(bytes);
                if (args?.asInt == null)
                {
                    answer(null);
                    return;
                }
                appGUI.rpc.request("rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg
                {
                    asInt = new MsgArgInt { val = args.asInt.val}
                }), (res, _data) =>
                {
                    answer(_data);
                });
            });
        }
    }
}
