// Written from its callers (EntryPoint, ViewerMasterClashesImplementation, PlatformSpecific, the project
// screens and ViewerMasterShared's IViewerMaster): the viewer app's master, its link to the hub.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;

namespace DorviLin
{
    public class ViewerMaster : AppViewerMaster, IViewerMaster
    {
        public static ViewerMaster Instance { get; private set; }

        /// <summary>Raised on the main thread when the hub reports that a host app takes (true) or frees (false)
        /// the database of the open project.</summary>
        public static event Action<bool> OnLockHostDB;

        private RPC.Locker loadedProjectLocker;

        /// <summary>The app whose marker API close lock is held (ViewerMasterClashesImplementation), or null.</summary>
        public AppCommon MarkerApiCloseLockClient { get; private set; }

        public ViewerMaster() : base(null, (ulong)Process.GetCurrentProcess().MainWindowHandle) { }

        /// <summary>Creates the master, registers the viewer's RPC services and connects to the hub.</summary>
        public static void Initialize()
        {
            Instance = new ViewerMaster();
            ServiceClient.Singleton.Init(Instance, newAppMirror);
            ServiceClient.Singleton.Begin();
        }

        public static void OnAppQuit()
        {
            Instance?.LoadedProjectUnLock();
            ServiceClient.Singleton.End();
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (app is AppShareMirrorClient share)
                share.eventOnLockHost += onLockHost;
        }

        void onLockHost(string lockHostId, string folder, int peerId)
        {
            if (lockHostId == "LockHostDB" && vim.Marker.api.IsOpen()
                && string.Equals(folder, ProjectFolder(vim.Marker.api.CurrentProjectReference()), StringComparison.OrdinalIgnoreCase))
                vim.MainThreadActions.Add(() => OnLockHostDB?.Invoke(peerId >= 0));
        }

        static string ProjectFolder(ProjectReference reference) =>
            (string.IsNullOrEmpty(reference.FilePath) ? reference.BucketName : ProjectReference.GetFolderName(reference.FilePath)).ToLowerInvariant();

        int lockHolder(string lockHostId, ProjectReference reference) =>
            reference == null || appShare == null ? -1 : appShare.GetLockHost(lockHostId, ProjectFolder(reference));

        public bool IsLockHostDB => vim.Marker.api.IsOpen() && IsLockHostDBProject(vim.Marker.api.CurrentProjectReference());

        public bool IsLockHostDBProject(ProjectReference reference) => lockHolder("LockHostDB", reference) >= 0;

        /// <summary>Another app (a second viewer) has the project open: it holds the project's lock.</summary>
        public bool IsOtherViewerActive(ProjectReference reference)
        {
            var holder = lockHolder("LockHostProject", reference);
            return holder >= 0 && holder != PeerID;
        }

        /// <summary>An app holds the project or its database, so its local data must stay; unknown without the hub.</summary>
        public bool IsBlockerLaunched(ProjectReference reference) =>
            appShare == null || lockHolder("LockHostProject", reference) >= 0 || IsLockHostDBProject(reference);

        /// <summary>The project cache may be collected when no other app uses the project (the open one by default).</summary>
        public bool IsEnableGC(ProjectReference reference = null)
        {
            reference ??= vim.Marker.api.CurrentProjectReference();
            return appShare != null && !IsLockHostDBProject(reference) && !IsOtherViewerActive(reference);
        }

        public bool LoadedProjectIsLocked => loadedProjectLocker != null;

        /// <summary>Takes the hub's lock on the project the viewer opens; false when another app holds it.</summary>
        public async Task<bool> LoadedProjectLockAsync(vim.AppOp.Context ctx, ProjectReference reference)
        {
            LoadedProjectUnLock();
            if (appShare == null) return false;
            var r = await appShare.rpc.TryLockAsync("rpcLockHostProject", ProjectFolder(reference));
            loadedProjectLocker = r.locker;
            return r.locker != null;
        }

        public void LoadedProjectUnLock()
        {
            loadedProjectLocker?.Dispose();
            loadedProjectLocker = null;
        }

        public bool IsMarkerApiCloseLocked => MarkerApiCloseLockClient != null;

        public bool MarkerApiCloseLock(AppCommon app)
        {
            if (MarkerApiCloseLockClient != null && MarkerApiCloseLockClient != app) return false;
            MarkerApiCloseLockClient = app;
            return true;
        }

        public void MarkerApiCloseUnLock(AppCommon app)
        {
            if (MarkerApiCloseLockClient == app) MarkerApiCloseLockClient = null;
        }

        /// <summary>No app but the hub and this viewer is connected.</summary>
        public bool IsNotExistOtherApps() => ServiceClient.Singleton.Count(app => app != this && app != appShare && app.IsConnected) == 0;

        /// <summary>Asks the hub to import each file into the open project.</summary>
        public void ActivateImport(string[] paths)
        {
            foreach (var path in paths)
                rpc.request(appShare, "rpcRequestImport", MsgArg.SerializeToBytes(new MsgArg { asString = path }), (res, data) =>
                {
                    if (data != null && MsgArg.Deserialize(data).asInt.val != (int)Result.Success)
                        Log.Write($"Import {path}: {MsgArg.Deserialize(data).asString}");
                });
        }

        /// <summary>Asks the hub for the UNC form of a path; the path itself when the hub gives none.</summary>
        public void ValidateUNC(string value, Action<string> answer)
        {
            appShare.rpc.request("rpcRequestValidateUNC", MsgArg.SerializeToBytes(new MsgArg { asString = value }), (res, data) =>
                answer(res == RPC.Result.Ok && data != null ? MsgArg.Deserialize(data).asString : value));
        }

        public Task<string> ValidateUNCAsync(string value)
        {
            var tcs = new TaskCompletionSource<string>();
            ValidateUNC(value, tcs.SetResult);
            return tcs.Task;
        }

        /// <summary>The CAD app switchbacks go to: the first connected CAD with a document open.</summary>
        AppCadMirrorClient LinkedCad => ServiceClient.Singleton.FindApp<AppCadMirrorClient>(cad => cad.IsConnected && cad.documentActive != null);

        public bool HasLinkedCad() => LinkedCad != null;

        public vim.HostApp.Id LinkedCadId => LinkedCad is AppCadMirrorClient cad ? Converters.HostAppId(cad.config.type) : 0;

        public string LinkedCadFullId => LinkedCad?.config.custom_id;

        public string LinkedCadActiveModel => LinkedCad?.ModelName;

        public bool LinkedCadSupportsSwitchback => HasLinkedCad() && vim.HostApp.IsPluginSupportSwitchbackLink(LinkedCadId);

        AppCadMirrorClient switchbackLinkCad;
        string switchbackLinkDocument;
        vim.SwitchbackLink switchbackLink;

        /// <summary>The linked CAD document's switchback link; null until UpdateSwitchbackLinkAsync got it, or when the
        /// linked CAD or its document changed since.</summary>
        public vim.SwitchbackLink LinkedCadSwitchbackLink
        {
            get
            {
                var cad = LinkedCad;
                return cad != null && cad == switchbackLinkCad && cad.documentActive == switchbackLinkDocument ? switchbackLink : null;
            }
        }

        public vim.Transform_d SwitchbackLinkTransform => LinkedCadSwitchbackLink?.WorldToLocal;

        /// <summary>The link gives no world-to-local transform (the platform's unit transform is used instead).</summary>
        public bool IsInvalidSwitchbackLinkTransform => SwitchbackLinkTransform == null;

        /// <summary>Asks the hub for the linked CAD's switchback link (the share GUI exports the link); ends without one
        /// when there is no linked CAD or no answer.</summary>
        public async Task UpdateSwitchbackLinkAsync(CancellationToken cancellationToken)
        {
            var cad = LinkedCad;
            if (cad == null || appShare == null) return;
            var document = cad.documentActive;
            var tcs = new TaskCompletionSource<byte[]>();
            rpc.request(appShare, "rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = cad.PeerID } }),
                (res, data) => tcs.TrySetResult(res == RPC.Result.Ok ? data : null));
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            {
                var data = await tcs.Task;
                var link = data == null ? null : MsgArg.Deserialize(data).asBinary;
                if (link == null) return;
                switchbackLink = vim.SwitchbackLink.Deserialize(link);
                switchbackLinkCad = cad;
                switchbackLinkDocument = document;
            }
        }

        /// <summary>Sends a request to the linked CAD; answer gets its reply, or default when there is no linked CAD or it
        /// fails or gives none (on the main thread when asked).</summary>
        public void RequestCad<TRequest, TResponse>(string method, TRequest request, Func<TRequest, byte[]> serialize,
            Func<byte[], TResponse> deserialize, Action<TResponse> answer, bool onMainThread)
        {
            void reply(TResponse response)
            {
                if (onMainThread) vim.MainThreadActions.Add(() => answer(response));
                else answer(response);
            }
            var cad = LinkedCad;
            if (cad == null) { reply(default); return; }
            cad.rpc.request(method, serialize(request), (res, data) =>
            {
                var response = default(TResponse);
                if (res == RPC.Result.Ok && data != null)
                    try { response = deserialize(data); }
                    catch (Exception e) { Log.Write(e.ToString()); }
                reply(response);
            });
        }
    }
}
