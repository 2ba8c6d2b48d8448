/*
 * Synchronises a shared camera session between users. As master, the client publishes its camera
 * pose and a numbered set of view properties: field of view, clipping, sheet, loaded heads, visual
 * operations, selection and clashes. As slave, it receives those properties and applies them to
 * the local scene. OnCameraShare_LocalUser_State switches between MasterState, SlaveState and
 * FreeState, and settings and scene events are forwarded to whichever MasterState exists. Larger
 * selection and clash payloads can be compressed and, for projects not on local storage, written
 * under a per-session share folder and moved through project storage by hash, so property messages
 * carry only the hash. Project, license and mail notifications are also handled here, refreshing
 * project info, permissions and team data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using UnityEngine;
using amazon.lib;
using amazon.lib.Notifier;
using vim.SearchProto;
using vim.AppOp;
using Utils = ralveto.Utils;

using Obj = Notifier.protocol.Obj;
using ObjFloats = Notifier.protocol.ObjFloats;
using ShareClashes = Notifier.protocol.ShareClashes;
using SheetPort = Notifier.protocol.SheetPort;

using aux;
using ShareSelection = Notifier.protocol.ShareSelection;

/// <summary>
/// Extends NetworkBaseClient with camera sharing and notification handling; the base calls the
/// On... overrides, and the three nested state classes hold the role-specific work.
/// </summary>
public class NetworkClient : NetworkBaseClient
{
    /// <summary>
    /// Cache behind cameraTransform, filled on the first access after UnityHelpersShared.Camera3d
    /// exists.
    /// </summary>
    Transform _cameraTransform = null;
    Transform cameraTransform {
        get {
            // Unity's overloaded null comparison treats a destroyed transform as null, so a
            // destroyed camera causes a fresh lookup instead of returning a dead reference.
            if (_cameraTransform != null) return _cameraTransform;
            // While Camera3d is missing this stores null, so every access retries until the camera
            // appears; callers must handle a null result.
            _cameraTransform = UnityHelpersShared.Camera3d != null ? UnityHelpersShared.Camera3d.gameObject.transform : null;
            return _cameraTransform;
        }
    }

    /// <summary>
    /// True while the local camera follows poses received from the share; set through
    /// OnSetCameraControl.
    /// </summary>
    bool cameraRemoteControl = false;
    /// <summary>
    /// Makes the next LateUpdate jump straight to the received pose instead of interpolating from a
    /// stale one.
    /// </summary>
    bool cameraFirstUpdate = false;
    /// <summary>
    /// Set once OnGetCameraPosition has stored a valid pose; LateUpdate drives the camera only
    /// after that, so no default pose is ever applied.
    /// </summary>
    bool cameraPosResived = false;
    /// <summary>
    /// cameraV and cameraR hold the last received target pose; cameraVupdate and cameraRupdate hold
    /// the smoothed pose actually applied each frame.
    /// </summary>
    Vector3 cameraV;
    Vector3 cameraVupdate;
    Quaternion cameraR;
    Quaternion cameraRupdate;
    /// <summary>
    /// Pose sent in the last post and the time it last changed; OnPostCameraPosition uses them to
    /// stop posting a still camera after two seconds.
    /// </summary>
    Vector3 cameraPostPosition;
    Quaternion cameraPostRotation;
    float cameraPostChangedTime;
    /// <summary>
    /// Slave count seen at the last sync; a change restarts the two-second posting window.
    /// </summary>
    int cametaPostSlaves;

    /// <summary>
    /// Values of op.code in project notifications; codes not listed reach the default branch and
    /// are ignored.
    /// </summary>
    enum ProjectOperationCode
    {
        PROJECT_DELETED = 1,
        PROJECT_ARCHIVED = 2,
        USER_REMOVED = 3,
        USER_LICENSE_MIGRATED = 4,
    }

    /// <summary>
    /// Values of op.code in license notifications, matched in OnLicense_Operation; unlisted values
    /// are ignored.
    /// </summary>
    enum LicenseOperationCode
    {
        INVITE_APPROVED = 1,
        USER_LANDED = 2,
        USER_INVITED = 3,
        LICENSE_REMOVED = 4,
        USER_REMOVED = 5,
        LICENSE_UPDATED = 8,
        USER_REJOINED = 9,
    }

    /// <summary>
    /// Only PROJECT_MSG is acted on by OnMail_Operation.
    /// </summary>
    enum MailOperationCode
    {
        PROJECT_MSG = 1,
    }

    /// <summary>
    /// Only a real change of mode resets the receive state: the old pose is discarded and the first
    /// pose received afterwards is applied without smoothing. Repeating the same value leaves
    /// interpolation undisturbed.
    /// </summary>
    protected override void OnSetCameraControl(bool bRemoteControl)
    {
        if (cameraRemoteControl != bRemoteControl)
        {
            cameraRemoteControl = bRemoteControl;
            cameraFirstUpdate = true;
            cameraPosResived = false;
        }
    }

    /// <summary>
    /// While this client is master, a change in the number of slaves restarts the posting window,
    /// so a newly joined slave receives the current pose even if the camera is not moving.
    /// </summary>
    protected override void OnCameraShareSyncStates()
    {
        base.OnCameraShareSyncStates();
        if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
        {
            var slaves = LocalUser.CameraShare_Slaves;
            if (cametaPostSlaves != slaves)
            {
                cameraPostChangedTime = Time.realtimeSinceStartup;
                cametaPostSlaves = slaves;
            }
        }
    }
    /// <summary>
    /// Publishes the 3D camera pose as seven floats, position x, y, z followed by rotation
    /// quaternion x, y, z, w, which is the layout OnGetCameraPosition reads. Posting stops two
    /// seconds after the last movement.
    /// </summary>
    protected override void OnPostCameraPosition()
    {
        if (cameraTransform == null) return;
        // Orthographic views are not shared; only a perspective Camera3d is posted.
        if (UnityHelpersShared.Camera3d == null || UnityHelpersShared.Camera3d.orthographic) return;

        var curTime = Time.realtimeSinceStartup;

        // Movement counts when the position moves more than 0.1 units or the Euler angles differ
        // by more than 0.001 from the last posted pose; smaller drift is treated as still.
        if (Vector3.Distance(cameraPostPosition, cameraTransform.position) > 0.1f
            || Vector3.Distance(cameraPostRotation.eulerAngles, cameraTransform.rotation.eulerAngles) > 0.001f
        )
        {
            cameraPostChangedTime = curTime;
        }
        else
        {
            // For a still camera, posts continue until two seconds have passed since the last
            // change. For example, a camera stopped at time 10.0 is still posted at 11.5 but not
            // at 12.5.
            if (curTime - cameraPostChangedTime > 2.0f) return;
        }
        // Stored only when a post is made, so the comparison above is always against the last pose
        // actually sent.
        cameraPostPosition = cameraTransform.position;
        cameraPostRotation = cameraTransform.rotation;

        var raw = new float[]
        {
            cameraTransform.position.x,
            cameraTransform.position.y,
            cameraTransform.position.z,

            cameraTransform.rotation.x,
            cameraTransform.rotation.y,
            cameraTransform.rotation.z,
            cameraTransform.rotation.w
        };
        PostCameraPosition(raw);
    }
    /// <summary>
    /// Receives a pose in the layout written by OnPostCameraPosition and drops arrays of any other
    /// length. It only stores the target; LateUpdate applies it.
    /// </summary>
    protected override void OnGetCameraPosition(float[] raw)
    {
        if (cameraTransform == null || raw == null || raw.Length != 7) return;
        cameraV = new Vector3(raw[0], raw[1], raw[2]);
        // The quaternion is taken as received, with no normalisation.
        cameraR = new Quaternion(raw[3], raw[4], raw[5], raw[6]);
        cameraPosResived = true;
    }
    /// <summary>
    /// Applies the received pose every frame while under remote control, converting the rotation to
    /// forward and up vectors for the platform camera call.
    /// </summary>
    public override void LateUpdate()
    {
        if (cameraTransform != null)
        {
            if (cameraRemoteControl && cameraPosResived)
            {
                // The first pose after a mode change is applied exactly, with no blend from the
                // previous view.
                if (cameraFirstUpdate)
                {
                    cameraFirstUpdate = false;
                    cameraVupdate = cameraV;
                    cameraRupdate = cameraR;
                }
                else
                {
                    // Exponential smoothing moves a fraction deltaTime * 7 of the remaining gap
                    // each frame. At 60 frames per second that fraction is about 0.117, roughly 12
                    // percent per frame. Above a deltaTime of 1/7 second the factor exceeds 1, and
                    // Lerp and Slerp clamp it, so the camera snaps to the target.
                    cameraVupdate = Vector3.Lerp(cameraVupdate, cameraV, Time.deltaTime * 7);
                    cameraRupdate = Quaternion.Slerp(cameraRupdate, cameraR, Time.deltaTime * 7);
                }
                // Rotating the unit up and forward axes by the smoothed quaternion gives the
                // orientation in the vector form SetCameraTransformation takes.
                var up = cameraRupdate * Vector3.up;
                var forward = cameraRupdate * Vector3.forward;
                // A camera received from the share keeps this motion from being reported as a local camera change.
                SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(cameraVupdate, forward, up, true, false);
            }
        }
    }




    /// <summary>
    /// Forwards settings and scene changes to the master logic. It is subscribed once, from the
    /// constructor, and each handler checks masterState, so events are dropped whenever this client
    /// is not master.
    /// </summary>
    void cameraShareSubscribeEvents()
    {
        SettingsServiceBase.Instance.CurrentSettings.FOVChanged += (arg) => 
        {
            masterState?.OnFovChanged(arg);
        };
        SettingsServiceBase.Instance.CurrentSettings.VisibilityDistanceChanged += (arg) =>
        {
            masterState?.OnVisibilityDistanceChanged(arg);
        };
        SettingsServiceBase.Instance.CurrentSettings.CameraHeightChanged += (arg) =>
        {
            masterState?.OnCameraHeightChanged(arg);
        };
        SceneBuilder.ClippingChanging += (arg) =>
        {
            masterState?.OnClippingChanged(arg);
        };
        // A sheet change hands over the sheet id, port id and position together;
        // OnSheetPortChanged publishes both the position and the sheet/port pair.
        Singleton<SceneSheet>.Instance.visibleSheetChanged += (arg0, arg1, arg2) =>
        {
            masterState?.OnSheetPortChanged(arg0, arg1, arg2);
        };
        Singleton<SceneSheet>.Instance.positionChanged += (arg) =>
        {
            masterState?.OnSheetPortPositionChanged(arg);
        };
    }


    /// <summary>
    /// Shared base for master, slave and free behaviour. It holds the owning client and builds the
    /// share-folder paths and clipping float layouts that both sides must agree on.
    /// </summary>
    class CommonState
    {
        /// <summary>
        /// Owning client, used for LocalUser and LocalEvvirelPlayer.
        /// </summary>
        protected NetworkClient THIS;

        /// <summary>
        /// Every share path lives below this folder in the project folder; shareFolder is the
        /// per-session name appended to it.
        /// </summary>
        const string rootShareFolder = ".shared/";
        /// <summary>
        /// Empty until a master generates a name in PostAllProps or a slave accepts one from key 1;
        /// while it is empty, paths point at the root share folder itself.
        /// </summary>
        protected string shareFolder = string.Empty;
        protected string ShareFolder()
        {
            return rootShareFolder + shareFolder;
        }
        /// <summary>
        /// The local folder is the project file's directory, plus the project name without
        /// extension, plus the share folder. For ProjectPath /data/site.prj and shareFolder 123 the
        /// result is /data/site/.shared/123.
        /// </summary>
        protected string ShareLocalFolder()
        {
            var prj = SceneBuilder.Instance.project;
            return Path.Combine(Path.Combine(Path.GetDirectoryName(prj.ProjectPath), Path.GetFileNameWithoutExtension(prj.ProjectPath)), ShareFolder());
        }
        protected string ShareLocalFilePath(string fileName) {
            return Path.Combine(ShareLocalFolder(), fileName);
        }
        /// <summary>
        /// Validates a share folder name received from the master by resolving it under the root
        /// share folder; it is accepted only if the result is the root or lies beneath it. Any
        /// exception while building the paths is logged and counts as outside.
        /// </summary>
        protected bool IsShareFolderInsideRoot(string folder)
        {
            try
            {
                var prj = SceneBuilder.Instance.project;
                var projectFolder = Path.Combine(Path.GetDirectoryName(prj.ProjectPath), Path.GetFileNameWithoutExtension(prj.ProjectPath));
                var root = Path.GetFullPath(Path.Combine(projectFolder, rootShareFolder));
                // Trailing separators are trimmed so the root compares equal to itself with or
                // without a final slash.
                var rootTrimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(projectFolder, rootShareFolder + (folder ?? string.Empty)));
                var fullTrimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A null or empty folder resolves to the root itself and is accepted.
                if (string.Equals(fullTrimmed, rootTrimmed, StringComparison.Ordinal))
                {
                    return true;
                }
                // Requiring a separator after the root keeps a sibling such as /data/site/.sharedX
                // from matching /data/site/.shared. A name like ../x resolves to /data/site/x and
                // is rejected.
                return fullTrimmed.StartsWith(rootTrimmed + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    || fullTrimmed.StartsWith(rootTrimmed + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
        }
        protected string ShareCloudFolder()
        {
            return ShareFolder();
        }
        /// <summary>
        /// Cloud paths always use forward slashes, unlike the local ones built with Path.Combine;
        /// the file name passed in is the decimal hash.
        /// </summary>
        protected string ShareCloudFilePath(string fileName) {
            return ShareCloudFolder() + "/" + fileName;
        }
        /// <summary>
        /// Flattens the clipping box into five floats per plane: normal x, y, z, then d1 and d2. A
        /// box with three planes gives 15 floats, the count SlaveState.updateClipping recognises as
        /// a box.
        /// </summary>
        protected List<float> GetDataFromCube(SceneBuilder.ClippingBox box)
        {
            var res = new List<float>();
            for (int i = 0; i < box.planes.Length; i++)
            {
                var plane = box.planes[i];
                res.Add(plane.n.x);
                res.Add(plane.n.y);
                res.Add(plane.n.z);
                res.Add(plane.d1);
                res.Add(plane.d2);
            }
            return res;
        }
        /// <summary>
        /// Seven floats: the plane normal, the plane distance, then the cut gizmo position.
        /// SlaveState.updateClipping treats a seven-float list as a section plane.
        /// </summary>
        protected List<float> GetDataFromPlane(Plane plane, Vector3 pos)
        {
            return new List<float>() { plane.normal.x, plane.normal.y, plane.normal.z, plane.distance, pos.x, pos.y, pos.z };
        }

        public CommonState(NetworkClient THIS)
        {
            this.THIS = THIS;
        }
    }
    /// <summary>
    /// Publishes this client's view as numbered master properties, read under the same keys by
    /// SlaveState.onUpdateMasterProps. The keys are: 1 share folder, 2 loaded heads preset, 3 field
    /// of view, 4 visibility distance, 5 camera height, 6 clipping, 7 sheet and port, 8 sheet
    /// position, 9 last interacted item, 10 visual operations, 11 selection, 12 clashes.
    /// </summary>
    class MasterState : CommonState
    {
        /// <summary>
        /// Changes collected while the scene builder's visual-state cache lock counter is nonzero;
        /// they are merged into the next post that gets through.
        /// </summary>
        SceneBuilder.ChangedVisualState changed_cached;

        /// <summary>
        /// Hashes of selection payloads already uploaded to the share folder, each with the entry
        /// that was sent; a repeated condition reuses it instead of uploading again.
        /// </summary>
        Dictionary<long, ShareSelection> selectionMap = new Dictionary<long, ShareSelection>();
        /// <summary>
        /// Hashes of clash payloads already uploaded; postClashes skips the upload for these.
        /// </summary>
        HashSet<long> clashesSet = new HashSet<long>();

        /// <summary>
        /// The lowercase helpers only add their key to a caller's dictionary, so PostAllProps can
        /// send several values in one SetMasterProperties call; the public On... forms send a
        /// single key at once.
        /// </summary>
        private void onFovChanged(Dictionary<int, Obj> props, float fov)
        {
            // Dictionary.Add throws if key 3 is already present, so each helper must be called at
            // most once per dictionary.
            props.Add(3, new Obj(fov));
        }
        public void OnFovChanged(float fov)
        {
            var props = new Dictionary<int, Obj>(1);
            onFovChanged(props, fov);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        private void onVisibilityDistanceChanged(Dictionary<int, Obj> props, float dist)
        {
            props.Add(4, new Obj(dist));
        }
        public void OnVisibilityDistanceChanged(float dist)
        {
            var props = new Dictionary<int, Obj>(1);
            onVisibilityDistanceChanged(props, dist);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        private void onCameraHeightChanged(Dictionary<int, Obj> props, float height)
        {
            props.Add(5, new Obj(height));
        }
        public void OnCameraHeightChanged(float height)
        {
            var props = new Dictionary<int, Obj>(1);
            onCameraHeightChanged(props, height);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        /// <summary>
        /// Sends key 9 with the serialized last interacted tree item, or with null bytes when there
        /// is none or it is not valid; the slave ignores a null value and keeps its own.
        /// </summary>
        private void onShowObjectInfoChanged()
        {
            var props = new Dictionary<int, Obj>(1);
            byte[] val = null;
            if (SceneBuilder.Instance?.TreeModel?.LastInteracted.HasValue == true)
            {
                var entity = SceneBuilder.Instance.TreeModel.LastInteracted.Value;
                if (entity.IsValid && SceneBuilder.Instance.TreeModel.GetSelectionStorageItemLIIL(entity, out var selectedItem))
                {
                    val = SelectionStorageItemLIIL.SerializeToBytes(selectedItem);
                }
            }
            props.Add(9, new Obj(val));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        /// <summary>
        /// Builds the clipping payload: 15 floats for a box, seven for a section plane, and an
        /// empty list when clipping is off or neither mode applies. The slave treats an empty list
        /// as clipping disabled.
        /// </summary>
        private void onClippingChanged(Dictionary<int, Obj> props, bool clipping)
        {
            var float_stor = new List<float>();
            if (clipping && SceneBuilder.Instance != null)
            {
                if (SceneBuilder.Instance.IsClippingCube)
                {
                    float_stor.AddRange(GetDataFromCube(SceneBuilder.Instance.clippingBox));
                }
                else if (SceneBuilder.Instance.IsSectionClipping)
                {
                    var plane = SceneBuilder.Instance.ClippingPlane;
                    var pos = Singleton<SectionPlaneModel>.Instance.GetCutGizmoPosition();
                    float_stor.AddRange(GetDataFromPlane(plane, pos));
                }
            }
            var bytes = ObjFloats.SerializeToBytes(new ObjFloats() { val = float_stor });

            var rProps = THIS.LocalEvvirelPlayer.MasterProperties;
            // If the bytes match the value already published under key 6, the dictionary is left
            // untouched, so no duplicate update goes out.
            if (rProps.ContainsKey(6) && Utils.IsEquals(rProps[6].asBytes, bytes))
            {
                return;
            }
            props.Add(6, new Obj(bytes));
        }
        public void OnClippingChanged(bool clipping)
        {
            var props = new Dictionary<int, Obj>(1);
            onClippingChanged(props, clipping);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }
        /// <summary>
        /// The position is published first, under key 8. The slave's updateSheetPort places the
        /// sheet at the last position it stored from key 8, so the pair under key 7 follows it.
        /// </summary>
        public void OnSheetPortChanged(string sheetId, string portId, Vector3 position)
        {
            OnSheetPortPositionChanged(position);

            var props = new Dictionary<int, Obj>(1);
            var storage = SheetPort.SerializeToBytes(new SheetPort() { SheetId = sheetId, PortId = portId });
            props.Add(7, new Obj(storage));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        public void OnSheetPortPositionChanged(Vector3 position)
        {
            var props = new Dictionary<int, Obj>(1);
            var float_stor = new List<float>() { position.x, position.y, position.z };
            var bytes = ObjFloats.SerializeToBytes(new ObjFloats() { val = float_stor });

            var rProps = THIS.LocalEvvirelPlayer.MasterProperties;
            // Skips sending when the bytes already published under key 8 match.
            if (rProps.ContainsKey(8) && Utils.IsEquals(rProps[8].asBytes, bytes))
            {
                return;
            }
            props.Add(8, new Obj(bytes));
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        /// <summary>
        /// Posts the current loaded-heads link preset under key 2 unless identical bytes are
        /// already published. On the slave, key 2 triggers a heads load that holds back later
        /// property batches until it finishes.
        /// </summary>
        public void OnHeadsLoadedChanged()
        {
            var linkPreset = SceneBuilder.Instance.TreeModel.LinkPreset_CreateFromCurrent(string.Empty);
            var rProps = THIS.LocalEvvirelPlayer.MasterProperties;
            if (rProps.ContainsKey(2) && Utils.IsEquals(rProps[2].asBytes, linkPreset.storage))
            {
                return;
            }
            var props = new Dictionary<int, Obj>(1) { { 2, new Obj(linkPreset.storage) } };
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }
        /// <summary>
        /// Entry point for scene visual changes. LastInteracted is sent at once. The rest is
        /// deferred by a yield, merged with cached changes, and posted through the scene operations
        /// queue only if hidden, color, transparency, require or selection changed.
        /// </summary>
        public async void TryMasterPostVisualState(SceneBuilder.ChangedVisualState changed)
        {
            if (changed.LastInteracted)
            {
                onShowObjectInfoChanged();
            }

            // Apart from LastInteracted, nothing is sent unless this client is master.
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master) return;

            // Yields so the caller finishes first. The role can change in the meantime, so the
            // master check is repeated right after.
            await Task.Yield();

            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master) return;

            // While the cache lock is held, the change is only accumulated, and a later call made
            // with the lock released carries it out. A null SceneBuilder also lands here, because
            // null compared with 0 is not equal.
            if (SceneBuilder.Instance?.ChangedVisualStateCacheLockCounter != 0)
            {
                changed_cached.Merge(changed);
                return;
            }

            // Pending cached changes are folded into this one and the cache is reset, so each
            // cached change is posted once.
            changed.Merge(changed_cached);
            changed_cached = new SceneBuilder.ChangedVisualState();

            if (!changed.Hidden 
                && !changed.Color 
                && !changed.Transparency
                && !changed.Require
                && !changed.Selection
            )
            {
                return;
            }

            // Posting runs as a threading operation in the scene operations queue, which supplies
            // the cancel token passed to tryMasterPostVisualState.
            await SceneOperationsQueue.Instance.EnqueueThreadingOperation("TryMasterPostVisualState", (cancelToken) =>
            {
                return tryMasterPostVisualState(cancelToken, changed);
            });
        }


        CancellationTokenSource postVOCancellationTokenSource = null;
        CancellationTokenSource postSelectionCancellationTokenSource = null;
        /// <summary>
        /// Runs inside the scene operations queue. It gathers the current visual operations,
        /// filters them by what changed and prepares them, then hands the color-type operations to
        /// postVO and the first selection to postSelection.
        /// </summary>
        async Task<SceneBuilder.TreeModelResult> tryMasterPostVisualState(CancellationToken cancellationToken, SceneBuilder.ChangedVisualState changed)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master) return SceneBuilder.TreeModelResult.OK;

            var prepareCancelToken = new SceneBuilder.TreeModelCancelToken();
            // Cancellation of the queue token is forwarded to the tree model's prepare token;
            // disposing the registration at the end of the block stops later cancellations from
            // reaching it.
            using (var registration = cancellationToken.Register(() =>
            {
                if (SceneBuilder.Instance != null)
                {
                    if (SceneBuilder.Instance.TreeModel != null)
                    {
                        SceneBuilder.Instance.TreeModel?.Cancel(prepareCancelToken);
                    }
                }
            }))
            {
                var VOs = SceneBuilder.Instance.TreeModel.GetVisualOperations();
                VOs = SceneBuilder.Instance.TreeModel.RemoveIgnoredVisualOperations(VOs, false);

                var isColored = changed.Hidden || changed.Color || changed.Transparency || changed.Require;
                var isSelected = changed.Selection;

                // With no color-type change, only Selection operations remain. With color-type
                // changes but no selection change, Selection operations are dropped. With both,
                // all operations stay. For example, operations [Color, Selection, Hidden] with
                // only Selection changed become [Selection].
                if (!isColored)
                {
                    // Iterating from the end keeps the indices valid while removing.
                    for (int i = VOs.Count - 1; i >= 0; i--)
                    {
                        if (VOs[i].Op != SceneBuilder.VisualOperationEnum.Selection)
                        {
                            VOs.RemoveAt(i);
                        }
                    }
                }
                else if (!isSelected)
                {
                    for (int i = VOs.Count - 1; i >= 0; i--)
                    {
                        if (VOs[i].Op != SceneBuilder.VisualOperationEnum.Selection)
                        {
                            continue;
                        }
                        VOs.RemoveAt(i);
                    }
                }

                var prepareResult = await SceneBuilder.Instance.TreeModel.PrepareForSaveAsync(VOs, false, prepareCancelToken);
                // A failed or cancelled prepare returns its result, and nothing is posted.
                if (prepareResult != SceneBuilder.TreeModelResult.OK) return prepareResult;

                Notifier.protocol.ShareVisualOperations vops = null;
                Notifier.protocol.ShareSelection selection = null;

                if (isColored)
                {
                    vops = new Notifier.protocol.ShareVisualOperations() { items = new List<Notifier.protocol.ShareVisualOperation>() };
                    foreach (var vo in VOs)
                    {
                        if (vo.Op == SceneBuilder.VisualOperationEnum.Selection) continue;
                        // The color is packed into one int, with r in the top byte down to a in
                        // the lowest; channel values 255, 128, 0, 255 give the bit pattern
                        // 0xFF8000FF.
                        var svo = new Notifier.protocol.ShareVisualOperation()
                        {
                            op = (int)vo.Op,
                            color = ((int)vo.Color.r << 24) | ((int)vo.Color.g << 16) | ((int)vo.Color.b << 8) | ((int)vo.Color.a)
                        };
                        // Only the condition is filled in here; prepateSelection inside postVO
                        // turns it into inline storage or a hash.
                        if (vo.Selection != null)
                        {
                            svo.selection = new Notifier.protocol.ShareSelection() { smartSelectionCondition = vo.Selection.create(false) };
                        }
                        vops.items.Add(svo);
                    }

                    // Cancelling the previous post before starting a new one means only the latest
                    // set of operations is published if uploads overlap.
                    postVOCancellationTokenSource?.Cancel();
                    postVOCancellationTokenSource = new CancellationTokenSource();
                    postVO(postVOCancellationTokenSource.Token, vops);
                }

                if (isSelected)
                {
                    // Only the first Selection operation that has a condition is shared; later
                    // ones are ignored.
                    foreach (var vo in VOs)
                    {
                        if (vo.Op != SceneBuilder.VisualOperationEnum.Selection) continue;
                        if (vo.Selection == null) continue;
                        selection = new Notifier.protocol.ShareSelection() { smartSelectionCondition = vo.Selection.create(false) };
                        break;
                    }
                    if (selection != null)
                    {
                        postSelectionCancellationTokenSource?.Cancel();
                        postSelectionCancellationTokenSource = new CancellationTokenSource();
                        postSelection(postSelectionCancellationTokenSource.Token, selection);
                    }
                }
            }
            return SceneBuilder.TreeModelResult.OK;
        }
        /// <summary>
        /// Encodes a selection condition for sending. Up to 100 bytes, it goes inline unchanged;
        /// above that, it is compressed and marked as format 1. If it is still above 100 bytes on a
        /// project not on local storage, it is replaced by a hash, and the compressed data is
        /// written to the share folder and queued for upload into tasks.
        /// </summary>
        private void prepateSelection(Context ctx, ShareSelection selection, List<Task<ResultInfo>> tasks)
        {
            if (selection?.smartSelectionCondition != null)
            {
                var storage = SmartSelectionCondition.SerializeToBytes(selection.smartSelectionCondition);
                if (storage.Length > 100)
                {
                    var mStream = Utils.Compress(storage);
                    selection.storage = mStream.ToArray();
                    selection.format = 1;
                    if (mStream.Length > 100 && SceneBuilder.Instance.project.IsLocalStorage == false)
                    {
                        // The hash is taken over the uncompressed serialized condition, so
                        // identical conditions map to the same file name.
                        var hash = (long)vim.Hash.Long(storage, 0);
                        // A hash already in selectionMap was uploaded earlier, so the recorded
                        // entry is applied through Set and no upload task is added.
                        if (selectionMap.ContainsKey(hash))
                        {
                            selection.Set(selectionMap[hash]);
                        }
                        else
                        {
                            selection.hash = hash;
                            // The message then carries only the hash; the slave fetches the file
                            // named by it.
                            selection.storage = null;
                            var ShareFolder = ShareLocalFolder();
                            try
                            {
                                if (!Directory.Exists(ShareFolder))
                                {
                                    Directory.CreateDirectory(ShareFolder);
                                }
                                var shareCloudFileName = hash.ToString();
                                var shareLocalFilePath = ShareLocalFilePath(shareCloudFileName);
                                // An existing local file with this name is kept, and the upload is
                                // still queued.
                                if (!File.Exists(shareLocalFilePath))
                                {
                                    File.WriteAllBytes(shareLocalFilePath, mStream.ToArray());
                                }

                                // The upload is only started here; the caller awaits all tasks and
                                // checks their results before publishing.
                                tasks.Add(Web.UploadProjectStorageAsync(ctx, null, SceneBuilder.Instance.project, shareLocalFilePath, ShareCloudFilePath(shareCloudFileName)));
                            }
                            catch (System.Exception ex)
                            {
                                // Local write errors are logged and swallowed, leaving the
                                // selection with a hash but no upload task.
                                Log.Write(ex.ToString());
                            }
                        }
                    }
                }
                else
                {
                    selection.storage = storage;
                }
            }
        }

        /// <summary>
        /// Publishes visual operations under key 10 on a background task. Selections are encoded
        /// and uploaded first. Publishing happens on the UI context only if no upload failed,
        /// nothing was cancelled and the client is still master.
        /// </summary>
        void postVO(CancellationToken cancellationToken, Notifier.protocol.ShareVisualOperations vops)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(cancellationToken, "NetworkClient.MasterState.PostVO", async (vim.AppOp.Context ctx) =>
                {
                    List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>();
                    var props = new Dictionary<int, Obj>();

                    foreach (var vop in vops.items)
                    {
                        prepateSelection(ctx, vop.selection, tasks);
                    }

                    // Serialized after prepateSelection has replaced conditions with storage or
                    // hashes, so the sent bytes carry that encoding.
                    props.Add(10, new Obj(Notifier.protocol.ShareVisualOperations.SerializeToBytes(vops)));

                    ResultInfo[] results = null;
                    if (tasks.Count > 0)
                    {
                        results = await Task.WhenAll(tasks);
                        if (ctx.CancellationToken.IsCancellationRequested)
                        {
                            return ResultInfo.UserCancel;
                        }
                        foreach (var result in results)
                        {
                            // The first failed upload result ends the operation without
                            // publishing.
                            if (!result.IsOk)
                            {
                                return result;
                            }
                        }
                    }
                    // Back on the UI context before touching selectionMap and the player
                    // properties.
                    await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
                    if (ctx.CancellationToken.IsCancellationRequested)
                    {
                        return ResultInfo.UserCancel;
                    }
                    // The role can change while uploads run; a client that is no longer master
                    // publishes nothing.
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return ResultInfo.UserCancel;
                    }
                    // Hashes are recorded only when uploads ran and all succeeded, so a failed
                    // upload never marks a hash as available.
                    if (results != null)
                    {
                        foreach (var vop in vops.items)
                        {
                            if (vop.selection != null && vop.selection.hash != 0)
                            {
                                if (selectionMap.ContainsKey(vop.selection.hash) == false)
                                {
                                    selectionMap.Add(vop.selection.hash, vop.selection);
                                }
                            }
                        }
                    }
                    THIS.LocalEvvirelPlayer.SetMasterProperties(props);

                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }

        CancellationTokenSource postClashesCancellationTokenSource = null;

        /// <summary>
        /// Follows the same sequence as postVO for the single shared selection, published under key
        /// 11.
        /// </summary>
        void postSelection(CancellationToken cancellationToken, ShareSelection selection)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(cancellationToken, "NetworkClient.MasterState.PostVO", async (vim.AppOp.Context ctx) =>
                {
                    List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>();
                    var props = new Dictionary<int, Obj>();

                    prepateSelection(ctx, selection, tasks);
                    props.Add(11, new Obj(Notifier.protocol.ShareSelection.SerializeToBytes(selection)));

                    ResultInfo[] results = null;
                    if (tasks.Count > 0)
                    {
                        results = await Task.WhenAll(tasks);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return ResultInfo.UserCancel;
                        }
                        foreach (var result in results)
                        {
                            if (!result.IsOk)
                            {
                                return result;
                            }
                        }
                    }
                    await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
                    if (ctx.CancellationToken.IsCancellationRequested)
                    {
                        return ResultInfo.UserCancel;
                    }
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return ResultInfo.UserCancel;
                    }
                    if (results != null)
                    {
                        if (selection != null && selection.hash != 0)
                        {
                            if (selectionMap.ContainsKey(selection.hash) == false)
                            {
                                selectionMap.Add(selection.hash, selection);
                            }
                        }
                    }
                    THIS.LocalEvvirelPlayer.SetMasterProperties(props);

                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }

        /// <summary>
        /// Publishes a clashes message under key 12 unless its serialized bytes equal what is
        /// already published. The payload is serialized once and reused for the send.
        /// </summary>
        void setMasterClashes(ShareClashes shareClashes)
        {
            Obj prevObj = null;
            // The comparison runs only if key 12 has been published before.
            if (THIS.LocalEvvirelPlayer.MasterProperties.TryGetValue(12, out var prev))
            {
                prevObj = new Obj(ShareClashes.SerializeToBytes(shareClashes));
                if (Utils.IsEquals(prev?.asBytes, prevObj?.asBytes))
                {
                    return;
                }
            }
            if (prevObj == null)
            {
                prevObj = new Obj(ShareClashes.SerializeToBytes(shareClashes));
            }

            var props = new Dictionary<int, Obj>(1) { { 12, prevObj } };
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);
        }

        /// <summary>
        /// Shares clashes from a marker by copying only the two authoring tool ids of each clash
        /// item into a new clash, which keeps the format 1 payload small. The red flags of each UI
        /// clash are sent alongside.
        /// </summary>
        public void TryMasterPostClashes(vim.Marker marker, List<SceneBuilder.ClashSingleV50> ui_clashes, bool redIsOpaque)
        {

            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }

            vim.SMarker.Clash clash = marker.clash.create();
            var clash2 = new vim.SMarker.Clash()
            {
                items = new List<vim.SMarker.ClashItem>(clash.items.Count)
            };

            foreach (var item in clash.items)
            {
                var new_item = new vim.SMarker.ClashItem()
                {
                    authoring_tool_id0 = item.authoring_tool_id0,
                    authoring_tool_id1 = item.authoring_tool_id1
                };
                clash2.items.Add(new_item);
            }

            var storage = new vim.SMarker.ClashStorage(clash2, true);


            var shareClashes = new ShareClashes()
            {
                format = 1,
                storage = vim.SMarker.ClashStorage.SerializeToBytes(storage),
                clashesV50 = new List<ShareClashes.ClashV50>(ui_clashes.Count),
                refIsOpague = redIsOpaque
            };



            foreach (var item in ui_clashes)
            {
                shareClashes.clashesV50.Add(new ShareClashes.ClashV50()
                {
                    IsRedFirst = item.IsRedFirst,
                    IsRedSecond = item.IsRedSecond
                });
            }
            // With exactly one UI clash, its index is recorded so the slave applies that single
            // clash; any other count gives -1 and the slave applies all of them.
            if (ui_clashes.Count == 1)
            {
                shareClashes.clashIndex = ui_clashes[0].index;
            }
            else
            {
                shareClashes.clashIndex = -1;
            }
            // Any pending upload is cancelled before either path runs, so an older clashes post
            // cannot overwrite this one.
            postClashesCancellationTokenSource?.Cancel();
            // Payloads up to 100 bytes are published inline straight away; larger ones go through
            // postClashes for hashing and upload.
            if (shareClashes.storage.Length > 100)
            {
                postClashesCancellationTokenSource = new();
                postClashes(postClashesCancellationTokenSource.Token, shareClashes);
            }
            else
            {
                setMasterClashes(shareClashes);
            }
        }

        /// <summary>
        /// Newer clash list form, serialized as format 2; postClashes compresses it to format 3
        /// when it is large.
        /// </summary>
        public void TryMasterPostClashes(List<ShareClashes.ClashV70> clashes)
        {

            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }

            var storage = ShareClashes.ClashesV70.SerializeToBytes(new ShareClashes.ClashesV70() { items = clashes });
            var shareClashes = new ShareClashes()
            {
                format = 2,
                storage = storage
            };

            postClashesCancellationTokenSource?.Cancel();
            if (shareClashes.storage.Length > 100)
            {
                postClashesCancellationTokenSource = new();
                postClashes(postClashesCancellationTokenSource.Token, shareClashes);
            }
            else
            {
                setMasterClashes(shareClashes);
            }
        }
        /// <summary>
        /// Background task that first compresses format 2 data. For large payloads on projects not
        /// on local storage, it then replaces the storage with a hash of the stored bytes and
        /// uploads the file once per hash. Publishing happens afterwards on the UI context.
        /// </summary>
        void postClashes(CancellationToken cancellationToken, ShareClashes shareClashes)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(cancellationToken, "NetworkClient.MasterState.PostClashes", async (vim.AppOp.Context ctx) =>
                {
                    if (shareClashes.format == 2)
                    {
                        shareClashes.storage = Utils.Compress(shareClashes.storage).ToArray();
                        // Format 3 marks compressed format 2 data; the slave decompresses it back
                        // to format 2.
                        shareClashes.format = 3;
                    }
                    var storage = shareClashes.storage;
                    // A payload that ends up at 100 bytes or less, or any payload on a
                    // local-storage project, stays inline.
                    if(storage != null && storage.Length > 100 && SceneBuilder.Instance.project.IsLocalStorage == false)
                    {
                        // The hash covers the bytes as stored, which are compressed for format 3,
                        // and the file named by it holds exactly those bytes.
                        var hash = (long)vim.Hash.Long(storage, 0);
                        shareClashes.hash = hash;
                        shareClashes.storage = null;
                        if (clashesSet.Contains(hash) == false)
                        {
                            var ShareFolder = ShareLocalFolder();
                            try
                            {
                                if (!Directory.Exists(ShareFolder))
                                {
                                    Directory.CreateDirectory(ShareFolder);
                                }
                                var shareCloudFileName = hash.ToString();
                                var shareLocalFilePath = ShareLocalFilePath(shareCloudFileName);
                                if (!File.Exists(shareLocalFilePath))
                                {
                                    File.WriteAllBytes(shareLocalFilePath, storage);
                                }

                                var shareClouldFilePath = ShareCloudFilePath(shareCloudFileName);
                                var uploadResult = await Web.UploadProjectStorageAsync(ctx, null, SceneBuilder.Instance.project, shareLocalFilePath, shareClouldFilePath);
                                if (!uploadResult.IsOk)
                                {
                                    return uploadResult;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Log.Write(ex.ToString());
                                // Unlike in prepateSelection, a local write or upload exception
                                // here aborts the post and returns that exception's result.
                                return ResultInfo.FromException(ex);
                            }
                        }
                    }

                    await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
                    if (ctx.CancellationToken.IsCancellationRequested)
                    {
                        return ResultInfo.UserCancel;
                    }
                    if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
                    {
                        return ResultInfo.UserCancel;
                    }
                    // A null storage means the hash path was taken; recording the hash lets later
                    // posts of the same data skip the upload.
                    if (shareClashes.storage == null && false == clashesSet.Contains(shareClashes.hash))
                    {
                        clashesSet.Add(shareClashes.hash);
                    }
                    setMasterClashes(shareClashes);

                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }

        /// <summary>
        /// Cancels any pending clashes upload and publishes an empty ShareClashes; the slave resets
        /// its clashes when the received format is 0.
        /// </summary>
        public void TryMasterPostResetClashes()
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Master)
            {
                return;
            }
            if (postClashesCancellationTokenSource != null)
            {
                postClashesCancellationTokenSource.Cancel();
                postClashesCancellationTokenSource = null;
            }
            setMasterClashes(new ShareClashes());
        }

        /// <summary>
        /// Sends the full state when this client becomes master. The share folder name is the
        /// decimal hash of a new GUID, so each master session writes to a fresh folder. Key 1, the
        /// camera settings and clipping go out together in one batch.
        /// </summary>
        public void PostAllProps()
        {
            // Heads are sent first, in their own call; on the slave, key 2 buffers the batches
            // that arrive after it until the heads load completes.
            OnHeadsLoadedChanged();
            shareFolder = vim.Hash.Long(Guid.NewGuid().ToString("N"), 0).ToString();
            var props = new Dictionary<int, Obj>()
            {
                { 1, new Obj(shareFolder) },
            };
            onFovChanged(props, SettingsServiceBase.Instance.CurrentSettings.FOV);
            onVisibilityDistanceChanged(props, SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance);
            onCameraHeightChanged(props, SettingsServiceBase.Instance.CurrentSettings.CameraHeight);
            // A null SceneBuilder counts as clipping off.
            onClippingChanged(props, SceneBuilder.Instance?.Clipping == true);
            THIS.LocalEvvirelPlayer.SetMasterProperties(props);

            if (Singleton<SceneSheet>.Instance.IsVisible())
            {
                var sct = Singleton<SceneSheet>.Instance;
                OnSheetPortChanged(sct.currentSheetDoc.UUID, sct.sheetPort.Id, sct.GetSheetContainer().position);
            }
            else
            {
                // When no sheet is visible, null ids are sent with a zero position.
                OnSheetPortChanged(null, null, new Vector3());
            }

            // Requests the selection and color operations and the last interacted item, which go
            // through the same deferred path as ordinary changes.
            var changed = new SceneBuilder.ChangedVisualState()
            {
                Selection = true, Color = true, LastInteracted = true,
            };
            TryMasterPostVisualState(changed);
        }

        /// <summary>
        /// Cancels pending uploads and clears everything this client published as master.
        /// </summary>
        public void Close()
        {
            postVOCancellationTokenSource?.Cancel();
            postVOCancellationTokenSource = null;
            postSelectionCancellationTokenSource?.Cancel();
            postSelectionCancellationTokenSource = null;
            postClashesCancellationTokenSource?.Cancel();
            postClashesCancellationTokenSource = null;
            THIS.LocalEvvirelPlayer.ClearMasterProperties();
        }

        public MasterState(NetworkClient THIS) : base(THIS)
        {
        }
    }

    /// <summary>
    /// Applies master properties received from the share. A heads-load message holds back other
    /// property batches. Visual operations, selection and clashes are decoded and downloaded on
    /// background tasks, then applied one at a time through the tree-model queue, with at most one
    /// pending item per kind.
    /// </summary>
    class SlaveState : CommonState
    {
        /// <summary>
        /// Selections whose file is already local, keyed by hash; the map is cleared when a share
        /// folder arrives under key 1.
        /// </summary>
        Dictionary<long, ShareSelection> selectionMap = new Dictionary<long, ShareSelection>();
        /// <summary>
        /// Clash hashes already downloaded; later messages with the same hash read the local file
        /// without downloading.
        /// </summary>
        HashSet<long> clashesSet = new HashSet<long>();
        /// <summary>
        /// Non-null from the start of a heads load until afterHeadsLoaded; property batches
        /// arriving in that window are buffered here in arrival order.
        /// </summary>
        Queue<Dictionary<int, Obj>> queueProps;

        private void updateFOV(Obj obj)
        {
            SettingsServiceBase.Instance.CurrentSettings.FOV = obj.asFloat.val;
        }
        private void updateVisibilityDistance(Obj obj)
        {
            SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance = obj.asFloat.val;
        }
        private void updateCameraHeight(Obj obj)
        {
            SettingsServiceBase.Instance.CurrentSettings.CameraHeight = obj.asFloat.val;
        }
        /// <summary>
        /// Restores the tree entities from the serialized item and makes the first one the last
        /// interacted; an item that restores no entities clears it. A null payload changes nothing.
        /// </summary>
        private void updateShowObjectInfo(Obj obj)
        {
            if (SceneBuilder.Instance?.TreeModel == null)
            {
                return;
            }
            var entities = new List<ralveto.Project.Props5.EntityID>();
            var storageItem = obj.asBytes;
            if (storageItem != null)
            {
                var item = SelectionStorageItemLIIL.Deserialize(storageItem);
                SceneBuilder.Instance.TreeModel.Restore(item, entities);

                if (entities.Count > 0)
                {
                    SceneBuilder.Instance.TreeModel.SetLastInteracted(entities[0]);
                }
                else
                {
                    SceneBuilder.Instance.TreeModel.SetLastInteracted(null);
                }
            }
        }

        /// <summary>
        /// Clipping updates are applied silently; any error while decoding or applying is
        /// swallowed, leaving the previous clipping in place.
        /// </summary>
        private void updateClipping(Obj obj)
        {
            if (SceneBuilder.Instance != null)
            {
                try
                {
                    var float_stor = ObjFloats.Deserialize(obj.asBytes).val;
                    updateClipping(float_stor, true);
                    DisableScreenshot.Call();
                }
                catch { };
            }
        }
        /// <summary>
        /// Dispatches on the list length: 7 floats is a section plane with its gizmo position, 15
        /// floats is a box of three planes, null or empty disables clipping, and any other length
        /// is ignored.
        /// </summary>
        private void updateClipping(List<float> f, bool silent)
        {
            if (f != null && f.Count > 0)
            {
                if (f.Count == 7)
                {
                    SceneBuilder.Instance.SetClippingPlane(new Vector3(f[0], f[1], f[2]), f[3], silent);
                    aux.Singleton<SectionPlaneModel>.Instance.ChangeCutGizmoPosition(new Vector3(f[4], f[5], f[6]));
                }
                else if (f.Count == 15)
                {
                    // Each plane takes five consecutive floats, with the normal at 0 to 2, d1 at 3
                    // and d2 at 4; the second plane starts at index 5 and the third at 10.
                    int index = 0;
                    Vector3 n1 = new Vector3(f[index++], f[index++], f[index++]);
                    float d1_1 = f[index++];
                    float d2_1 = f[index++];
                    Vector3 n2 = new Vector3(f[index++], f[index++], f[index++]);
                    float d1_2 = f[index++];
                    float d2_2 = f[index++];
                    Vector3 n3 = new Vector3(f[index++], f[index++], f[index++]);
                    float d1_3 = f[index++];
                    float d2_3 = f[index++];
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(n1, d1_1, d2_1, 
                        n2, d1_2, d2_2, n3, d1_3, d2_3, silent);
                }
            }
            else
            {
                SceneBuilder.Instance.DisableClipping(silent);
            }
        }
        /// <summary>
        /// Returns the condition for a selection. An inline one is returned as is. A hash-only one
        /// is parsed from the local file, then the object is emptied to hash-only form and
        /// remembered in selectionMap, so later messages with this hash load from the file without
        /// downloading.
        /// </summary>
        private vim.SearchProto.SmartSelectionCondition loadSelectionAfterDownload(ShareSelection selection)
        {
            var c = selection.smartSelectionCondition;
            if(selection.smartSelectionCondition == null &&  selection.hash != 0)
            {
                loadSelectionFromFile(selection);
                c = selection.smartSelectionCondition;
                selection.storage = null;
                selection.smartSelectionCondition = null;
                // TryAdd keeps the first entry for a hash if one is already present.
                selectionMap.TryAdd(selection.hash, selection);
            }
            return c;
        }

        private void updateSheetPort(Obj obj)
        {
            try
            {
                var share = SheetPort.Deserialize(obj.asBytes);
                string sheetId = share.SheetId;
                string portId = share.PortId;
                // Uses the position last received under key 8, which is zero before any such
                // message arrives.
                Vector3 position = SheetPortPosition;
                Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(sheetId, portId, position);
            }
            catch { }
        }

        Vector3 SheetPortPosition;
        /// <summary>
        /// Needs at least three floats; fewer throw, the exception is swallowed, and the stored
        /// position is left unchanged.
        /// </summary>
        private void updateSheetPortPosition(Obj obj)
        {
            try
            {
                var float_stor = ObjFloats.Deserialize(obj.asBytes).val;
                var pos = new Vector3(float_stor[0], float_stor[1], float_stor[2]);
                SheetPortPosition = pos;

                Singleton<SceneSheet>.Instance.PositionSheet(pos);
            }
            catch { }
        }

        /// <summary>
        /// Set by Close; stops a heads load that finishes later from replaying buffered batches.
        /// </summary>
        bool closed = false;
        /// <summary>
        /// Entry point for each property batch; during a heads load the batch is only buffered. A
        /// batch containing key 2 starts a heads load: key 2 is removed from the caller's
        /// dictionary, any remaining keys are buffered to run after it, and the load is queued. For
        /// example, a batch with keys 1, 2 and 3 loads heads first and then applies keys 1 and 3.
        /// </summary>
        public void OnUpdateMasterProps(Dictionary<int, Obj> properties)
        {
            if (queueProps != null)
            {
                queueProps.Enqueue(properties);
                return;
            }

            if (properties.ContainsKey(2))
            {
                queueProps = new Queue<Dictionary<int, Obj>>();
                var obj = properties[2];
                properties.Remove(2);
                if (properties.Count > 0)
                {
                    queueProps.Enqueue(properties);
                }

                // CancellationToken.None means this item cannot be discarded as cancelled before
                // it is queued.
                postApplayVisualOps(CancellationToken.None, new QueueItem() { type = QueueItem.Type.HeadsLoaded, HeadsLoadedObj = obj });
            }
            else
            {
                onUpdateMasterProps(properties);
            }
        }


        /// <summary>
        /// Last selection applied on this slave; when set, doUpdateVO appends a None operation
        /// built from it to the visual-operation set it queues.
        /// </summary>
        SceneBuilder.SmartSelection lastSelection;

        /// <summary>
        /// There is one source per kind of update; starting a new update of that kind cancels the
        /// previous one's download and preparation.
        /// </summary>
        CancellationTokenSource prepareVOCancellationTokenSource = null;
        CancellationTokenSource prepareSelectionCancellationTokenSource = null;
        CancellationTokenSource prepareClashesCancellationTokenSource = null;

        /// <summary>
        /// Parses inline storage into the condition, decompressing it first when the format is 1,
        /// as written by the master's prepateSelection.
        /// </summary>
        void prepareSelection(ShareSelection selection)
        {
            if (selection?.storage != null)
            {
                var storage = selection.storage;
                if (selection.format == 1)
                {
                    storage = Utils.Decompress(new MemoryStream(storage)).ToArray();
                }
                selection.smartSelectionCondition = SmartSelectionCondition.Deserialize(storage);
            }
        }

        /// <summary>
        /// Reads the file named by the hash from the local share folder and parses it;
        /// File.ReadAllBytes throws if the file is absent.
        /// </summary>
        void loadSelectionFromFile(ShareSelection selection)
        {
            var shareCloudFileName = selection.hash.ToString();
            var shareLocalFilePath = ShareLocalFilePath(shareCloudFileName);
            selection.storage = File.ReadAllBytes(shareLocalFilePath);
            prepareSelection(selection);
        }

        /// <summary>
        /// Resolves a received selection. Inline storage is parsed at once. A known hash is
        /// completed from selectionMap and the local file. An unknown hash adds a download task
        /// from the share folder, and parsing waits for loadSelectionAfterDownload.
        /// </summary>
        void prepareSelection(Context ctx, ShareSelection selection, List<Task<ResultInfo>> tasks)
        {
            if (selection != null)
            {
                if (selection.storage != null)
                {
                    prepareSelection(selection);
                }
                else if (selection.hash != 0)
                {
                    if (selectionMap.TryGetValue(selection.hash, out var d))
                    {
                        selection.Set(d);
                        loadSelectionFromFile(selection);
                    }
                    else
                    {
                        var shareCloudFileName = selection.hash.ToString();
                        tasks.Add(Web.DownloadProjectStorageAsync(ctx, null, SceneBuilder.Instance.project, ShareCloudFilePath(shareCloudFileName), ShareLocalFilePath(shareCloudFileName)));
                    }
                }
            }
        }

        /// <summary>
        /// Background handling of key 10: decodes the payload, downloads any hash-only selections,
        /// converts the items that have a selection into scene visual operations, and queues the
        /// result on the UI context.
        /// </summary>
        void doUpdateVO(CancellationToken prepareCancellationToken, Obj obj)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(prepareCancellationToken, "NetworkClient.SlaveState.UpdateVO", async (vim.AppOp.Context ctx) =>
                {
                    List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>();

                    var bytes = obj.asBytes;
                    var shareVos = Notifier.protocol.ShareVisualOperations.Deserialize(bytes);

                    foreach (var vos in shareVos.items)
                    {
                        prepareSelection(ctx, vos.selection, tasks);
                    }
                    // Downloads run in parallel; the first failure stops the update before
                    // anything is applied.
                    if (tasks.Count > 0)
                    {
                        var results =await Task.WhenAll(tasks);
                        if (ctx.CancellationToken.IsCancellationRequested)
                        {
                            return ResultInfo.UserCancel;
                        }
                        foreach (var result in results)
                        {
                            if (!result.IsOk)
                            {
                                return result;
                            }
                        }
                    }

                    var vos2 = new List<SceneBuilder.VisualOperation>();

                    // Items whose selection is null are not converted and are left out of the
                    // applied set.
                    foreach (var vos in shareVos.items)
                    {
                        var selection = vos.selection;
                        if (selection != null)
                        {
                            var smartSelectionCondition = loadSelectionAfterDownload(selection);
                            var vso = new vim.SearchProto.VisualOperation()
                            {
                                op = vos.op,
                                color = vos.color,
                                selection = smartSelectionCondition
                            };
                            vos2.Add(new SceneBuilder.VisualOperation(vso));
                        }
                    }

                    await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

                    // lastSelection is read on the UI context, where doUpdateSelection also writes
                    // it.
                    if(lastSelection != null) {
                        var vos_none = SceneBuilder.VisualOperation.CreateNone(lastSelection);
                        vos2.Add(vos_none);
                    }
                    // Passing ctx.CancellationToken drops this result if a newer key 10 message
                    // cancelled it while it was being prepared.
                    postApplayVisualOps(ctx.CancellationToken, new QueueItem() { type = QueueItem.Type.VO, VO = vos2 });

                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }
        /// <summary>
        /// Background handling of key 11: resolves the selection, then on the UI context remembers
        /// it as lastSelection and queues it. A selection that resolves to no condition is not
        /// applied.
        /// </summary>
        void doUpdateSelection(CancellationToken prepareCancellationToken, Obj obj)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(prepareCancellationToken, "NetworkClient.SlaveState.UpdateSelection", async (vim.AppOp.Context ctx) =>
                {
                    List<Task<ResultInfo>> tasks = new List<Task<ResultInfo>>();

                    var bytes = obj.asBytes;
                    var selection = Notifier.protocol.ShareSelection.Deserialize(bytes);

                    prepareSelection(ctx, selection, tasks);
                    if (tasks.Count > 0)
                    {
                        var results = await Task.WhenAll(tasks);
                        if (prepareCancellationToken.IsCancellationRequested)
                        {
                            return ResultInfo.UserCancel;
                        }
                        foreach (var result in results)
                        {
                            if (!result.IsOk)
                            {
                                return result;
                            }
                        }
                    }

                    var smartSelectionCondition = loadSelectionAfterDownload(selection);
                    if (smartSelectionCondition != null)
                    {
                        var smartSelection = new SceneBuilder.SmartSelection(smartSelectionCondition);
                        await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
                        lastSelection = smartSelection;
                        postApplayVisualOps(ctx.CancellationToken, new QueueItem() { type = QueueItem.Type.Selection, Selection = smartSelection, });
                    }
                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }

        /// <summary>
        /// Background handling of key 12. A hash-only payload is downloaded unless its hash was
        /// seen before, then read from the local file, and format 3 is decompressed to format 2
        /// before queueing. Format 0 passes straight through and later triggers a reset.
        /// </summary>
        void doUpdateClashes(CancellationToken prepareCancellationToken, Obj obj)
        {
            _ = Task.Run(async () =>
            {
                await Exec.Project(prepareCancellationToken, "NetworkClient.SlaveState.UpdateClashes", async (vim.AppOp.Context ctx) =>
                {
                    var bytes = obj.asBytes;
                    var clashes = ShareClashes.Deserialize(bytes);
                    // Format 0 is the reset message, so it is never looked up by hash, even when
                    // its storage is null.
                    if (clashes.storage == null && clashes.format != 0 && clashes.hash != 0)
                    {
                        var hash = clashes.hash;
                        var shareCloudFileName = hash.ToString();
                        var shareLocalFilePath = ShareLocalFilePath(shareCloudFileName);
                        if (clashesSet.Contains(clashes.hash) == false)
                        {
                            var result = await Web.DownloadProjectStorageAsync(ctx, null, SceneBuilder.Instance.project, ShareCloudFilePath(shareCloudFileName), shareLocalFilePath);
                            if (result.IsOk == false)
                            {
                                return result;
                            }
                            // Recorded only after a successful download, so a failed one is
                            // retried the next time.
                            clashesSet.Add(clashes.hash);
                        }
                        // The file is read whether it was just downloaded or fetched earlier,
                        // since the message itself carries no bytes.
                        clashes.storage = File.ReadAllBytes(shareLocalFilePath);
                        shareLocalFilePath = null;
                    }

                    if (clashes.storage != null && clashes.format == 3)
                    {
                        clashes.storage = Utils.Decompress(new MemoryStream(clashes.storage)).ToArray();
                        clashes.format = 2;
                    }

                    await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

                    postApplayVisualOps(ctx.CancellationToken, new QueueItem() { type = QueueItem.Type.Clashes, Clashes = clashes });
                     
                    return ResultInfo.Ok;
                }, RevisionControl.ProcessAsyncExceptionInfo);
            });
        }

        /// <summary>
        /// Completion step for the apply queue. On the UI context it frees the single in-flight
        /// slot and, if the client is still slave with a tree model, starts the next queued item.
        /// </summary>
        async void doPostApplayVisualOps()
        {
            await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

            updateVisualOps = null;
            updateVisualOpsCancelToken = null;
            // If the role has changed, queued items stay unapplied.
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Slave)
            {
                return;
            }
            if (SceneBuilder.Instance?.TreeModel == null)
            {
                return;
            }
            if (queue.Count > 0)
            {
                postApplayVisualOps();
            }
        }

        SceneBuilder.TreeModelCancelToken updateVisualOpsCancelToken = null;
        QueueItem updateVisualOps = null;

        /// <summary>
        /// An item whose preparation was cancelled is dropped here, because a newer message of the
        /// same kind has taken its place.
        /// </summary>
        void postApplayVisualOps(CancellationToken prepareCancellationToken, QueueItem item)
        {
            if (prepareCancellationToken.IsCancellationRequested) {
                return;
            }
            postApplayVisualOps(item);
        }


        /// <summary>
        /// Adds an item to the apply queue on a latest-wins basis per kind. An in-flight operation
        /// of the same kind is asked to cancel and an older queued item of that kind is removed, so
        /// the queue never holds two items of one kind.
        /// </summary>
        void postApplayVisualOps(QueueItem item)
        {
            if (THIS.LocalUser?.CameraShare_State != NetworkUser.CameraShareState.Slave) return;
            if (SceneBuilder.Instance?.TreeModel == null) return;

            if (updateVisualOps != null && updateVisualOps.type == item.type && updateVisualOpsCancelToken != null)
            {
                SceneBuilder.Instance.TreeModel.RequestCancel(updateVisualOpsCancelToken);
                updateVisualOpsCancelToken = null;
            }

            int removeIndex = queue.FindIndex((it) => it.type == item.type);
            if (removeIndex >= 0)
            {
                queue.RemoveAt(removeIndex);
            }

            queue.Add(item);

            postApplayVisualOps();
        }

        /// <summary>
        /// Starts the head of the queue when nothing is in flight. A heads load runs directly, and
        /// a format 0 clashes item resets clashes at once. Every other item occupies the slot and
        /// runs through the tree-model queue, whose continuation frees it.
        /// </summary>
        async void postApplayVisualOps()
        {
            if (queue.Count > 0 && updateVisualOps == null)
            {
                var item = queue[0];
                queue.RemoveAt(0);
                if (item.type == QueueItem.Type.HeadsLoaded)
                {
                    doHeadsLoaded(item.HeadsLoadedObj);
                }
                else if (item.type == QueueItem.Type.Clashes && item.Clashes.format == 0)
                {
                    // A reset needs no tree-model operation, so the queue is advanced immediately.
                    SceneBuilder.Instance.TreeModel.ResetClashes();
                    doPostApplayVisualOps();
                }
                else
                {
                    // The slot is filled before enqueueing, so later calls see an operation in
                    // flight and wait; postApplayVisualOps(QueueItem) uses this token to cancel
                    // it.
                    updateVisualOpsCancelToken = new();
                    updateVisualOps = item;
                    await SceneOperationsQueue.Instance.EnqueueTreeModelOperation<SceneBuilder.TreeModelResult>($"TrySlaveSet{item.type}", (cancelToken) =>
                    {
                        Task<SceneBuilder.TreeModelResult> opTask = null;
                        switch (item.type)
                        {
                            case QueueItem.Type.VO:
                                {
                                    opTask = HelperV5.SetVisualOperationsAsync(false, item.VO, cancelToken);
                                    break;
                                }
                            case QueueItem.Type.Selection:
                                {
                                    opTask = SceneBuilder.Instance.TreeModel.SetIsSelectedAsync(item.Selection, cancelToken);
                                    break;
                                }
                            case QueueItem.Type.Clashes:
                                {
                                    // Format 1 holds the marker-based clashes and format 2 the
                                    // clash list; format 3 was already decompressed to 2 in
                                    // doUpdateClashes.
                                    opTask = item.Clashes.format switch
                                    {
                                        1 => taskClashes(item.Clashes, cancelToken),
                                        2 => taskRClashes(item.Clashes, cancelToken),
                                        _ => opTask,
                                    };
                                    break;
                                }
                        }
                        // A null task (unknown clash format, or a deserialisation failure in
                        // taskClashes/taskRClashes) is replaced by a completed task whose
                        // continuation releases the slot and pulls the next queued item.
                        if (opTask == null)
                        {
                            opTask = Task.FromResult(SceneBuilder.TreeModelResult.OK);
                            opTask.ContinueWith((t) =>
                            {
                                doPostApplayVisualOps();
                            });
                        }
                        else
                        {
                            // ContinueWith runs the continuation whether the task succeeds, fails
                            // or is cancelled, so the slot is released in each case.
                            opTask.ContinueWith((t) =>
                            {
                                doPostApplayVisualOps();
                            }); 
                        }
                        
                        return opTask;
                    }, SceneBuilder.TreeModelResultFrom, updateVisualOpsCancelToken);
                }
            }
        }
        /// <summary>
        /// Rebuilds a marker from format 1 storage, stamped with the current UTC time. Any
        /// exception is logged and null is returned, which the caller turns into a completed task.
        /// </summary>
        Task<SceneBuilder.TreeModelResult> taskClashes(ShareClashes shareClashes, SceneBuilder.TreeModelCancelToken token)
        {
            try
            {
                var storage = vim.SMarker.ClashStorage.Deserialize(shareClashes.storage);
                var clash = storage.GetClash();
                var marker = new vim.Marker(new vim.SMarker()
                {
                    clash = clash,
                    t_clash = DateTime.UtcNow
                }, false);
                // clashIndex >= 0 selects single-clash display using the first entry; -1
                // applies all clashes.
                if (shareClashes.clashIndex >= 0)
                {
                    var clash1 = shareClashes.clashesV50[0];
                    var ui_clash = new SceneBuilder.ClashSingleV50()
                    {
                        index = shareClashes.clashIndex,
                        IsRedFirst = clash1.IsRedFirst,
                        IsRedSecond = clash1.IsRedSecond
                    };
                    return SceneBuilder.Instance.TreeModel.ApplyClashOneAsync(marker, ui_clash, shareClashes.refIsOpague, token);
                }
                else
                {
                    var clazz = new List<SceneBuilder.ClashV50>();

                    foreach (var item in shareClashes.clashesV50)
                    {
                        clazz.Add(new SceneBuilder.ClashV50()
                        {
                            IsRedFirst = item.IsRedFirst,
                            IsRedSecond = item.IsRedSecond,
                        });
                    }
                    return SceneBuilder.Instance.TreeModel.ApplyClashAllAsync(marker, clazz, shareClashes.refIsOpague, token);
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Applies a format 2 clash list; errors are logged and null is returned.
        /// </summary>
        Task<SceneBuilder.TreeModelResult> taskRClashes(ShareClashes shareClashes, SceneBuilder.TreeModelCancelToken token)
        {
            try
            {
                var bstorage = shareClashes.storage;
                var storage = ShareClashes.ClashesV70.Deserialize(bstorage);
                return SceneBuilder.Instance.TreeModel.ApplyShareClashesAsync(storage.items, token);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Applies a loaded-heads preset. Selected heads are cleared, then either all heads or the
        /// path entities of each loaded head are selected. The 3D scene reloads only if that
        /// changes which heads are loaded, and afterHeadsLoaded runs either way, including when the
        /// payload is null.
        /// </summary>
        void doHeadsLoaded(Obj obj)
        {
            if (obj.asBytes != null)
            {
                var linkPreset = new vim.LinkPreset(string.Empty) { storage = obj.asBytes };
                var treeModel = SceneBuilder.Instance.TreeModel;
                treeModel.ClearSelectedHeads();
                if (treeModel.LinkPreset_IsAllHeadsLoaded(linkPreset))
                {
                    treeModel.SetSelectedHeads();
                }
                else
                {
                    foreach (var linkedHead in treeModel.LinkPreset_GetHeadLoaded(linkPreset))
                    {
                        var path = treeModel.GetPath(linkedHead);
                        foreach (var entity in path)
                        {
                            treeModel.SetIsSelectedHead(entity, true);
                        }
                    }
                }
                treeModel.GetUnloadLoadHeads(out var unload, out var load, out var _);
                if (unload.Count > 0 || load.Count > 0)
                {
                    Scene3DHelperShared.Reload3dScene(true, afterHeadsLoaded);
                }
                else
                {
                    afterHeadsLoaded();
                }
            }
            else
            {
                afterHeadsLoaded();
            }
        }
        void updateVO(Obj obj)
        {
            prepareVOCancellationTokenSource?.Cancel();
            prepareVOCancellationTokenSource = new CancellationTokenSource();
            doUpdateVO(prepareVOCancellationTokenSource.Token, obj);
        }
        void updateSelection(Obj obj)
        {
            prepareSelectionCancellationTokenSource?.Cancel();
            prepareSelectionCancellationTokenSource = new CancellationTokenSource();
            doUpdateSelection(prepareSelectionCancellationTokenSource.Token, obj);
        }
        void updateClashes(Obj obj)
        {
            prepareClashesCancellationTokenSource?.Cancel();
            prepareClashesCancellationTokenSource = new CancellationTokenSource();
            doUpdateClashes(prepareClashesCancellationTokenSource.Token, obj);
        }

        /// <summary>
        /// Applies one batch. Key 1 is handled before the other keys so that downloads resolve
        /// against the new folder. A name that resolves outside the share root is logged and
        /// ignored, keeping the previous folder. selectionMap is cleared on any key 1, since its
        /// hashes refer to the earlier folder's files.
        /// </summary>
        void onUpdateMasterProps(Dictionary<int, Obj> properties)
        {
            if (properties.ContainsKey(1))
            {
                var folder = properties[1].asString;
                if (IsShareFolderInsideRoot(folder))
                {
                    shareFolder = folder;
                }
                else
                {
                    Log.Write("NetworkClient: share folder outside of project share root ignored");
                }
                selectionMap.Clear();
            }
            // Keys 1 and 2 hit the default branch here: key 1 was handled above, and key 2 is
            // removed in OnUpdateMasterProps.
            foreach (var key in properties.Keys)
            {
                switch (key)
                {
                    case 3: updateFOV(properties[key]); break;
                    case 4: updateVisibilityDistance(properties[key]); break;
                    case 5: updateCameraHeight(properties[key]); break;
                    case 9: updateShowObjectInfo(properties[key]); break;
                    case 6: updateClipping(properties[key]); break;
                    case 7: updateSheetPort(properties[key]); break;
                    case 8: updateSheetPortPosition(properties[key]); break;
                    case 10: updateVO(properties[key]); break;
                    case 11: updateSelection(properties[key]); break;
                    case 12: updateClashes(properties[key]); break;
                    default: break;
                }
            }
        }



        /// <summary>
        /// One unit of slave apply work; only the field that matches type is set.
        /// </summary>
        class QueueItem
        {
            public enum Type
            {
                HeadsLoaded,
                VO,
                Selection,
                Clashes
            }
            public Type type;
            public Obj HeadsLoadedObj;
            public List<SceneBuilder.VisualOperation> VO;
            public SceneBuilder.SmartSelection Selection;
            public ShareClashes Clashes;
        }
        /// <summary>
        /// Pending apply items in order, at most one per type.
        /// </summary>
        List<QueueItem> queue = new List<QueueItem>();
        /// <summary>
        /// Runs when a heads load is complete. The buffer is detached first and each batch is
        /// replayed through OnUpdateMasterProps. If a replayed batch carries key 2, it starts a new
        /// buffer, and the same call moves the remaining batches of this loop into it.
        /// </summary>
        void afterHeadsLoaded()
        {
            if (closed)
            {
                return;
            }
            var l_queueProps = queueProps;
            queueProps = null;
            if (l_queueProps != null)
            {
                while(l_queueProps.Count > 0)
                {
                    var props = l_queueProps.Dequeue();
                    OnUpdateMasterProps(props);
                }
            }
            // Advances the apply queue once the heads load has finished.
            doPostApplayVisualOps();
        }

        /// <summary>
        /// Stops all slave work: pending preparations are cancelled, queued items dropped, and an
        /// in-flight tree operation asked to cancel. The closed flag keeps a later heads-load
        /// completion from replaying buffered batches.
        /// </summary>
        public void Close()
        {
            closed = true;

            prepareVOCancellationTokenSource?.Cancel();
            prepareVOCancellationTokenSource = null;
            prepareSelectionCancellationTokenSource?.Cancel();
            prepareSelectionCancellationTokenSource = null;
            prepareClashesCancellationTokenSource?.Cancel();
            prepareClashesCancellationTokenSource = null;
            queue.Clear();
            if (updateVisualOpsCancelToken != null)
            {
                SceneBuilder.Instance?.TreeModel?.RequestCancel(updateVisualOpsCancelToken);
                updateVisualOpsCancelToken = null;
            }
        }

        public SlaveState(NetworkClient THIS) : base(THIS)
        {
        }
    }

    /// <summary>
    /// At most one of masterState and slaveState is set after OnCameraShare_LocalUser_State;
    /// freeState holds the local view saved on entering slave mode from free.
    /// </summary>
    MasterState masterState;
    SlaveState slaveState;
    FreeState freeState;

    /// <summary>
    /// The public TryMaster methods do nothing unless this client is master.
    /// </summary>
    public void TryMasterPostHeadsLoaded()
    {
        masterState?.OnHeadsLoadedChanged();
    }
    public void TryMasterPostVisualState(SceneBuilder.ChangedVisualState changedVisualState)
    {
        masterState?.TryMasterPostVisualState(changedVisualState);
    }
    public void TryMasterPostClashes(vim.Marker marker, List<SceneBuilder.ClashSingleV50> ui_clashes, bool redIsOpaque)
    {
        masterState?.TryMasterPostClashes(marker, ui_clashes, redIsOpaque);
    }
    public void TryMasterPostClashes(List<Notifier.protocol.ShareClashes.ClashV70> clashes)
    {
        masterState?.TryMasterPostClashes(clashes);
    }
    public void TryMasterPostResetClashes()
    {
        masterState?.TryMasterPostResetClashes();
    }
    /// <summary>
    /// Received batches are applied only while this client is slave; otherwise they are dropped.
    /// </summary>
    public override void OnUpdateMasterProps(Dictionary<int, Obj> properties)
    {
        slaveState?.OnUpdateMasterProps(properties);
    }

    /// <summary>
    /// Snapshot of the local view, taken when becoming slave from free and put back on returning to
    /// free, so following a master does not leave its settings behind.
    /// </summary>
    class FreeState : CommonState
    {
        float fov;
        float dist;
        float cameraHeight;
        bool clipping;
        bool isClippingCube;
        Plane clippingPlane;
        Vector3 clippingPoint;
        SceneBuilder.ClippingBox clippingBox = new SceneBuilder.ClippingBox();

        Vector3 sheetPortPosition;
        SheetPort sheetPort = new SheetPort();


        /// <summary>
        /// Clipping is recorded as on only when both Clipping and IsSectionClipping are true; in
        /// every other case Restore disables clipping. Only the data for the active mode is copied.
        /// </summary>
        public void Save()
        {
            fov = SettingsServiceBase.Instance.CurrentSettings.FOV;
            dist = SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance;
            cameraHeight = SettingsServiceBase.Instance.CurrentSettings.CameraHeight;
            clipping = SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping;
            isClippingCube = SceneBuilder.Instance.IsClippingCube;
            if (clipping)
            {
                if (isClippingCube)
                {
                    clippingBox = SceneBuilder.Instance.clippingBox.Clone();
                }
                else
                {
                    clippingPlane = SceneBuilder.Instance.ClippingPlane;
                    clippingPoint = Singleton<SectionPlaneModel>.Instance.GetCutGizmoPosition();
                }
            }

            if (Singleton<SceneSheet>.Instance.IsVisible())
            {
                sheetPort.SheetId = Singleton<SceneSheet>.Instance.currentSheetDoc.UUID;
                sheetPort.PortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
                sheetPortPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position;
            }
            else
            {
                // A null sheet id records that no sheet was visible; PortId and the position keep
                // their earlier values and are passed through unchanged on Restore.
                sheetPort.SheetId = null;
            }
        }

        /// <summary>
        /// Puts the snapshot back with silently set to false, unlike the slave's silent updates, so
        /// the normal change handling runs.
        /// </summary>
        public void Restore()
        {
            SettingsServiceBase.Instance.CurrentSettings.FOV = fov;
            SettingsServiceBase.Instance.CurrentSettings.VisibilityDistance = dist;
            SettingsServiceBase.Instance.CurrentSettings.CameraHeight = cameraHeight;
            if (clipping)
            {
                if (isClippingCube)
                {
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(
                        clippingBox.planes[0].n, clippingBox.planes[0].d1, clippingBox.planes[0].d2,
                        clippingBox.planes[1].n, clippingBox.planes[1].d1, clippingBox.planes[1].d2,
                        clippingBox.planes[2].n, clippingBox.planes[2].d1, clippingBox.planes[2].d2,
                        silently: false
                    );
                }
                else
                {
                    SceneBuilder.Instance.SetClippingPlane(clippingPlane.normal, clippingPlane.distance, silently: false);
                    Singleton<SectionPlaneModel>.Instance.ChangeCutGizmoPosition(clippingPoint);
                }
            }
            else
            {
                SceneBuilder.Instance.DisableClipping(silently: false);
            }
            Singleton<SceneSheet>.Instance.SetSheetFromCameraShare(sheetPort.SheetId, sheetPort.PortId, sheetPortPosition);
        }

        public FreeState(NetworkClient THIS) : base(THIS)
        {
        }
    }

    /// <summary>
    /// Switches the per-role state objects. Becoming master closes any slave state, drops the
    /// snapshot, restarts the camera posting window and publishes everything. Becoming slave closes
    /// the master state, saves a snapshot only when coming from free, and replaces the slave state.
    /// Becoming free closes both and restores the snapshot only when coming from slave.
    /// </summary>
    protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
    {
        base.OnCameraShare_LocalUser_State(state);
        switch(state)
        {
            case NetworkUser.CameraShareState.Master:
                slaveState?.Close();
                slaveState = null;
                freeState = null;

                // Setting the last-change time to now keeps the camera posted for at least two
                // seconds, even if it never moves.
                cameraPostChangedTime = Time.realtimeSinceStartup;

                masterState = new MasterState(this);
                masterState.PostAllProps();
                break;
            case NetworkUser.CameraShareState.Slave:
                masterState?.Close();
                masterState = null;

                if(LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
                {
                    freeState = new FreeState(this);
                    freeState.Save();
                }
                else
                {
                    // Coming from master or slave discards any older snapshot, so a later switch
                    // to free restores nothing.
                    freeState = null;
                }
                slaveState?.Close();
                slaveState = new SlaveState(this);
                break;
            case NetworkUser.CameraShareState.Free:
                masterState?.Close();
                masterState = null;
                slaveState?.Close();
                slaveState = null;

                if (LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Slave)
                {
                    freeState?.Restore();
                }
                freeState = null;
                break;
        }
        // Every role change clears the clashes shown under the previous role.
        SceneBuilder.Instance?.TreeModel?.ResetClashes();
    }

    /// <summary>
    /// A deleted or archived project triggers a project info check. A removed user refreshes marker
    /// permissions and the team's user list. A migrated license updates the loaded project's
    /// license id only when it matches the old one.
    /// </summary>
    protected override void OnProject_Operation(Notifier.protocol.ProjectOperation op)
    {
        base.OnProject_Operation(op);
        switch (op.code)
        {
            case (int)ProjectOperationCode.PROJECT_DELETED:
            case (int)ProjectOperationCode.PROJECT_ARCHIVED:
                LoadedProject.CheckProjectInfoAsync();
                break;
            case (int)ProjectOperationCode.USER_REMOVED:
                vim.Marker.api.PermissionUpdate();
                project.settings.ProjectTeamManager.RequestUpdateIfActive(updateUsers: true, updateRights: false);
                break;
            case (int)ProjectOperationCode.USER_LICENSE_MIGRATED:
                // The pattern check makes sure both Instance and Params exist before the license
                // ids are compared.
                if(LoadedProject.Instance is { Params: { } } && LoadedProject.Instance.Params.license_id == op.oldLicense)
                {
                    LoadedProject.Instance.Params.license_id = op.newLicense;
                    project.settings.ProjectTeamManager.RequestUpdateIfActive(updateUsers: true, updateRights: true);
                }
                break;
            default: break;
        }
    }
    /// <summary>
    /// isProjectFromLicense tells whether the loaded project belongs to the license in the
    /// notification; several codes update permissions or license users only in that case.
    /// </summary>
    protected override void OnLicense_Operation(Notifier.protocol.LicenseOperation op)
    {
        var isProjectFromLicense = LoadedProject.Instance?.Params?.license_id == op.license_id;
        switch (op.code)
        {
            case (int)LicenseOperationCode.INVITE_APPROVED:
                project.settings.ProjectTeamManager.RequestUpdateIfActive(updateUsers: false, updateRights: true);
                break;
            case (int)LicenseOperationCode.USER_LANDED:
            case (int)LicenseOperationCode.USER_INVITED:
                if (isProjectFromLicense  && vim.Marker.api.IsOpen())
                {
                    vim.Marker.api.PermissionUpdate();
                }
                project.settings.ProjectTeamManager.RequestUpdateIfActive(updateUsers: false, updateRights: true);
                break;
            case (int)LicenseOperationCode.LICENSE_REMOVED:
                SingletonShared<IPlatformSpecific>.Instance.RebuildProjectScreenIfVisible();
                break;
            case (int)LicenseOperationCode.USER_REMOVED:
                SingletonShared<IPlatformSpecific>.Instance.RebuildProjectScreenIfVisible();
                if (isProjectFromLicense && vim.Marker.api.IsOpen())
                {
                    vim.Marker.api.PermissionUpdate();
                }
                break;
            case (int)LicenseOperationCode.LICENSE_UPDATED:
                onLicenseUpdated(op, isProjectFromLicense);
                if (isProjectFromLicense)
                {
                    project.settings.ProjectTeamManager.Instance.requestUpdateLicenseUsers();
                }
                break;
            case (int)LicenseOperationCode.USER_REJOINED:
                if (isProjectFromLicense)
                {
                    project.settings.ProjectTeamManager.Instance.requestUpdateLicenseUsers();
                }
                break;
            default: break;
        }
    }

    /// <summary>
    /// Refreshes a changed license. The previous license is read before the refresh so that frozen,
    /// clash automation and workflow changes can be detected afterwards. All follow-up work applies
    /// only if the same project is still loaded after the await.
    /// </summary>
    private async void onLicenseUpdated(Notifier.protocol.LicenseOperation op, bool isProjectFromLicense)
    {

        var prevLicense = vim.UserInfo.CurrentUser?.GetLicenseById((int)op.license_id);

        SingletonShared<IPlatformSpecific>.Instance.RebuildProjectScreenIfVisible();
        var prj = LoadedProject.Instance;
        var result = await Exec.Project("Notifier.onLicenseUpdated", ctx =>
        {
            return RevisionControl.LicenseUpdateAsync(ctx, (int)op.license_id);
        }, RevisionControl.ProcessAsyncExceptionInfo);
        if (isProjectFromLicense && prj == LoadedProject.Instance && prj != null)
        {
            if (result.IsOk)
            {
                var currLicense = vim.UserInfo.CurrentUser?.GetLicenseById((int)op.license_id);
                if (currLicense.HasValue)
                {
                    if (currLicense.Value.frozen)
                    {
                        // A frozen license resets the loaded project and returns without the
                        // project info check below.
                        await LoadedProject.ResetIfLoaded();
                        return;
                    }
                    else
                    {
                        // Compared only when the previous license was known; with no earlier
                        // value, no change is applied.
                        if (prevLicense.HasValue && currLicense.Value.clashAutomation != prevLicense.Value.clashAutomation)
                        {
                            prj.Params.clashAutomation = currLicense.Value.clashAutomation;
                            prj.updateProjectClashAutomation();
                            Evvirel.Clashes.ClashesAPI.Instance?.PostOnChangedAccessEvvirelPlus();
                        }

                        if (prevLicense.HasValue && currLicense.Value.isWorkflowEnabled != prevLicense.Value.isWorkflowEnabled)
                        {
                            prj.Params.isWorkflowEnabled = currLicense.Value.isWorkflowEnabled;
                            var syncListResult = await Exec.Project("onLicenseUpdated.SyncListAsync", ctx =>
                            {
                                return vim.Marker.api.SyncListAsync(ctx, false, false);
                            }, RevisionControl.ProcessAsyncExceptionInfo);
                            // A failed marker list sync is logged, and the workflow update
                            // continues.
                            if (!syncListResult.IsOk)
                            {
                                Log.Write($"onLicenseUpdated: Marker.api.SyncListAsync failed ({syncListResult}) ");
                            }
                            prj.updateProjectIsWorkflowEnabled();
                            CustomStatusHelper.OnWorkflowEnabledChangedHandler();

                        }
                    }
                }
            }
            // Runs whether or not the license refresh succeeded, as long as the project is
            // unchanged and was not reset.
            LoadedProject.CheckProjectInfoAsync();
        }
    }

    protected override void OnMail_Operation(Notifier.protocol.MailOperation op)
    {
        if (op.code == (int)MailOperationCode.PROJECT_MSG)
        {
            SingletonShared<IPlatformSpecific>.Instance.RebuildProjectScreenIfVisible();
        }
    }

    /// <summary>
    /// In do-not-disturb mode, custom player property 30 is set to 1 before anything is shared;
    /// then the settings and scene events are hooked once.
    /// </summary>
    public NetworkClient(NetworkControl control)
    {
        if (ralveto.Utils.GlobalConfig.IsDoNotDisturbMode)
        {
            LocalEvvirelPlayer.CustomProperties[30].asInt64.val = 1;
        }
        cameraShareSubscribeEvents();
    }
}
