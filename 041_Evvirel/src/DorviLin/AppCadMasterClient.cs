/*
 * Links a CAD host process, through a master service reached over RPC, to a viewer app and a
 * preview-generator app. Markers, issue requests and transform queries go straight to the linked
 * viewer when it is connected and has a known project. Otherwise one item is held, the viewer is
 * requested, and the held item is delivered once the viewer reports its project or a ready GUI.
 * Preview tasks are queued under their own lock and flushed once a generator app is linked. User
 * commands pass through tryCmdExec and the isCmdBusy flag, incoming RPC handlers use the
 * isRpcActive flag, and a registry lookup resolves the CAD id at construction.
 */
using amazon.lib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ralveto;
using vim;
using vim.Switchback;
using static ralveto.Utils;
using WinForms = System.Windows.Forms;

namespace DorviLin
{
    /// <summary>
    /// The viewer-link state (linkedViewer, linkedProjectRef, linkedViewerWaitLoading,
    /// linkedWaitMarker, cachedRequest) is changed under lock(this), which setRpcActive also uses.
    /// The preview state uses the separate previewLock, so preview traffic never waits on the
    /// viewer link.
    /// </summary>
    public class AppCadMasterClient : AppMasterClient,
        ISwitchbackReceiver,
        ITransformProviderReceiver
    {
        /// <summary>
        /// When this is null or empty, ActivateViewer, PostMarker, SendGetTransformRequest and
        /// SendToIssueRequest return at once. A change of value made through onDocumentActive drops
        /// the current viewer link.
        /// </summary>
        public string documentActive; // дуб
        /// <summary>
        /// Replaced only together with documentActive, and only when the document name actually
        /// changes. OnConnected sends it back out with the DocumentActive broadcast.
        /// </summary>
        public string modelActive; // модель (в авторде основное дерево)

        /// <summary>
        /// Needed, together with a connected linkedViewer, before anything is sent straight to the
        /// viewer. onViewerChangeProject compares its bucketName and filePath with a viewer's new
        /// project to decide whether that viewer should be adopted.
        /// </summary>
        ProjectRef linkedProjectRef; // текущий проект
        /// <summary>
        /// Handed to every convertToWorld callback when a marker is delivered, and returned as is
        /// by rpcRequestPositioning.
        /// </summary>
        int linkedProjectPositioning;
        /// <summary>
        /// While true, the ProjectPositioning setter drops new values. Every assignment in this
        /// class sets it to false, each time the link is reset.
        /// </summary>
        bool onlyUserPositioning;

        /// <summary>
        /// Optional exporter given to the constructor. AppInstance falls back to the static markers
        /// instance when this is null.
        /// </summary>
        public ICadExporter CadExporter { get; }

        /// <summary>
        /// The setter applies the onlyUserPositioning veto. CheckActiveViewer writes the backing
        /// field directly, so that path is not vetoed.
        /// </summary>
        public int ProjectPositioning
        {
            get { return linkedProjectPositioning; }
            set
            {
                // With user positioning locked, the incoming value is only logged and the stored
                // positioning stays as it was.
                if (onlyUserPositioning)
                {
                    SLog.Write("Ignore set positioning to: {0}", value);
                }
                else
                {
                    linkedProjectPositioning = value;
                    SLog.Write("Set current positioning to: {0}", value);
                }
            }
        }

        /// <summary>
        /// Set to true from the moment a viewer is requested until it reports both a project and a
        /// ready GUI. While it is set, PostMarker keeps only the first waiting marker, and
        /// ActivateViewer sends no second request as long as the pending viewer is still connected.
        /// </summary>
        bool linkedViewerWaitLoading; // linkedViewer присоединен, но еще не прогружен
        AppViewerMirrorClient _linkedViewer; // текущий вьювер
        /// <summary>
        /// The setter moves the OnGuiReadyChaged subscription from the old viewer to the new one.
        /// Only the current viewer can therefore trigger delivery of a waiting marker.
        /// </summary>
        public AppViewerMirrorClient linkedViewer
        {
            get { return _linkedViewer; }
            private set
            {
                // Assigning the same instance again returns here, so the handler is never attached
                // twice to one viewer.
                if (_linkedViewer == value)
                    return;
                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged -= OnViewerGuiReadyChaged;
                _linkedViewer = value;
                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged += OnViewerGuiReadyChaged;
            }
        }

        /// <summary>
        /// The single marker waiting for a viewer, and its conversion callback in the next field.
        /// The callback runs at delivery time with the positioning current at that moment, not the
        /// one current when the marker was posted.
        /// </summary>
        SMarkerApi linkedWaitMarker;
        Action<SMarker, int> linkedWaitConvertToWorld;

        /// <summary>
        /// Called when the linked viewer's GUI readiness changes. Only the change to ready matters:
        /// the waiting marker is taken and the field is cleared before PostMarker, so the same
        /// marker cannot be delivered twice.
        /// </summary>
        private void OnViewerGuiReadyChaged(bool ready)
        {
            if (ready)
            {
                if (linkedWaitMarker != null)
                {
                    var waitMarker = linkedWaitMarker;
                    linkedWaitMarker = null;
                    PostMarker(waitMarker, linkedWaitConvertToWorld);
                }
            }
        }

        /// <summary>
        /// Handles three cases. If our viewer reports a project while we wait, its project and
        /// positioning are adopted. If our viewer reports a project while we are not waiting, it
        /// has left our project and the link is dropped. If a different viewer opens the project
        /// with the same bucketName and filePath as ours, it becomes the linked viewer.
        /// </summary>
        public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning)
        {
            // вьювер проекта изменился, если не наш то больше не существует и его надо стереть тогда
            SMarkerApi waitMarker = null;
            var waitActivateViewer = false;
            lock (this)
            {
                if (linkedViewer == viewer)
                {
                    if (linkedViewerWaitLoading)
                    {
                        // Это уже после первой активации, в состоянии ожидания загрузки
                        linkedViewerWaitLoading = false;
                        linkedProjectRef = projectRef;
                        // Assigned through the setter, so an active onlyUserPositioning still
                        // keeps the user's value.
                        ProjectPositioning = projectPositioning;
                        // If the GUI is not ready yet, the marker stays stored, and
                        // OnViewerGuiReadyChaged delivers it when the viewer turns ready.
                        if (viewer.isGuiReady)
                        {
                            waitMarker = linkedWaitMarker;
                            linkedWaitMarker = null;
                        }
                        // True whenever no marker was taken, including when a marker is left
                        // waiting for the GUI. ActivateViewer then finds a connected viewer with a
                        // project and only sends rpcActivateMarkers.
                        waitActivateViewer = waitMarker == null;
                    }
                    else
                    {
                        // Токущий вьювер перешел в другой проект, снимаем критерии для него
                        linkedViewer = null;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
                else if ((projectRef != null) &&
                        (linkedProjectRef != null) &&
                        string.Equals(projectRef.bucketName, linkedProjectRef.bucketName) &&
                        string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                {
                    // Текущий не вьювер, но перешел в наш проект, смотрим новый, как текущий
                    linkedViewer = viewer;
                    // The adopted viewer already has our project open, so there is nothing to wait
                    // for, and any marker still waiting for an earlier viewer is dropped.
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                }
            }

            // Both steps run after the lock is released. A taken marker has priority over a plain
            // activation, because PostMarker also brings the viewer window to the front.
            if (waitMarker != null)
            {
                PostMarker(waitMarker, linkedWaitConvertToWorld);
            }
            else
            if (waitActivateViewer)
            {
                // Если вдруг у нас теперь вьюверная версия - нужно взять окно наружу
                ActivateViewer();
            }
        }

        /// <summary>
        /// Remote command that clears the whole viewer link, including the user-positioning lock.
        /// The payload is not read.
        /// </summary>
        public void rpcActionClearLink(AppCommon from, byte[] data)
        {
            lock (this)
            {
                linkedViewer = null;
                linkedProjectRef = null;
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
                onlyUserPositioning = false;
            }
        }

        /// <summary>
        /// Acts only when the document name differs by ordinal comparison. Example: switching from
        /// a.dwg to b.dwg clears the link, while announcing a.dwg again keeps both the link and the
        /// old modelActive.
        /// </summary>
        void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            if (!string.Equals(this.documentActive, documentActive))
            {
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                lock (this)
                {
                    linkedViewer = null;
                    linkedProjectRef = null;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                    onlyUserPositioning = false;
                }
            }
        }

        /// <summary>
        /// Replies with the current field value, serialized as a MsgArgInt. The request payload is
        /// not read.
        /// </summary>
        public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var res = new MsgArgInt() { val = linkedProjectPositioning };
            answer.Invoke(MsgArgInt.SerializeToBytes(res));
        }

        /// <summary>
        /// The latest issue request waiting for a viewer. When the viewer arrives, it is sent in
        /// preference to linkedWaitMarker, and while it is set rpcRequestLinkViewer is sent with
        /// its bool flag false.
        /// </summary>
        ToIssue_Request cachedRequest;

        /// <summary>
        /// Either re-activates a viewer that is already linked, or asks the master to link one and
        /// finishes the handshake in the RPC callback. Returns without doing anything when the
        /// service is disconnected, the master has no shared app, or no document is active.
        /// </summary>
        public void ActivateViewer(bool showCurrentIssue = true)
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (String.IsNullOrEmpty(documentActive))
                return;

            lock (this)
            {
                // A pending request whose viewer is still connected is left alone. Any other
                // pending state is stale, so it is cleared and a new request can go out below.
                if (linkedViewerWaitLoading)
                {
                    if (linkedViewer?.IsConnected ?? false)
                        return;
                    linkedViewerWaitLoading = false;
                }

                // A ready viewer only needs rpcActivateMarkers, with our PeerID and the
                // showCurrentIssue flag, followed by moving its window to the front.
                if ((linkedViewer != null) && linkedViewer.IsConnected && (linkedProjectRef != null))
                {
                    var msgArg = new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = PeerID },
                        asBool = new MsgArgBool() { val = showCurrentIssue },
                    };
                    linkedViewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(msgArg), linkedViewer);
                    AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
                }
                else
                {
                    // The old link is discarded and the waiting flag is raised before the request,
                    // so that concurrent PostMarker calls store their markers instead of sending
                    // them.
                    linkedViewer = null;
                    linkedViewerWaitLoading = true;

                    var proc = Process.GetCurrentProcess();
                    ServiceClient.Singleton.appMaster.rpc.request(
                        ServiceClient.Singleton.appMaster.appShare,
                        "rpcRequestLinkViewer", MsgArg.SerializeToBytes(
                            new MsgArg()
                            {
                                asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle },
                                asBool = new MsgArgBool() { val = cachedRequest == null },
                            }),
                        (RPC.Result res, byte[] _data) =>
                        {
                            if (_data != null)
                            {
                                // The reply holds the viewer's peer id, and a negative value means
                                // no viewer was linked.
                                var viwerPeerId = MsgArg.Deserialize(_data).asInt.val;
                                if (viwerPeerId >= 0)
                                {
                                    var app = ServiceClient.Singleton.GetApp(viwerPeerId) as AppViewerMirrorClient;
                                    if (app != null)
                                    {
                                        SMarkerApi waitMarker = null;
                                        ToIssue_Request waitRequest = null;

                                        // Polls once per second on the callback thread until the
                                        // viewer has a project and a ready GUI. The counter starts
                                        // at 30 and the break only fires after it goes below zero,
                                        // so at most 32 sleeps (about 32 seconds) pass before it
                                        // goes on regardless.
                                        for (var i = 30; !app.isGuiReady || (app.projectRef == null); i--)
                                        {
                                            Thread.Sleep(1000);    // на тайнауте все равно пойдет
                                            if (i < 0)
                                            {
                                                break;
                                            }
                                        }

                                        lock (this)
                                        {
                                            linkedViewer = app;
                                            linkedProjectRef = app.projectRef;
                                            ProjectPositioning = app.projectPositioning;
                                            // If the project or the GUI is still missing after the
                                            // poll, the flag stays set, and onViewerChangeProject
                                            // or OnViewerGuiReadyChaged completes delivery later.
                                            linkedViewerWaitLoading = (linkedProjectRef == null) || !app.isGuiReady;
                                            if (!linkedViewerWaitLoading)
                                            {
                                                // A cached issue request wins over a waiting marker.
                                                // In that case the marker stays stored and is not
                                                // sent now.
                                                if (cachedRequest != null)
                                                {
                                                    waitRequest = cachedRequest;
                                                    cachedRequest = null;
                                                }
                                                else
                                                if (linkedWaitMarker != null)
                                                {
                                                    waitMarker = linkedWaitMarker;
                                                    linkedWaitMarker = null;
                                                }
                                            }
                                        }

                                        if (waitRequest != null)
                                        {
                                            SendToIssueRequest(waitRequest);
                                        }
                                        else
                                        if (waitMarker != null)
                                        {
                                            PostMarker(waitMarker, linkedWaitConvertToWorld);
                                        }
                                    }
                                    else
                                    {
                                        // Each failure path below clears the waiting flag, so that
                                        // the next ActivateViewer sends a fresh request instead of
                                        // treating one as still pending.
                                        linkedViewerWaitLoading = false;
                                    }
                                }
                                else
                                {
                                    linkedViewerWaitLoading = false;
                                }
                            }
                            else
                            {
                                linkedViewerWaitLoading = false;
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Adopts the viewer whose peer id came back from an export, clash or project-link reply,
        /// then registers this CAD with that viewer over the switchback channel and ignores the
        /// reply. A negative id, or an app that is not a viewer mirror, leaves the link unchanged.
        /// </summary>
        public void CheckActiveViewer(int peerId)
        {
            if (peerId < 0)
                return;
            var app = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
            if (app == null)
                return;
            lock (this)
            {
                linkedViewer = app;
                linkedProjectRef = app.projectRef;
                // Written directly to the field rather than through ProjectPositioning, so the
                // onlyUserPositioning veto does not apply here.
                linkedProjectPositioning = app.projectPositioning;
                // Only a missing project counts as still loading here. GUI readiness is not
                // checked, unlike in ActivateViewer.
                linkedViewerWaitLoading = linkedProjectRef == null;
                SLog.Write("Set current positioning (after export) to: {0}", linkedProjectPositioning);
                var rpcViewer = app.rpc;
                rpcViewer.request(
                    "RpcRequest_ViewerSwitchback_RegisterCad",
                    RegisterCad_Request.SerializeToBytes(new RegisterCad_Request() { PeerId = PeerID }),
                    (result, data) => { });
            }
        }

        #region for markerApplication & marker list

        /// <summary>
        /// Sends a marker straight to a linked, connected viewer with a known project. Otherwise it
        /// stores the marker and starts or waits for viewer activation. A null marker and the same
        /// service and document checks as ActivateViewer all return early.
        /// </summary>
        public void PostMarker(SMarkerApi marker, Action<SMarker, int> convertToWorld)
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (marker == null)
                return;
            if (String.IsNullOrEmpty(documentActive))
                return;

            if ((linkedViewer != null) && linkedViewer.IsConnected && (linkedProjectRef != null))
            {
                // the viewer active, can transmit or delay
                if ((convertToWorld != null) && (marker.marker != null))
                {
                    // The callback receives marker.marker and the current positioning before
                    // serialization, so any change it makes in place is what the viewer receives.
                    convertToWorld.Invoke(marker.marker, linkedProjectPositioning);
                }
                linkedViewer.rpc.action("rpcMarker", SMarkerApi.SerializeToBytes(marker), linkedViewer);
                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
            }
            else
            {
                // no active viewer exists, activate and wait
                lock (this)
                {
                    // With no request pending, activation starts first and the marker is stored
                    // afterwards. The monitor is reentrant, so ActivateViewer can take lock(this)
                    // again here, and it raises the waiting flag before the marker lands.
                    if (!linkedViewerWaitLoading)
                    {
                        ActivateViewer();
                        linkedWaitMarker = marker; // only last marker used
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                    else if (linkedWaitMarker == null)
                    {
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
            }
        }

        /// <summary>
        /// With a ready viewer, sends the serialized item through RpcGetTransform and passes the
        /// raw reply bytes, unchanged, to answer. Otherwise it only starts viewer activation when
        /// none is pending, and the item is not stored.
        /// </summary>
        public void SendGetTransformRequest(vim.SearchProto.SelectionStorageItemLIIL liil, Action<byte[]> answer)
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (String.IsNullOrEmpty(documentActive))
                return;

            if ((linkedViewer != null) && linkedViewer.IsConnected && (linkedProjectRef != null))
            {
                // the viewer active, can transmit or delay
                linkedViewer.rpc.request(linkedViewer, "RpcGetTransform",
                    vim.SearchProto.SelectionStorageItemLIIL.SerializeToBytes(liil),
                    (result, data) =>
                    {
                        answer.Invoke(data);
                    });
            }
            else
            {
                // no active viewer exists, activate and wait
                lock (this)
                {
                    if (!linkedViewerWaitLoading)
                    {
                        ActivateViewer();
                    }
                    else
                    {
                        if (linkedWaitMarker == null)
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the issue request straight to a ready viewer and focuses its window. Otherwise it
        /// caches the request and activates the viewer with showCurrentIssue set to false.
        /// </summary>
        public void SendToIssueRequest(ToIssue_Request request)
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;
            if (request == null)
                return;
            if (String.IsNullOrEmpty(documentActive))
                return;

            if ((linkedViewer != null) && linkedViewer.IsConnected && (linkedProjectRef != null))
            {
                // the viewer active, can transmit or delay
                linkedViewer.rpc.action("RpcRequest_ViewerSwitchback_ToIssue",
                    ToIssue_Request.SerializeToBytes(request), linkedViewer);
                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
            }
            else
            {
                // no active viewer exists, activate and wait
                lock (this)
                {
                    // Cached even while a request is already pending, so a later call replaces an
                    // earlier one, and only the newest is sent once ActivateViewer's callback
                    // finds the viewer ready.
                    cachedRequest = request;
                    if (!linkedViewerWaitLoading)
                    {
                        ActivateViewer(false);
                    }
                }
            }
        }

        #endregion

        #region previewGenerator

        /// <summary>
        /// A preview job whose RPC arguments are serialized once in the subclass constructor. Do
        /// sends them to the generator as a one-way action, so no reply is expected.
        /// </summary>
        private abstract class BasePreviewGeneratorTask
        {
            protected abstract string RpcCommandName { get; }

            protected byte[] SerializedParams;

            public void Do(AppMirrorClient previewGenApp)
            {
                previewGenApp.rpc.action(RpcCommandName, SerializedParams, previewGenApp);
            }
        }

        /// <summary>
        /// Sends the document path, the thumbnail path and the metadata path, in that order, under
        /// rpcMakePreview.
        /// </summary>
        private sealed class CreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcMakePreview";

            public CreatePreviewTask(string dwfxPath, string thumbPath, string metaPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings { list = new List<string> { dwfxPath, thumbPath, metaPath } }
                });
            }
        }

        /// <summary>
        /// Like CreatePreviewTask, but with the target PDF path as the second item, so the list
        /// holds four paths.
        /// </summary>
        private sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";

            public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath, string metaPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings { list = new List<string> { dwfPath, pdfPath, thumbPath, metaPath } }
                });
            }
        }

        /// <summary>
        /// Tasks waiting for a generator, read and written only under previewLock. Tasks stay here
        /// when a generator request fails, and are flushed together with the next successful
        /// request.
        /// </summary>
        private readonly Queue<BasePreviewGeneratorTask> previewQueue = new Queue<BasePreviewGeneratorTask>();

        /// <summary>
        /// True while a generator request is in flight. It stops CmdRequestPreview from sending a
        /// second rpcRequestPreviewGenerator.
        /// </summary>
        bool previewGenIsLoading;
        AppMirrorClient linkedPreviewGen;
        readonly object previewLock = new object();
        string projectPath;
        /// <summary>
        /// Used only to make the paths in log lines relative.
        /// </summary>
        public string ProjectPath { set { projectPath = value; } }
        /// <summary>
        /// A CmdWaitPreview answer that is parked until the generator exists or a wait request
        /// returns. It is cleared before it is invoked, so it runs only once per path.
        /// </summary>
        Action callbackAfterWait;

        /// <summary>
        /// Puts the thumbnail and metadata files next to the source document, with names derived by
        /// the SheetContent helpers. Example: C:\p\a.dwfx yields two files in C:\p.
        /// </summary>
        private static void GetThumbAndMetaDestPaths(string srcDocPath, out string thumbPath, out string metaPath)
        {
            var srcDocName = Path.GetFileName(srcDocPath);
            var srcDocDir = Path.GetDirectoryName(srcDocPath);
            thumbPath = Path.Combine(srcDocDir, Project.SheetContent.GetThumbnailFileName(srcDocName));
            metaPath = Path.Combine(srcDocDir, Project.SheetContent.GetMetaFileName(srcDocName));
        }

        public void CmdRequestPreview(string srcDocPath)
        {
            GetThumbAndMetaDestPaths(srcDocPath, out var thumbPath, out var metaPath);
            CmdRequestPreview(new CreatePreviewTask(srcDocPath, thumbPath, metaPath));
            SLog.Write($"CmdRequestPreview: {Utils.SafeMakeRelativePath(projectPath, srcDocPath)}");
        }

        public void CmdRequestConvertDwfToPdf(string srcDwfPath, string pdfPath)
        {
            GetThumbAndMetaDestPaths(srcDwfPath, out var thumbPath, out var metaPath);
            CmdRequestPreview(new ConvertDwfToPdfAndCreatePreviewTask(srcDwfPath, pdfPath, thumbPath, metaPath));
            SLog.Write($"CmdRequestConvertDwfToPdf: {Utils.SafeMakeRelativePath(projectPath, srcDwfPath)}");
        }

        /// <summary>
        /// Queues the task, then sends it immediately if a generator is connected. Otherwise a
        /// generator is requested, unless a request is already in flight.
        /// </summary>
        void CmdRequestPreview(BasePreviewGeneratorTask task)
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                // Queued before any branch is taken, so the task survives whether it is flushed
                // now, after the generator arrives, or only on a later call.
                previewQueue.Enqueue(task);

                if ((linkedPreviewGen != null) && linkedPreviewGen.IsConnected)
                {
                    ContinueRequestPreview();
                }
                else if (!previewGenIsLoading)
                {
                    previewGenIsLoading = true;
                    ActivatePreviewGenerator();
                }
            }
        }

        // * Должен запускаться из контекста AddinTask,
        // * при запущенном сервисе и подключении к appMaster
        void ActivatePreviewGenerator()
        {
            // The reply is read as a MsgArgInt peer id. A null reply, a negative id, or an unknown
            // app all fall through to the failure block below.
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                "rpcRequestPreviewGenerator", null, (res, data) =>
                {
                    if (data != null)
                    {
                        var viwerPeerId = MsgArgInt.Deserialize(data).val;
                        if (viwerPeerId >= 0)
                        {
                            var app = ServiceClient.Singleton.GetApp(viwerPeerId);
                            if (app != null)
                            {
                                lock (previewLock)
                                {
                                    // The queue is flushed under the same lock in which the
                                    // generator is linked, so a concurrent CmdRequestPreview
                                    // cannot send a task before the earlier queued ones.
                                    linkedPreviewGen = app;
                                    previewGenIsLoading = false;

                                    ContinueRequestPreview();
                                }
                                // Returning here skips the failure block, whose wait-callback
                                // handling is only for when no generator was linked.
                                return;
                            }
                        }
                    }

                    // On failure, the parked wait callback is taken and cleared under the lock and
                    // invoked outside it, so the caller's code never runs while previewLock is
                    // held.
                    Action waitCallback;
                    lock (previewLock)
                    {
                        previewGenIsLoading = false;
                        waitCallback = callbackAfterWait;
                        callbackAfterWait = null;
                    }
                    waitCallback?.Invoke();
                });
        }

        /// <summary>
        /// Must be called with previewLock held. It drains the queue in FIFO order to
        /// linkedPreviewGen, then re-issues a parked wait so that the wait is sent after all
        /// flushed tasks.
        /// </summary>
        void ContinueRequestPreview()
        {
            while (previewQueue.Count > 0)
            {
                var task = previewQueue.Dequeue();
                task.Do(linkedPreviewGen);
            }

            if (callbackAfterWait != null)
            {
                CmdWaitPreview(callbackAfterWait);
            }
        }

        /// <summary>
        /// Sends rpcClosePreview only when a generator is connected. Without one, the call does
        /// nothing.
        /// </summary>
        public void CmdClosePreview()
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                if ((linkedPreviewGen != null) && linkedPreviewGen.IsConnected)
                {
                    linkedPreviewGen.rpc.action("rpcClosePreview", null, linkedPreviewGen);
                }
            }
        }

        /// <summary>
        /// Clears the local queue in every case, but only tells the generator to cancel its own
        /// work when it is connected.
        /// </summary>
        public void CmdCancelPreview()
        {
            if (!ServiceClient.Singleton.IsConnected)
                return;
            if (ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                previewQueue.Clear();
                if ((linkedPreviewGen != null) && linkedPreviewGen.IsConnected)
                {
                    linkedPreviewGen.rpc.action("rpcCancelPreview", null, linkedPreviewGen);
                }
            }
        }

        /// <summary>
        /// Calls answer once the generator has finished its work. It calls answer immediately when
        /// the service is disconnected, when the master has no shared app, or when no generator is
        /// linked and none is loading.
        /// </summary>
        public void CmdWaitPreview(Action answer)
        {
            if (!ServiceClient.Singleton.IsConnected)
            {
                answer.Invoke();
                return;
            }
            if (ServiceClient.Singleton.appMaster.appShare == null)
            {
                answer.Invoke();
                return;
            }

            lock (previewLock)
            {
                if ((linkedPreviewGen != null) && linkedPreviewGen.IsConnected)
                {
                    // this should prevent call answer by not active connection
                    callbackAfterWait = answer;
                    // The reply clears callbackAfterWait only if it still holds this same answer,
                    // so a newer waiter parked in the meantime is left in place. Example: waits W1
                    // and then W2 leave W2 parked when W1's reply arrives.
                    linkedPreviewGen.rpc.request("rpcWaitPreview", null,
                        (result, data) =>
                        {
                            lock (previewLock)
                            {
                                if (callbackAfterWait == answer)
                                    callbackAfterWait = null;
                            }
                            answer.Invoke();
                        });
                }
                else
                {
                    // While the generator is loading, the answer is parked.
                    // ActivatePreviewGenerator then either re-issues it through
                    // ContinueRequestPreview or invokes it directly on failure.
                    if (previewGenIsLoading)
                    {
                        // this should wait while preview generator loading
                        callbackAfterWait = answer;
                    }
                    else
                    {
                        SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                        answer.Invoke();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs for every peer that disconnects. Losing the viewer drops the link, losing this
        /// client's own connection clears the waiting marker state, and losing the generator clears
        /// its reference while queued tasks are kept.
        /// </summary>
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            if (app == linkedViewer)
            {
                linkedViewer = null; // viewer deleted, kill reference
                linkedProjectRef = null;
            }
            if (app == this)
            {
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
            }
            lock (previewLock)
            {
                if (app == linkedPreviewGen)
                {
                    linkedPreviewGen = null; // generator deleted, kill reference
                }
            }

        }

        /// <summary>
        /// When this client reconnects with an active document, DocumentActive is broadcast again
        /// so that peers learn the current document. The name is unchanged, so onDocumentActive
        /// keeps the existing link.
        /// </summary>
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (this == app && !string.IsNullOrEmpty(documentActive))
            {
                PostAsBroadcast(new SMarkerApi()
                {
                    code = SMarkerApi.Code.DocumentActive,
                    file_name = documentActive,
                    model_name = modelActive,
                    result = 0,
                });
            }
        }

        /// <summary>
        /// Updates local document state first, then logs the marker and broadcasts it to the peers.
        /// A rename applies only when its previous name matches the current document, and a close
        /// only when it names the current document. A close sets the document to null and so also
        /// clears the viewer link.
        /// </summary>
        public void PostAsBroadcast(SMarkerApi In)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.DocumentActive:
                    onDocumentActive(In.file_name, In.model_name, false);
                    break;
                case SMarkerApi.Code.DocumentRenamed:
                    if (string.Equals(documentActive, In.file_name_prev))
                        onDocumentActive(In.file_name, In.model_name, true);
                    break;
                case SMarkerApi.Code.DocumentClosed:
                    if (string.Equals(documentActive, In.file_name))
                        onDocumentActive(null, null, false);
                    break;
            }
            Log.Write(GlobalConfig.LogFlag.LogMarkers, $"PostAsBroadcast: {In.code}: [{In.file_name}]");
            PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
        }

        /// <summary>
        /// The assembly resolver is installed before anything else. The listed app types skip the
        /// registry lookup, while all other types call GetCheckClientRegistryName, which can write
        /// a registry entry and whose return value is not used here.
        /// </summary>
        public AppCadMasterClient(AppConfig config, ICadExporter cadExporter = null) : base(config)
        {
            RedirectSystemBuffersAssembly();
            ///SW2018 already has SystemBuffers (0.0.0.8) assembly, but might be incompatible
            switch (config.type)
            {
                case AppType.Nucleus: // DWG core; they're plugins, not headless cad
                case AppType.Bricscad:
                case AppType.ZWCAD:
                case AppType.ZWCAD20183:
                case AppType.ARES:
                case AppType.OZENG:
                case AppType.OZENGV2:
                case AppType.SW2019:
                    break;

                default:
                    GetCheckClientRegistryName(config.custom_id);
                    break;
            }
            CadExporter = cadExporter;
        }

        /// <summary>
        /// The version placed on any System.Buffers load request that the resolver handles.
        /// </summary>
        private static readonly Version SystemBuffersAssemblyVersion_Nuget451 = new Version(4, 0, 3, 0);
        private const string SystemBuffersAssemblyName = "System.Buffers";
        /// <summary>
        /// Parsed only to take its public key token, which is then set on the redirected assembly
        /// name.
        /// </summary>
        private const string PublicKeyTokenAssemblyName = "x, PublicKeyToken=cc7b13ffcd2ddd51";

        private static void RedirectSystemBuffersAssembly()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnSystemBuffersAssemblyResolve;
        }

        /// <summary>
        /// Ignores every other assembly name. For System.Buffers it rewrites the request to the
        /// fixed version, token and invariant culture, whatever version was asked for. The handler
        /// is removed before loading, so it acts once per subscription.
        /// </summary>
        internal static Assembly OnSystemBuffersAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name);

            if (assemblyName.Name != SystemBuffersAssemblyName)
                return null; // not the assembly we are looking for

            // unsubscribe - otherwise we start going in circles
            AppDomain.CurrentDomain.AssemblyResolve -= OnSystemBuffersAssemblyResolve;

            assemblyName.Version = SystemBuffersAssemblyVersion_Nuget451;
            assemblyName.SetPublicKeyToken(new AssemblyName(PublicKeyTokenAssemblyName).GetPublicKeyToken());
            assemblyName.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;

            return Assembly.Load(assemblyName);
        }

        /// <summary>
        /// Set by tryCmdExec and cleared by each command's own lambda or RPC reply. While it is
        /// set, further tryCmdExec calls are silently dropped.
        /// </summary>
        public bool isCmdBusy;
        /// <summary>
        /// Set and cleared under lock(this) by setRpcActive and clearRpcActive. tryCmdExec also
        /// refuses user commands while it is set.
        /// </summary>
        protected bool isRpcActive;

        /// <summary>
        /// Runs cmd at once with true when the service is connected. Otherwise it runs cmd from
        /// ServiceClient.Begin with the connection outcome. Exceptions from cmd are logged and not
        /// rethrown, and every command must clear isCmdBusy on each of its paths.
        /// </summary>
        public void tryCmdExec(Action<bool> cmd)
        {
            if (isCmdBusy || isRpcActive)
                return;
            // Set before Begin, so a second command issued while the connection is being set up is
            // rejected and does not start another connection.
            isCmdBusy = true; // set pre-busy for deal with connection sequenced timeout
            if (ServiceClient.Singleton.IsConnected)
            {
                runCmd(true);
            }
            else
            {
                ServiceClient.Singleton.Begin(60, true, runCmd);
            }
            void runCmd(bool connected)
            {
                try
                {
                    cmd(connected);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Asks the master for a switchback link, sending our main window handle. The reply wraps
        /// the serialized link in asBinary. A null reply logs a warning without calling answer, and
        /// deserialization errors are only logged.
        /// </summary>
        public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
        {
            tryCmdExec(connected =>
            {
                SLog.Write("RequestGetSwitchbackLink {0}", connected);
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                var proc = Process.GetCurrentProcess();
                rpc.request(
                    appShare,
                    "rpcRequestGetSwitchbackLink",
                    MsgArg.SerializeToBytes(new MsgArg() { asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle } }),
                    (result, bytes) =>
                    {
                        isCmdBusy = false;

                        if (bytes == null)
                        {
                            Log.Warning("SwitchbackLink is empty, abort");
                            return;
                        }

                        try
                        {
                            var link = SwitchbackLink.Deserialize(MsgArg.Deserialize(bytes).asBinary);
                            answer?.Invoke(link);
                        }
                        catch (Exception exception)
                        {
                            SLog.Write(exception.ToString());
                        }
                    });
            });
        }

        /// <summary>
        /// Requests an export with the bool flag false; CmdNight sends the same command with it
        /// true. The reply's peer id becomes the linked viewer, and ended runs only when the
        /// request was actually sent.
        /// </summary>
        public void CmdExport(Action ended = null)
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CmdExport {0}", connected);
                if (connected)
                {
                    var proc = Process.GetCurrentProcess();
                    rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle },
                        asBool = new MsgArgBool() { val = false },
                    }),
                    (res, _data) =>
                    {
                        isCmdBusy = false;
                        if (_data != null)
                        {
                            CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                        }
                        SLog.Write("CmdExport end");
                        ended?.Invoke();
                    });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// The reply is read as a MsgArgInt, with -1 when it is missing. The viewer is adopted, and
        /// the same raw reply bytes are then forwarded to it as rpcActionUpdateSwitchbackLink.
        /// </summary>
        public void CmdProjectLink()
        {
            tryCmdExec(connected =>
            {
                SLog.Write($"CmdProjectLink {connected}");
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                var proc = Process.GetCurrentProcess();
                rpc.request(appShare, "rpcRequestProjectLink", MsgArg.SerializeToBytes(new MsgArg()
                {
                    asUInt64 = new MsgArgUInt64() { val = (UInt64)proc.MainWindowHandle },
                }),
                (res, _data) =>
                {
                    isCmdBusy = false;
                    var viwerPeerId = _data != null ? MsgArgInt.Deserialize(_data)?.val ?? -1 : -1;
                    SLog.Write($"CmdProjectLink end, vieverPeerId = {viwerPeerId}");
                    CheckActiveViewer(viwerPeerId);
                    if (linkedViewer?.IsConnected ?? false)
                    {
                        linkedViewer.rpc
                            .action("rpcActionUpdateSwitchbackLink", _data, null);
                    }
                });
            });
        }

        /// <summary>
        /// Blocks the calling thread until the remote app answers, writing a log line every 5
        /// seconds, with no overall limit. cancel starts as true, so an error or empty reply
        /// returns false. A reply with asBool false returns true, meaning retry.
        /// </summary>
        public bool CmdRequestRetryCancel(AppCommon _from, string text)
        {
            if (_from == null)
            {
                SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
                return false;
            }

            var cancel = true;
            var evnt = new ManualResetEvent(false);

            _from.rpc.request(
                _from,
                "rpcRequestRetryCancel",
                MsgArg.SerializeToBytes(new MsgArg() { asString = text }),
                (res, _data) =>
                {
                    SLog.Write("CmdRequestRetryCancel end");
                    if (res == RPC.Result.Ok && _data != null)
                    {
                        var arg = MsgArg.Deserialize(_data);
                        cancel = arg.asBool.val;
                    }
                    evnt.Set();
                });

            while (!evnt.WaitOne(5000))
            {
                SLog.Write("wait for CmdRequestRetryCancel end");
            }
            return !cancel;
        }

        /// <summary>
        /// Clears the busy flag immediately, because ActivateViewer finishes its work in its own
        /// RPC callback and does not need the flag.
        /// </summary>
        public void CmdActivate()
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CmdActivate {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    ActivateViewer();
                }
            });
        }

        /// <summary>
        /// Clears the busy flag first, then posts the marker through the same path as PostMarker.
        /// </summary>
        [Obsolete("Used for old-style switchback")]
        public void CmdNewIssue(SMarkerApi sMarkerApi, Action<SMarker, int> convertToWorld = null)
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CmdNewIssue {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    PostMarker(sMarkerApi, convertToWorld);
                }
            });
        }

        /// <summary>
        /// Clears the busy flag first, then delivers the request through SendToIssueRequest, which
        /// caches it while no viewer is ready.
        /// </summary>
        public void CommandNewIssueExecuted(ToIssue_Request request)
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CommandNewIssueExecuted {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    SendToIssueRequest(request);
                }
            });
        }

        /// <summary>
        /// Requests a clash export with our window handle. The int in the reply is passed to
        /// CheckActiveViewer as a viewer peer id.
        /// </summary>
        public void CmdClashes()
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CmdClashes {0}", connected);
                if (connected)
                {
                    var proc = Process.GetCurrentProcess();
                    var req = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (UInt64) proc.MainWindowHandle },
                    };
                    rpc.request(appShare, "rpcRequestExportClashes", MsgArg.SerializeToBytes(req), (res, _data) =>
                    {
                        isCmdBusy = false;
                        if (_data != null)
                        {
                            var sessionId = MsgArg.Deserialize(_data).asInt.val;
                            CheckActiveViewer(sessionId);
                        }
                        SLog.Write("CmdClashes end");
                    });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// A test-and-set done under lock(this). It returns false when another handler already
        /// holds the flag, and each successful call needs a matching clearRpcActive, which the
        /// handlers reach through their doAnswer wrappers.
        /// </summary>
        protected bool setRpcActive()
        {
            lock (this)
            {
                if (isRpcActive)
                    return false;
                isRpcActive = true;
            }
            return true;
        }

        protected void clearRpcActive()
        {
            lock (this)
            {
                isRpcActive = false;
            }
        }

        /// <summary>
        /// Evaluated on every access, so the fallback to the static instance applies whenever
        /// CadExporter is null.
        /// </summary>
        ICadExporter AppInstance => CadExporter ?? Evvirel.MarkersApp.Instance;

        /// <summary>
        /// Rejects overlapping work with a Busy reply. Otherwise it runs the export on the host's
        /// dispatcher and hands OnExport a doAnswer wrapper, whose call releases the busy flag and
        /// then replies.
        /// </summary>
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = (int)ConnectResult.Busy,
                    error_message = "Busy",
                }));
                return;
            }

            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // When the test flag bit is set in the log flags, a test exception is
                    // submitted before the export starts. The flag is checked with a bitwise AND.
                    if ((GlobalConfig.SettingsInstance.RevitLogFlags & (int)GlobalConfig.LogFlag.LogTestBeforeExport) != 0)
                        ExceptionSubmit.SendException(new ApplicationException("Test before export"), true);

                    AppInstance?.OnExport(from, data, doAnswer, progress);
                }
                catch (Exception err)
                {
                    Log.WriteError("OnExport", err);
                    // An exception thrown by OnExport becomes an Error reply, and because it goes
                    // through doAnswer the busy flag is released as well.
                    doAnswer(ExportArgs.SerializeToBytes(new ExportArgs()
                    {
                        res = (int)ConnectResult.Error,
                        error_message = err.Message,
                    }));
                }
            }));
        }

        /// <summary>
        /// Same flow as rpcExport, including the call to OnExport, but without the test-exception
        /// step.
        /// </summary>
        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs()
                {
                    res = (int)ConnectResult.Busy,
                    error_message = "Busy",
                }));
                return;
            }

            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    AppInstance?.OnExport(from, data, doAnswer, progress);
                }
                catch (Exception err)
                {
                    Log.WriteError("OnExport", err);
                    doAnswer(ExportArgs.SerializeToBytes(new ExportArgs()
                    {
                        res = (int)ConnectResult.Error,
                        error_message = err.Message,
                    }));
                }
            }));
        }

        /// <summary>
        /// Reads an optional string list from the payload and runs CmdNight on the master client
        /// from the host dispatcher. A missing list passes null.
        /// </summary>
        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;
                List<string> projectRef = null;
                if (data != null)
                {
                    var arg = MsgArg.Deserialize(data);
                    if (arg.asStrings?.list != null)
                    {
                        projectRef = arg.asStrings.list;
                    }
                }
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(projectRef);
            }));
        }

        /// <summary>
        /// Sends rpcRequestExport with the bool flag true and the optional project list. The reply
        /// is used only to clear the busy flag.
        /// </summary>
        public void CmdNight(List<string> projectRef = null)
        {
            tryCmdExec(connected =>
            {
                SLog.Write("CmdNight {0}", connected);
                if (connected)
                {
                    var proc = Process.GetCurrentProcess();
                    var req = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (UInt64) proc.MainWindowHandle },
                        asBool = new MsgArgBool { val = true },
                        asStrings = projectRef == null ? null : new MsgStrings {list = projectRef},
                    };
                    rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(req), (res, _data) =>
                    {
                        isCmdBusy = false;
                        SLog.Write("CmdNight end");
                    });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// A null payload is passed through as a null request. If the app does not support
        /// positionings, the answer is null.
        /// </summary>
        public void RpcRequest_Positionings_RpcGetCustomPositionings(
            AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var positioningsSupporter = AppInstance as IPositioningsSupporter;
            if (!(positioningsSupporter is null))
            {
                var request = (data == null)
                    ? null
                    : CustomPositioningsRequest.Deserialize(data);
                var response = positioningsSupporter.RpcGetCustomPositionings(request);
                var responseBinary = vim.Positionings.SerializeToBytes(response);
                answer.Invoke(responseBinary);
            }
            else
            {
                answer.Invoke(null);
            }
        }

        /// <summary>
        /// Posts message 0 (WM_NULL in Win32) to the process main window. The window does nothing
        /// with it, but its message loop gets a message to process. An exited process or a zero
        /// handle is skipped, and exceptions are only logged.
        /// </summary>
        private void PokeRevit()
        {
            try
            {
                var proc = Process.GetCurrentProcess();
                if (proc.HasExited)
                {
                    // just do nothing
                }
                else
                {
                    var window = proc.MainWindowHandle;
                    if (window == IntPtr.Zero)
                    {
                        // do nothing
                    }
                    else
                    {
                        Utils.PostMessage(window, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write($"{nameof(PokeRevit)}: {ex}");
            }
        }

        /// <summary>
        /// Reports the working set in whole megabytes, using integer division. Example: 524,288,000
        /// bytes gives 500.
        /// </summary>
        public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (config.type == AppType.Revit)
            {
                PokeRevit();
            }

            answer(MsgArgInt.SerializeToBytes(new MsgArgInt()
            {
                val = (int)(Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)),
            }));
        }

        /// <summary>
        /// Same busy-gate pattern as rpcExport, but a busy handler replies null, and OnGetFileDesc
        /// must call doAnswer to release the flag.
        /// </summary>
        public void rpcRequestGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;
                AppInstance.OnGetFileDesc(from, data, doAnswer);
            }));
        }

        /// <summary>
        /// Same gate and dispatch as rpcRequestGetFileDesc, routed to OnGetMergeData.
        /// </summary>
        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;
                AppInstance.OnGetMergeData(from, data, doAnswer);
            }));
        }

        /// <summary>
        /// Same gate and dispatch as rpcRequestGetFileDesc, routed to OnSheets.
        /// </summary>
        public void rpcRequestSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }

            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;
                AppInstance.OnSheets(from, data, doAnswer);
            }));
        }

        /// <summary>
        /// Runs synchronously on the calling thread, without the busy gate. It answers null when
        /// the app does not provide transforms.
        /// </summary>
        public void RpcRequest_TransformProvider_GetTransformForPositioning(
            AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (AppInstance is ITransformProviderSupporter transformProviderSupporter)
            {
                var request = GetTransform_Request.Deserialize(data);
                var response = transformProviderSupporter.GetTransformForPositioning(request);
                answer.Invoke(GetTransform_Response.SerializeToBytes(response));
            }
            else
            {
                answer.Invoke(null);
            }
        }

        /// <summary>
        /// Uses the forced foreground call on our main window, and only when a window handle
        /// exists.
        /// </summary>
        private void ChangeFocusToCurrentProcess()
        {
            var proc = Process.GetCurrentProcess();
            if (proc != null && proc.MainWindowHandle != IntPtr.Zero)
            {
                AppCommon.Windows_ForceSetForegroundWindow((UInt64)proc.MainWindowHandle);
            }
        }

        /// <summary>
        /// Any running switchback is cancelled first. Cancellable apps skip the busy gate, while
        /// other apps must obtain it. The response is built on the dispatcher, the flag is cleared
        /// and the reply sent, and only then is focus moved back if requested.
        /// </summary>
        public void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var switchbackSupporter = AppInstance as ISwitchbackSupporter;
            var cancellable = AppInstance as ISwitchbackCancellable;
            cancellable?.Cancel();
            if (switchbackSupporter == null || (cancellable == null && !setRpcActive()))
            {
                answer.Invoke(null);
                return;
            }

            var request = From3d_Request.Deserialize(data);
            AppInstance?.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var response = switchbackSupporter.From3d(request);
                clearRpcActive();
                answer.Invoke(PlainResponse.SerializeToBytes(response));
                if (request.CommonArgs.FocusMainWindow)
                    ChangeFocusToCurrentProcess();
            }));
        }

        /// <summary>
        /// Same flow as RpcRequest_Switchback_From3d, and it parses the same From3d_Request type,
        /// but calls FromIssue.
        /// </summary>
        public void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var switchbackSupporter = AppInstance as ISwitchbackSupporter;
            var cancellable = AppInstance as ISwitchbackCancellable;
            cancellable?.Cancel();
            if (switchbackSupporter == null || (cancellable == null && !setRpcActive()))
            {
                answer.Invoke(null);
                return;
            }

            var request = From3d_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var response = switchbackSupporter.FromIssue(request);
                clearRpcActive();
                answer.Invoke(PlainResponse.SerializeToBytes(response));
                if (request.CommonArgs.FocusMainWindow)
                    ChangeFocusToCurrentProcess();
            }));
        }

        /// <summary>
        /// Same flow as RpcRequest_Switchback_From3d, using FromClash_Request and FromClash.
        /// </summary>
        public void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var switchbackSupporter = AppInstance as ISwitchbackSupporter;
            var cancellable = AppInstance as ISwitchbackCancellable;
            cancellable?.Cancel();
            if (switchbackSupporter == null || (cancellable == null && !setRpcActive()))
            {
                answer.Invoke(null);
                return;
            }

            var request = FromClash_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var response = switchbackSupporter.FromClash(request);
                clearRpcActive();
                answer.Invoke(PlainResponse.SerializeToBytes(response));
                if (request.CommonArgs.FocusMainWindow)
                    ChangeFocusToCurrentProcess();
            }));
        }

        /// <summary>
        /// Same flow again, except that the focus flag is read directly from the From2d request
        /// instead of from CommonArgs.
        /// </summary>
        public void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var switchbackSupporter = AppInstance as ISwitchbackSupporter;
            var cancellable = AppInstance as ISwitchbackCancellable;
            cancellable?.Cancel();
            if (switchbackSupporter == null || (cancellable == null && !setRpcActive()))
            {
                answer.Invoke(null);
                return;
            }

            var request = From2d_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var response = switchbackSupporter.From2d(request);
                clearRpcActive();
                answer.Invoke(PlainResponse.SerializeToBytes(response));
                if (request.FocusMainWindow)
                    ChangeFocusToCurrentProcess();
            }));
        }

        /// <summary>
        /// Returns the name of the first subkey whose Location equals the executable path, ignoring
        /// case. If that fails, it retries with forward slashes turned into backslashes. Example:
        /// C:/Tools/cad.exe matches c:\tools\cad.exe on the second test. A null branch or no match
        /// gives an empty string.
        /// </summary>
        private static string getExistingCadName(RegistryKey branch, string executablePath)
        {
            if (branch is null)
                return string.Empty;

            // logic copied from Evvirel.Deploying.CreateRegistry
            foreach (var subKeyName in branch.GetSubKeyNames())
            {
                var subKey = branch.OpenSubKey(subKeyName);
                var location = subKey?.GetValue("Location") as string;
                if (string.IsNullOrEmpty(location))
                    continue;

                // string comparision copied from HostStarter.CadConfig.SetName

                //case-insensitive comparision 
                //will return correct results even when paths differs with case 
                //i.e. c:\program file\revit and C:\Program Files\revit 
                var sc = StringComparison.InvariantCultureIgnoreCase;
                //patharm here explained:
                //http://stackoverflow.com/questions/4167602/c-sharp-path-corrections
                if (string.Equals(location, executablePath, sc))
                    return subKeyName;

                if (string.Equals(location.Replace('/', '\\'), executablePath, sc))
                    return subKeyName;
            }

            return string.Empty;
        }

        /// <summary>
        /// The subkey name must match cadName exactly and with case. A match counts only when its
        /// Location is set and that file exists.
        /// </summary>
        private static bool HasCadId(RegistryKey branch, string cadName)
        {
            if (branch is null)
                return false;

            // logic copied from Evvirel.Deploying.CreateRegistry
            foreach (var subKeyName in branch.GetSubKeyNames())
            {
                const StringComparison sc = StringComparison.Ordinal;
                if (string.Equals(subKeyName, cadName, sc))
                {
                    var subKey = branch.OpenSubKey(subKeyName);
                    var location = subKey?.GetValue("Location") as string;
                    if (string.IsNullOrEmpty(location) || !File.Exists(location))
                    {
                        Log.Write($"{nameof(HasCadId)}: cadKey '{cadName}' found," +
                            $" but {nameof(location)} is null or file doens't exist ('{location}')");
                        return false;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// First looks for cadId in the persistent branches. If it is not found and is not empty,
        /// it registers cadId for this executable under the current user and returns it. Otherwise
        /// it searches the other branches by executable path and returns the matching name, or an
        /// empty string.
        /// </summary>
        public static string GetCheckClientRegistryName(string cadId)
        {
            var executablePath = WinForms.Application.ExecutablePath;

            // Check for persistent registry keys, they contains fixed cadIDs that must be used
            try
            {
                foreach (var tuple in CadsPersistentRegistryBranches)
                {
                    var rootKey = tuple.Item1;
                    var branchName = tuple.Item2;
                    // OpenSubKey gives null for a branch that does not exist, and HasCadId treats
                    // null as not found.
                    var cadsBranch = rootKey.OpenSubKey(branchName);
                    if (HasCadId(cadsBranch, cadId))
                        return cadId;
                }
                if (!string.IsNullOrEmpty(cadId))
                {
                    SLog.Write("GetClientRegistryName: persistent '" + cadId + "' not found");
                    if (TryWriteClientRegistryName(cadId, executablePath))
                        return cadId;
                }
            }
            catch (Exception ex)
            {
                SLog.Write("Check persistent CadRegistryName error: {0}", ex);
            }

            // Check for dynamic registry keys, they're generated by smart_setup
            try
            {
                string subKeyString = null;
                foreach (var tuple in CadsRegistryBranches)
                {
                    var rootKey = tuple.Item1;
                    var branchName = tuple.Item2;
                    var cadsBranch = rootKey.OpenSubKey(branchName);
                    // Stops at the first branch that yields a name, so the current-user branches
                    // are checked before the local-machine ones.
                    if (!string.IsNullOrEmpty(subKeyString = getExistingCadName(cadsBranch, executablePath)))
                        break;
                }

                // cadID was not found, then use executable path
                if (string.IsNullOrEmpty(subKeyString))
                {
                    SLog.Write("GetClientRegistryName: app_path '" + executablePath + "' not found");

                    if (string.IsNullOrEmpty(cadId))
                    {
                        SLog.Write("ACTHUNG! cad_id is empty!!! Scheduler will not work! (No registry record found?)");
                    }
                }

                return subKeyString;
            }
            catch (Exception int_ex)
            {
                SLog.Write("GetClientRegistryName error: {0}", int_ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the current-user branch for writing, creating it when it is absent. It then
        /// creates or opens the cadId subkey and sets its Location to the executable path. An empty
        /// cadId or any exception returns false.
        /// </summary>
        private static bool TryWriteClientRegistryName(string cadId, string executablePath)
        {
            if (string.IsNullOrEmpty(cadId))
            {
                SLog.Write($"{nameof(TryWriteClientRegistryName)} subkey is null");
                return false;
            }
            try
            {
                var branch = Registry.CurrentUser.OpenSubKey("Software\\Daltalia\\Beldelin\\CADs\\", true);
                if (branch == null)
                    branch = Registry.CurrentUser.CreateSubKey("Software\\Daltalia\\Beldelin\\CADs\\");
                var subKey = branch?.CreateSubKey(cadId);
                if (subKey != null)
                {
                    subKey.SetValue("Location", executablePath);
                    SLog.Write("Successfully adding " + nameof(subKey) + " '" + cadId + "'" +
                        ", location : " + executablePath);
                    return true;
                }
                SLog.Write("Failed creating " + nameof(subKey) + " '{0}'", cadId);
            }
            catch (Exception int_ex)
            {
                SLog.Write("GetClientRegistryName error: {0}", int_ex);
            }
            return false;
        }

        // Read registry key - to find out persistent cadkey, 
        // They exist for some addins (planGrid, isBim, etc.)
        // Currently refers to this one:
        //  key: Software\Daltalia\Beldelin\CADs\planGrid.rx_r18.2 value: location = C:\Program Files\Autodesk\AutoCAD 2009\acad.exe
        private static readonly IEnumerable<(RegistryKey rootRegistryKey, string subkeyName)> CadsRegistryBranches
            = new List<(RegistryKey, string)>
            {
                // logic copied from Evvirel.Deploying.CreateRegistry
                (Registry.CurrentUser, "Software\\Daltalia\\Beldelin\\CADs\\"),
                (Registry.CurrentUser, "Software\\Evvirel SA\\Beldelin\\CADs"),
                // ALSO IN HKEY_CURRENT_USER on ALL downloaded dynamically updated plugins!
                (Registry.LocalMachine, "Software\\Daltalia\\Beldelin\\CADs\\"),
                (Registry.LocalMachine, "Software\\Evvirel SA\\Beldelin\\CADs"),
            };

        // Read registry key - to find out persistent cadkey, 
        // They exist for some addins (planGrid, isBim, etc.)
        // Currently refers to this one:
        //  key: Software\Daltalia\Beldelin\CADs\planGrid.rx_r18.2 value: location = C:\Program Files\Autodesk\AutoCAD 2009\acad.exe
        private static readonly IEnumerable<(RegistryKey rootRegistryKey, string subkeyName)> CadsPersistentRegistryBranches
            = new List<(RegistryKey, string)>()
            {
                (Registry.CurrentUser, "Software\\Daltalia\\Beldelin\\CADs\\"),
                (Registry.LocalMachine, "Software\\Daltalia\\Beldelin\\CADs\\"),
            };

        /// <summary>
        /// Collection is delegated entirely to LogHelper, which receives the answer callback
        /// unchanged.
        /// </summary>
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            LogHelper.RequestLogFiles(answer);
        }
    }
}
