/*
 * Links this CAD client to a viewer app and to a preview-generator app through the shared master
 * service, and broadcasts which CAD document is open. Markers, transform queries and switchback
 * issue requests go straight to the linked viewer when one is connected and has a project.
 * Otherwise one marker or one request is parked, and ActivateViewer asks the share peer for a
 * viewer; the reply handler or later viewer events deliver the parked item. Viewer link state is
 * guarded by lock(this) and preview state by previewLock. Preview jobs are queued and sent in
 * order once a generator peer is linked, and opening, renaming or closing a document resets the
 * viewer link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vim;
using Path = System.IO.Path;
using SearchProto = vim.SearchProto;
using Switchback = vim.Switchback;
using SheetContent = ralveto.Project.SheetContent;

namespace DorviLin;

public partial class AppCadMasterClient : AppMasterClient
{
    /// <summary>
    /// Name of the CAD document currently open; while it is null or empty, the viewer, marker and
    /// switchback calls return early.
    /// </summary>
    public string? documentActive;
    public string? modelActive;

    /// <summary>
    /// Project reported by the linked viewer; a non-null value is one of the conditions for sending
    /// to the viewer directly.
    /// </summary>
    private ProjectRef? linkedProjectRef;
    /// <summary>
    /// Positioning passed to marker conversion and returned by rpcRequestPositioning.
    /// </summary>
    private int linkedProjectPositioning;
    /// <summary>
    /// While true, the ProjectPositioning setter logs and ignores new values.
    /// </summary>
    private bool onlyUserPositioning;

    /// <summary>
    /// True from the moment a viewer link is requested until the viewer has reported a project and
    /// a ready GUI.
    /// </summary>
    private bool linkedViewerWaitLoading;
    /// <summary>
    /// The single marker held until a viewer is ready; while a link is pending, PostMarker keeps
    /// only the first one.
    /// </summary>
    private SMarkerApi? linkedWaitMarker;
    /// <summary>
    /// Latest switchback issue request held until a viewer is linked; when the link completes it is
    /// sent in preference to a waiting marker.
    /// </summary>
    private Switchback.ToIssue_Request? cachedRequest;
    /// <summary>
    /// Conversion applied to the waiting marker when it is finally posted, using the positioning
    /// current at that moment.
    /// </summary>
    private Action<SMarker, int>? linkedWaitConvertToWorld;
    private AppViewerMirrorClient? _linkedViewer;

    /// <summary>
    /// Preview jobs not yet sent to the generator, sent in FIFO order under previewLock.
    /// </summary>
    private readonly Queue<BasePreviewGeneratorTask> previewQueue = new();
    private readonly object previewLock = new();
    private AppMirrorClient? linkedPreviewGen;
    /// <summary>
    /// Prevents a second generator request while one is outstanding.
    /// </summary>
    private bool previewGenIsLoading;
    /// <summary>
    /// Wait callback to answer once queued previews finish; it is re-issued after each batch of
    /// queued jobs is sent.
    /// </summary>
    private Action? callbackAfterWait;

    private string? projectPath;

    /// <summary>
    /// The assembly resolver is registered before the exporter is stored.
    /// </summary>
    public AppCadMasterClient(AppConfig config, ICadExporter cadExporter = null) : base(config)
    {
        RedirectSystemBuffersAssembly();
        CadExporter = cadExporter;
    }

    private const string SystemBuffersAssemblyName = "System.Buffers";
    private static readonly Version SystemBuffersAssemblyVersion_Nuget451 = new("4.0.3.0");
    /// <summary>
    /// Parsed as an assembly name only to extract its public key token.
    /// </summary>
    private const string PublicKeyTokenAssemblyName = "x, PublicKeyToken=cc7b13ffcd2ddd51";

    /// <summary>
    /// Installs a one-shot AssemblyResolve handler. The first failed load of System.Buffers is
    /// answered by loading the fixed version, with the fixed token and invariant culture. The
    /// handler removes itself before loading, so a failure of that load cannot re-enter it.
    /// Requests for other assemblies return null and leave resolution to other handlers.
    /// </summary>
    private static void RedirectSystemBuffersAssembly()
    {
        // HACK: RMS depends on System.Buffers v4.0.3.0, however NuGet delivers v4.0.4.1.
        // Assembly.Load is not working as expected, it picks the maximum version. We have to trick it...
        System.Reflection.Assembly? Handler(object sender, ResolveEventArgs args)
        {
            var name = new System.Reflection.AssemblyName(args.Name);
            if (name.Name != SystemBuffersAssemblyName)
                return null;
            AppDomain.CurrentDomain.AssemblyResolve -= Handler;
            name.Version = SystemBuffersAssemblyVersion_Nuget451;
            name.SetPublicKeyToken(new System.Reflection.AssemblyName(PublicKeyTokenAssemblyName).GetPublicKeyToken());
            name.CultureInfo = System.Globalization.CultureInfo.InvariantCulture;
            System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(name);
            return assembly;
        }
        AppDomain.CurrentDomain.AssemblyResolve += Handler;
    }

    public ICadExporter? CadExporter { get; }

    /// <summary>
    /// Viewer-supplied positions go through this setter. CheckActiveViewer writes the field
    /// directly, so its value lands even when onlyUserPositioning is set.
    /// </summary>
    public int ProjectPositioning
    {
        get => linkedProjectPositioning;
        set
        {
            if (onlyUserPositioning)
            {
                SLog.Write("Ignore set positioning to: {0}", value);
                return;
            }

            linkedProjectPositioning = value;
            SLog.Write("Set current positioning to: {0}", value);
        }
    }

    /// <summary>
    /// Changing the linked viewer moves the GUI-ready subscription, so only the current viewer's
    /// readiness events reach OnViewerGuiReadyChaged; assigning the same instance does nothing.
    /// </summary>
    public AppViewerMirrorClient? linkedViewer
    {
        get => _linkedViewer;
        private set
        {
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
    /// Delivers the parked marker once the linked viewer's GUI becomes ready; the field is cleared
    /// before posting so a repeated event cannot post the same marker twice.
    /// </summary>
    private void OnViewerGuiReadyChaged(bool ready)
    {
        if (ready && linkedWaitMarker != null)
        {
            SMarkerApi marker = linkedWaitMarker;
            linkedWaitMarker = null;
            PostMarker(marker, linkedWaitConvertToWorld);
        }
    }
    
    public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef? projectRef, int projectPositioning)
    {
        SMarkerApi? marker = null;
        bool showIssue = false;
        lock (this)
        {
            if (linkedViewer == viewer)
            {
                // The awaited viewer finished loading, so its project and positioning are adopted.
                // A parked marker is taken only if the GUI is already ready; otherwise
                // OnViewerGuiReadyChaged delivers it later.
                if (linkedViewerWaitLoading)
                {
                    linkedViewerWaitLoading = false;
                    linkedProjectRef = projectRef;
                    ProjectPositioning = projectPositioning;

                    if (viewer.isGuiReady)
                    {
                        marker = linkedWaitMarker;
                        linkedWaitMarker = null;
                    }
                    // When no marker was taken, ActivateViewer runs instead; with a non-null
                    // project it finds the link and sends rpcActivateMarkers.
                    showIssue = marker == null;
                }
                else
                {
                    // The linked viewer switched projects on its own, so the link is dropped.
                    // linkedProjectRef is kept, which lets a viewer that later reports that same
                    // project be relinked by the branch below.
                    linkedViewer = null;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                }
            }
            else // non-connected viewer
            {
                // A viewer that opened the remembered project (same bucket and file path, compared
                // ordinally) becomes the linked viewer.
                if (projectRef != null && linkedProjectRef != null &&
                    string.Equals(projectRef.bucketName, linkedProjectRef.bucketName) && string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                {
                    linkedViewer = viewer;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                }
            }
        }

        // Runs after lock(this) is released; both calls take the lock again where they need it.
        if (marker != null)
            PostMarker(marker, linkedWaitConvertToWorld);
        else if (showIssue)
            ActivateViewer();
    }

    /// <summary>
    /// Switching to a different document, or to none, clears every viewer link field, because the
    /// link belongs to the previous document. Passing the same name returns early and keeps the
    /// link.
    /// </summary>
    private void onDocumentActive(string? documentActive, string? modelActive, bool renamed)
    {
        if (string.Equals(this.documentActive, documentActive))
            return;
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

    [Unused]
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
    /// Replies synchronously with the stored positioning field, serialized as MsgArgInt.
    /// </summary>
    public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        MsgArgInt reply = new()
        {
            val = linkedProjectPositioning
        };
        answer(MsgArgInt.SerializeToBytes(reply));
    }

    /// <summary>
    /// Either brings the linked viewer to the front with rpcActivateMarkers or asks the share peer
    /// to link one.
    /// </summary>
    public void ActivateViewer(bool showCurrentIssue = true)
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare == null)
            return;
        if (string.IsNullOrEmpty(documentActive)) // viewer is unloaded and no needs to connect
            return;

        lock (this)
        {
            // A pending link whose viewer is still connected is left alone; otherwise the stale
            // wait flag is cleared and linking starts again.
            if (linkedViewerWaitLoading)
            {
                if (linkedViewer?.IsConnected == true)
                    return;

                linkedViewerWaitLoading = false;
            }

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                // Carries this client's PeerID and the showCurrentIssue flag.
                linkedViewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg
                {
                    asInt = new() { val = PeerID },
                    asBool = new() { val = showCurrentIssue }
                }), linkedViewer, false);

                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
            }
            else
            {
                // Set before the request so that PostMarker and SendToIssueRequest park their
                // items instead of starting a second link request.
                linkedViewer = null;
                linkedViewerWaitLoading = true;

                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                // Sends the CAD main window handle, plus a flag that is true only when no
                // switchback request is cached.
                ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                    "rpcRequestLinkViewer", MsgArg.SerializeToBytes(new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)currentProcess.MainWindowHandle.ToInt64() },
                        asBool = new MsgArgBool { val = cachedRequest == null }
                    }), (res, data) =>
                    {
                        // A null reply or a negative viewer id ends the wait, but parked items
                        // stay parked.
                        if (data == null)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        int viewerId = MsgArg.Deserialize(data).asInt.val;
                        if (viewerId < 0)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        AppViewerMirrorClient? linkedViewerLocal = ServiceClient.Singleton.GetApp(viewerId) as AppViewerMirrorClient;
                        if (linkedViewerLocal != null)
                        {
                            SMarkerApi? marker = null;
                            Switchback.ToIssue_Request? request = null;

                            // Polls once a second until the viewer has a ready GUI and a project.
                            // The post-decrement check breaks after the sleep in which sleepSec
                            // was -1, so there are at most 32 sleeps, about 32 seconds. The link
                            // is then taken even if the viewer is still not ready.
                            int sleepSec = 30;
                            while (!linkedViewerLocal.isGuiReady || linkedViewerLocal.projectRef == null)
                            {
                                System.Threading.Thread.Sleep(1000);
                                if (sleepSec-- < 0)
                                    break;
                            }

                            // event may be sent to linkedViewer before this lock!
                            lock (this)
                            {
                                linkedViewer = linkedViewerLocal;
                                linkedProjectRef = linkedViewerLocal.projectRef;
                                ProjectPositioning = linkedViewerLocal.projectPositioning;

                                // If the viewer is still not ready, the wait flag stays set, and
                                // onViewerChangeProject or OnViewerGuiReadyChaged delivers the
                                // parked marker later.
                                linkedViewerWaitLoading = linkedProjectRef == null || !linkedViewerLocal.isGuiReady;
                                if (!linkedViewerWaitLoading)
                                {
                                    // A cached switchback request wins, and the parked marker then
                                    // stays parked.
                                    if (cachedRequest != null)
                                    {
                                        request = cachedRequest;
                                        cachedRequest = null;
                                    }
                                    else if (linkedWaitMarker != null)
                                    {
                                        marker = linkedWaitMarker;
                                        linkedWaitMarker = null;
                                    }
                                }
                            }

                            if (request != null)
                                SendToIssueRequest(request);
                            else if (marker != null)
                                PostMarker(marker, linkedWaitConvertToWorld);
                        }
                        else
                            linkedViewerWaitLoading = false;
                    });
            }
        }
    }

    /// <summary>
    /// Links the viewer with the given peer id directly, without a share request, and registers
    /// this CAD with it through RegisterCad, ignoring the reply. Negative or unknown ids do
    /// nothing.
    /// </summary>
    public void CheckActiveViewer(int peerId)
    {
        if (peerId < 0)
            return;

        AppViewerMirrorClient? viewerClient = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
        if (viewerClient == null)
            return;

        lock (this)
        {
            linkedViewer = viewerClient;
            linkedProjectRef = viewerClient.projectRef;
            linkedProjectPositioning = viewerClient.projectPositioning; // do not call ProjectPositioning here
            // Waiting continues only if the viewer has no project yet; GUI readiness is not
            // checked here.
            linkedViewerWaitLoading = linkedProjectRef == null;
            SLog.Write("Set current positioning (after export) to: {0}", linkedProjectPositioning);

            viewerClient.rpc.request("RpcRequest_ViewerSwitchback_RegisterCad",
                Switchback.RegisterCad_Request.SerializeToBytes(new Switchback.RegisterCad_Request { PeerId = PeerID }),
                (result, data) => { });
        }
    }

    /// <summary>
    /// A null marker, a lost connection, a missing share peer or an empty document name drops the
    /// marker silently.
    /// </summary>
    public void PostMarker(SMarkerApi? marker, Action<SMarker, int>? convertToWorld)
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare == null)
            return;
        if (marker == null)
            return;
        if (string.IsNullOrEmpty(documentActive)) // CAD is unloaded and no needs to connect
            return;

        if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
        {
            if (convertToWorld != null && marker.marker != null)
                convertToWorld(marker.marker, linkedProjectPositioning); // set ProjectPositioning to the marker

            linkedViewer.rpc.action("rpcMarker", SMarkerApi.SerializeToBytes(marker), linkedViewer, false);
            AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
        }
        else
        {
            lock (this)
            {
                // While a link is pending, later markers are dropped and the first one wins.
                if (linkedViewerWaitLoading)
                {
                    // cache only one!
                    if (linkedWaitMarker == null)
                    {
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
                else
                {
                    // ActivateViewer re-enters this lock and sets the wait flag. The marker is
                    // stored before the lock is released, and the reply handler reads
                    // linkedWaitMarker only under lock(this), so it sees the marker.
                    ActivateViewer();

                    linkedWaitMarker = marker;
                    linkedWaitConvertToWorld = convertToWorld;
                }
            }
        }
    }

    /// <summary>
    /// Forwards a transform query to the linked viewer and passes the reply bytes to answer.
    /// Without a link, answer is never called and at most a viewer link is started.
    /// </summary>
    public void SendGetTransformRequest(SearchProto.SelectionStorageItemLIIL liil, Action<byte[]> answer)
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare == null)
            return;
        if (string.IsNullOrEmpty(documentActive)) // CAD is unloaded and no needs to connect
            return;

        if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            linkedViewer.rpc.request(linkedViewer, "RpcGetTransform", SearchProto.SelectionStorageItemLIIL.SerializeToBytes(liil), (result, data) => answer(data));
        else
        {
            lock (this)
            {
                if (linkedViewerWaitLoading)
                {
                    if (linkedWaitMarker == null)
                        return;
                }
                else
                {
                    ActivateViewer();
                }
            }
        }
    }

    /// <summary>
    /// Unlike markers, a newer request overwrites the cached one. Linking starts with
    /// showCurrentIssue false, and because cachedRequest is set first, the flag sent with the link
    /// request is also false.
    /// </summary>
    public void SendToIssueRequest(Switchback.ToIssue_Request? request)
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare == null)
            return;
        if (request == null)
            return;
        if (string.IsNullOrEmpty(documentActive)) // CAD is unloaded and no needs to connect
            return;

        if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
        {
            linkedViewer.rpc.action("RpcRequest_ViewerSwitchback_ToIssue", Switchback.ToIssue_Request.SerializeToBytes(request), linkedViewer, false);
            AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
        }
        else
        {
            lock (this)
            {
                cachedRequest = request;
                if (!linkedViewerWaitLoading)
                    ActivateViewer(false);
            }
        }
    }

    /// <summary>
    /// Preview job whose arguments are serialized at construction; Do sends them to the generator
    /// peer as an action, without waiting for a reply.
    /// </summary>
    private abstract class BasePreviewGeneratorTask
    {
        protected byte[] SerializedParams;
        protected abstract string RpcCommandName { get; }

        public void Do(AppMirrorClient previewGenApp)
        {
            previewGenApp.rpc.action(RpcCommandName, SerializedParams, previewGenApp, false);
        }
    }

    private sealed class CreatePreviewTask : BasePreviewGeneratorTask
    {
        protected override string RpcCommandName => "rpcMakePreview";

        /// <summary>
        /// Arguments travel as a string list in the order source, thumbnail, metadata.
        /// </summary>
        public CreatePreviewTask(string dwfxPath, string thumbPath, string metaPath)
        {
            SerializedParams = MsgArg.SerializeToBytes(new MsgArg
            {
                asStrings = new()
                {
                    list = [dwfxPath, thumbPath, metaPath]
                }
            });
        }
    }

    private sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
    {
        protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";

        /// <summary>
        /// Arguments travel in the order source DWF, target PDF, thumbnail, metadata.
        /// </summary>
        public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath, string metaPath)
        {
            SerializedParams = MsgArg.SerializeToBytes(new MsgArg
            {
                asStrings = new()
                {
                    list = [dwfPath, pdfPath, thumbPath, metaPath]
                }
            });
        }
    }

    /// <summary>
    /// Write-only; used only to shorten logged paths relative to the project.
    /// </summary>
    public string ProjectPath
    {
        set
        {
            projectPath = value;
        }
    }

    /// <summary>
    /// Thumbnail and metadata files are placed next to the source. For example, source C:\p\a.dwfx
    /// gives C:\p combined with SheetContent's thumbnail and meta names for a.dwfx. The source path
    /// needs a directory part, because Path.Combine rejects a null one.
    /// </summary>
    private void GetThumbAndMetaDestPaths(string srcDocPath, out string thumbPath, out string metaPath)
    {
        string srcName = Path.GetFileName(srcDocPath);
        string? directory = Path.GetDirectoryName(srcDocPath);
        thumbPath = Path.Combine(directory, SheetContent.GetThumbnailFileName(srcName));
        metaPath = Path.Combine(directory, SheetContent.GetMetaFileName(srcName));
    }
        
    /// <summary>
    /// The log line is written even when the job is dropped because there is no connection.
    /// </summary>
    public void CmdRequestPreview(string srcDocPath)
    {
        GetThumbAndMetaDestPaths(srcDocPath, out string thumbPath, out string metaPath);
        var task = new CreatePreviewTask(srcDocPath, thumbPath, metaPath);
        CmdRequestPreview(task);
        SLog.Write($"CmdRequestPreview: {ralveto.Utils.SafeMakeRelativePath(projectPath, srcDocPath)}");
    }

    public void CmdRequestConvertDwfToPdf(string srcDwfPath, string pdfPath)
    {
        GetThumbAndMetaDestPaths(srcDwfPath, out string thumbPath, out string metaPath);
        var task = new ConvertDwfToPdfAndCreatePreviewTask(srcDwfPath, pdfPath, thumbPath, metaPath);
        CmdRequestPreview(task);
        SLog.Write($"CmdRequestConvertDwfToPdf: {ralveto.Utils.SafeMakeRelativePath(projectPath, srcDwfPath)}");
    }

    /// <summary>
    /// Jobs are dropped without notice when the service is not connected. Otherwise the job is
    /// queued and sent at once if the generator is connected; if not, one generator request is
    /// started and the queue grows until its reply.
    /// </summary>
    private void CmdRequestPreview(BasePreviewGeneratorTask task)
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare == null)
            return;

        lock (previewLock)
        {
            previewQueue.Enqueue(task);

            if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
            {
                ContinueRequestPreview();
            }
            else
            {
                if (!previewGenIsLoading)
                {
                    previewGenIsLoading = true;
                    ActivatePreviewGenerator();
                }
            }
        }
    }

    /// <summary>
    /// A null reply or negative peer id clears previewGenIsLoading, so a later request starts the
    /// generator again, and answers a deferred wait.
    /// </summary>
    private void ActivatePreviewGenerator()
    {
        ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
            "rpcRequestPreviewGenerator", null, (res, _data) =>
            {
                if (_data != null)
                {
                    int previewGenPeerId = MsgArgInt.Deserialize(_data).val;
                    if (previewGenPeerId >= 0)
                    {
                        AppMirrorClient? linkedPreviewGenLocal = ServiceClient.Singleton.GetApp(previewGenPeerId);
                        if (linkedPreviewGenLocal != null)
                            lock (previewLock)
                            {
                                linkedPreviewGen = linkedPreviewGenLocal;
                                previewGenIsLoading = false;
                                ContinueRequestPreview();
                                return;
                            }

                    }
                }

                // On failure, queued jobs stay queued for the next successful link, and a deferred
                // wait is answered after the lock is released.
                Action? waitCallback;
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
    /// Caller must hold previewLock and have linkedPreviewGen set. Sends every queued job in order,
    /// then re-issues a pending wait so that it covers the jobs just sent.
    /// </summary>
    private void ContinueRequestPreview()
    {
        while (previewQueue.Count > 0)
        {
            BasePreviewGeneratorTask task = previewQueue.Dequeue();
            task.Do(linkedPreviewGen!);
        }

        if (callbackAfterWait != null)
            CmdWaitPreview(callbackAfterWait);
    }

    /// <summary>
    /// Does nothing unless a connected generator is linked.
    /// </summary>
    public void CmdClosePreview()
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare is null)
            return;

        lock (previewLock)
        {
            if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
            {
                linkedPreviewGen.rpc.action("rpcClosePreview", null, linkedPreviewGen, false);
            }
        }
    }

    /// <summary>
    /// Drops jobs not yet sent, then asks a connected generator to cancel its own work.
    /// </summary>
    public void CmdCancelPreview()
    {
        if (!ServiceClient.Singleton.IsConnected)
            return;
        if (ServiceClient.Singleton.appMaster.appShare is null)
            return;
            
        lock (previewLock)
        {
            previewQueue.Clear();
            if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
            {
                linkedPreviewGen.rpc.action("rpcCancelPreview", null, linkedPreviewGen, false);
            }
        }
    }

    /// <summary>
    /// Answers at once when there is nothing to wait for; otherwise waits on the generator, or
    /// defers until the generator link reply arrives.
    /// </summary>
    public void CmdWaitPreview(Action answer)
    {
        if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
        {
            answer();
            return;
        }
        
        lock (previewLock)
        {
            if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
            {
                // Remembered until the wait reply comes, so that the wait is re-issued after later
                // queued jobs.
                callbackAfterWait = answer;
                linkedPreviewGen.rpc.request("rpcWaitPreview", null, (res, data) =>
                {
                    lock (previewLock)
                    {
                        // A later wait may have replaced the stored callback, so only the matching
                        // one is cleared.
                        if (callbackAfterWait == answer)
                            callbackAfterWait = null;
                    }
                    answer();
                });
            }
            else if (previewGenIsLoading)
            {
                // Answered by ActivatePreviewGenerator's reply: through ContinueRequestPreview on
                // success, directly on failure.
                callbackAfterWait = answer;
            }
            else
            {
                SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                answer();
            }
        }
    }

    /// <summary>
    /// Clears the state tied to whichever peer went away; the preview queue is kept.
    /// </summary>
    public override void OnDisconnected(AppClient app)
    {
        base.OnDisconnected(app);

        if (app == linkedViewer)
        {
            linkedViewer = null;
            linkedProjectRef = null;
        }

        // When this client itself disconnects, any pending viewer wait ends and the parked marker
        // is dropped.
        if (app == this)
        {
            linkedViewerWaitLoading = false;
            linkedWaitMarker = null;
        }

        lock (previewLock)
        {
            if (app == linkedPreviewGen)
            {
                linkedPreviewGen = null;
            }
        }
    }

    /// <summary>
    /// When this client itself connects, the open document is announced again. onDocumentActive
    /// sees the same name and returns early, so the viewer link survives.
    /// </summary>
    public override void OnConnected(AppClient app)
    {
        base.OnConnected(app);
        if (this == app)
        {
            if (!string.IsNullOrEmpty(documentActive))
                PostAsBroadcast(new SMarkerApi
                {
                    code = SMarkerApi.Code.OnDocumentOpened,
                    file_name = documentActive,
                    model_name = modelActive,
                    result = 0
                });
        }
    }

    /// <summary>
    /// Updates local document state from the event first, then logs and broadcasts every event,
    /// including codes that have no local effect.
    /// </summary>
    public void PostAsBroadcast(SMarkerApi In)
    {
        // Is it possible to lose the USER_OPEN_DOCUMENT packet and not send it to the MasterApp?
        switch (In.code)
        {
            case SMarkerApi.Code.OnDocumentOpened:
            case SMarkerApi.Code.OnDocumentRenamed:
                switch (In.code)
                {
                    case SMarkerApi.Code.OnDocumentOpened:
                        onDocumentActive(In.file_name, In.model_name, false);
                        break;
                    case SMarkerApi.Code.OnDocumentRenamed:
                        // A rename applies only if it renames the current document; other renames
                        // are still broadcast but change nothing here.
                        if (string.Equals(documentActive, In.file_name_prev))
                            onDocumentActive(In.file_name, In.model_name, true);
                        break;
                }

                break;
            case SMarkerApi.Code.OnDocumentClosed:
                // Closing some other document leaves the current one active.
                if (string.Equals(documentActive, In.file_name))
                    onDocumentActive(null, null, false);
                break;
        }

        Log.Write(ralveto.Utils.GlobalConfig.LogFlag.REMOTE, $"PostAsBroadcast: {In.code}: [{In.file_name}]");
            
        PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
    }
}
