/*
 * Static helpers that tie the loaded project to native dialogs, sync prompts, file-name cleanup
 * and preview images. Dialog methods read saved choices or project data, open a native dialog, and
 * in its callback pass the chosen path to ProjectOpener or the import master. Sync methods check
 * for local changes and remote updates, size the download on the scene operations queue, then show
 * a message box whose buttons call SyncLoadedProject. Image helpers ask revision control for a
 * preview URL and hand it to TextureCache; the last-track preview sits in a static field whose
 * changes raise OnLastPreviewWasChanged. Extension methods match projects, items and references by
 * id, path or bucket name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using static amazon.lib.RevisionControl;
using JetBrains.Annotations;
using SQLite;
using ralveto;
using ralveto.db;
using vim;
using vim.AppOp;
using UnityEngine;
using UnityEngine.Localization;
using Application = UnityEngine.Application;
using Time = UnityEngine.Time;
using Utils = ralveto.Utils;

namespace aux
{
#pragma warning disable SYSLIB1045
    public static class ProjectHelperShared
    {
        public static CancellationToken ApplicationCancellationToken => ResourceGuard.App.Token;
        /// <summary>
        /// Uses the open project's guard token when there is a project, and otherwise falls back to
        /// the application token, so work tied to it stops on project close or app exit, whichever
        /// applies.
        /// </summary>
        public static CancellationToken ProjectOrAppCancellationToken => vim.UserInfo.Project?.Guard.Token ?? ApplicationCancellationToken;
        public static bool IsSceneDescriptionValid => SceneProps.Instance != null;

        /// <summary>
        /// Returns false with no loaded project or while every change operation is disabled. A
        /// local-storage project can sync only when running as the iOS player with the Windows link
        /// connected; any other project passes the checks and returns true.
        /// </summary>
        public static bool CanProjectSync()
        {
            if (LoadedProject.Instance == null) return false;
            if (LoadedProject.AllChangeOperationsDisabled()) return false;
            if (LoadedProject.Instance.GetProjectReference().IsLocalStorage)
            {
                if(Application.platform != RuntimePlatform.IPhonePlayer) return false;                
                if(!Ipad2WindowsLink.IsConnected) return false;
            }
            return true;
        }


        public static void ShowExportToIFCDialog()
        {
            // Runs when the native save dialog closes. The filter index and federated flag are
            // stored before the empty-path check, so an approved dialog with an empty path still
            // remembers the user's choices for next time.
            void OnDialogEnd(bool approved, string path, uint index, bool isFederated)
            {
                if (!approved) return;

                PlayerPrefs.SetInt("ExportToIFCFilterIndex", Convert.ToInt32(index));
                PlayerPrefs.SetInt("ExportToIFCFilterIsFederated", Convert.ToInt32(isFederated));

                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                // Any index other than 1 falls back to IFC2x3, so the only way to get IFC4 is
                // index 1; index 0 and the default arm both give IFC2x3.
                ArgsExportIFC.IFCType ifcType = index switch
                {
                    0 => ArgsExportIFC.IFCType.IFC2x3, // Coordination View, federated
                    1 => ArgsExportIFC.IFCType.IFC4, // Reference View
                    _ => ArgsExportIFC.IFCType.IFC2x3 // Coordination View
                };

                Singleton<ProjectOpener>.Instance.ExportToIFCAsync(path, ifcType, isFederated);
            }

            var project = LoadedProject.Instance;
            if (project == null) return;
            // Stored preferences are clamped to 0..1 before use, so a stored index of 5 preselects
            // filter 1 and a stored flag of 7 becomes true; an out-of-range value cannot reach the
            // dialog.
            uint index = Convert.ToUInt32(Mathf.Clamp(PlayerPrefs.GetInt("ExportToIFCFilterIndex", 0), 0, 1));
            bool isFederated = Convert.ToBoolean(Mathf.Clamp(PlayerPrefs.GetInt("ExportToIFCFilterIsFederated", 0), 0, 1));

            // The trimmed project title is the suggested file name, and the saved index and flag
            // preselect the dialog's filter and option.
            NativeDialogs.ShowSaveIfcDialog(OnDialogEnd, project.Title.Trim(), index, isFederated, UserText.GetLocalizedString("Export to IFC"));
        }

        public static void ShowExportToExeDialog()
        {
            ShowExportToDialog(false);
        }

        public static void ShowExportToAppDialog()
        {
            ShowExportToDialog(true);
        }

        /// <summary>
        /// Shared body of the exe and app exports; toApp selects the archive filter and extension
        /// and is also passed through to Dublicate.
        /// </summary>
        private static void ShowExportToDialog(bool toApp)
        {
            // Both approval and a non-empty path are required; only then is the statistic recorded
            // and Dublicate started with the title, the path, toApp and the exportIssues choice
            // from the dialog.
            Action<bool, string, bool> onDialogEnd = ((approved, path, exportIssues) =>
            {
                if (!approved)
                {
                    return;
                }

                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                Statistics.AddStat(vim.StatActionType.OP_ANY_download_standalone_viewer_pressed);
                // LoadedProject.Instance is read again here when the dialog closes, not captured
                // when it opened.
                Singleton<ProjectOpener>.Instance.Dublicate(LoadedProject.Instance.Title, path, toApp, exportIssues);
            });
            if (toApp)
            {
                // The app export filters on "*.app.zip", while the exe export below accepts any
                // "*.zip".
                NativeDialogs.ShowExportToExeDialog(onDialogEnd, LoadedProject.Instance.Title, "Archive Files|*.app.zip||", "app.zip");
            }
            else
            {
                NativeDialogs.ShowExportToExeDialog(onDialogEnd, LoadedProject.Instance.Title, "Archive Files|*.zip||", "zip");
            }
        }

        public static void ShowImportNewSourceDialog()
        {
            // Finds the file path of the most recently exported plugin import, used as the
            // dialog's starting location. Any exception, including a missing project or scene,
            // yields null, so the dialog opens with no default.
            string TryReadLastImportedFile()
            {
                try
                {
                    // Rows with document_id 0 are skipped because they cannot be resolved to a CAD
                    // document below.
                    var importLocals = LoadedProject.Instance.sqliteConnection.Table<ImportLocal>().Where(row => row.document_id != 0);
                    string result = null;
                    var max = DateTime.MinValue;

                    // For each qualifying row the CAD UUID is hashed to an int cad_id, the
                    // matching scene entity is looked up, and its HeadLastExpotred time is
                    // compared with the best so far; the row with the latest time wins. Rows whose
                    // CAD or entity cannot be found are ignored.
                    foreach (var importLocal in importLocals)
                    {
                        var importLoc = ImportLocalLocation.Deserialize(importLocal.location);
                        if (HostApp.IsImportPlugin((HostApp.Id)importLoc.cad_host_app_id)) // skip the normal ifc, fbx, obj (imported via RevitToolbar)...
                        {
                            Project.Cad cad = LoadedProject.Instance.Prj5_GetCad(importLocal.document_id);
                            if (cad != null)
                            {
                                int hashID = (int)Hash.Int(cad.UUID, 0);
                                var part_id = new Project.PermanentInstanceCadPartId() {cad_id = hashID};

                                if (SceneProps.Instance.Find(part_id, out var entity))
                                {
                                    var curr = SceneProps.Instance.HeadLastExpotred(entity);
                                    // Strict greater-than with max starting at DateTime.MinValue:
                                    // a row whose time is not later than the current best never
                                    // replaces it, so among equal times the first row seen is
                                    // kept.
                                    if (curr > max)
                                    {
                                        max = curr;
                                        result = importLoc.cad_file_path;
                                    }
                                }
                            }
                        }
                    }

                    // Logs only when rows exist but none led to a scene entity with a path; an
                    // empty table is silent.
                    if (string.IsNullOrEmpty(result) && importLocals.Any())
                    {
                        Log.Write("no import records found in ImportLocal table");
                    }                        

                    return result;
                }
                catch
                {
                }

                return null;
            }

            // A cancelled dialog, a null array or an empty selection does nothing; otherwise every
            // selected path is passed to ActivateImport.
            void OnDialogEnd(bool approved, string[] paths)
            {
                if (!approved || paths == null || paths.Length == 0) return;
                DorviLin.ViewerMasterShared.Instance.ActivateImport(paths);
            }

            // The lock check comes before any dialog work so a locked host database shows an error
            // and never opens the picker.
            if (DorviLin.ViewerMasterShared.Instance.IsLockHostDB)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ErrorProjectIsLocked);
                return;
            }

            string pc_filter = Utils.PointCloud.GetFilterString();
            string pc_types  = Utils.PointCloud.GetTypes();

            // Keys are the display names and values the semicolon-separated patterns. The "All
            // import files" entry appends the point-cloud filter string so point clouds show up in
            // the combined view.
            var exts = new Dictionary<string, string>()
            {
                {"All import files", "*.ifc;*.gltf;*.glb;*.fbx;*.obj;*.rvm;*.12dXML;"+pc_filter},
                {"FBX (*.fbx)", "*.fbx"},
                {"IFC (*.ifc)", "*.ifc"},
                {"OBJ (*.obj)", "*.obj"},
                {"RVM (*.rvm)", "*.rvm"},
                {"GLTF (*.gltf; *.glb)", "*.gltf;*.glb"},
                {"12d (*.12dXML)", "*.12dXML"}
            };

            if (Utils.GetRegistryFlag("Viewer", "ImportSVF"))
            {
                // The indexer is used for the optional SVF entry, so it adds or overwrites without
                // throwing on a repeated key.
                exts["SVF (*.svf)"] = "*.svf";
            }

            // The point-cloud entry is added only when the point-cloud helper reports types; Add
            // would throw if the same label already existed.
            if (!string.IsNullOrEmpty(pc_types))
            {
                exts.Add($"PointCloud ({pc_types})", pc_filter);
            }

            var defDir = TryReadLastImportedFile();
            NativeDialogs.OpenSelectFileDialog(OnDialogEnd, exts, true, defDir);
        }

        /// <summary>
        /// Returns the value unchanged when it has no invalid path characters, otherwise removes
        /// each invalid character. A null value fails IsValidPath, Regex.Replace then throws on it,
        /// and the catch logs and returns an empty string.
        /// </summary>
        public static string AdaptForPath(string value)
        {
            if (IsValidPath(value))
            {
                return value;
            }

            try
            {
                return ContainsABadCharacter.Replace(value, string.Empty);
            }
            catch (Exception e)
            {
                DebugConsole.LogError($"{e}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Like AdaptForPath but for file names: invalid characters are removed, or replaced by the
        /// given string when replace is not null. With replace "_" the name "a/b" becomes "a_b". A
        /// null value ends in the catch and returns an empty string.
        /// </summary>
        public static string AdaptForFileName(string value, string replace = null)
        {
            if (IsValidFileName(value))
            {
                return value;
            }

            try
            {
                return ContainsABadFileNameCharacter.Replace(value, replace == null ? string.Empty : replace);
            }
            catch (Exception e)
            {
                DebugConsole.LogError($"{e}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Built once on first use from the platform's invalid file-name characters, escaped and
        /// wrapped in a character class, then reused from the backing field.
        /// </summary>
        private static Regex ContainsABadFileNameCharacter
        {
            get
            {
                if (_containsABadFileNameCharacter != null) return _containsABadFileNameCharacter;

                var invalid = Path.GetInvalidFileNameChars();
                _containsABadFileNameCharacter = new Regex("[" + Regex.Escape(new string(invalid)) + "]");
                return _containsABadFileNameCharacter;
            }
        }
        private static Regex _containsABadFileNameCharacter;

        /// <summary>
        /// Any exception, such as a null value making IsMatch throw, is treated as invalid and
        /// returns false.
        /// </summary>
        public static bool IsValidFileName(string value)
        {
            try
            {
                if (ContainsABadFileNameCharacter.IsMatch(value)) return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same lazy pattern as the file-name regex, but built from the platform's invalid path
        /// characters, which allow separators that file names reject.
        /// </summary>
        private static Regex ContainsABadCharacter
        {
            get
            {
                if (containsABadCharacter != null) return containsABadCharacter;

                var invalid = Path.GetInvalidPathChars();
                containsABadCharacter = new Regex("[" + Regex.Escape(new string(invalid)) + "]");
                return containsABadCharacter;
            }
        }
        private static Regex containsABadCharacter;

        /// <summary>
        /// A null value makes IsMatch throw, which is caught and reported as an invalid path.
        /// </summary>
        public static bool IsValidPath(string value)
        {
            try
            {
                if (ContainsABadCharacter.IsMatch(value)) return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a relative folder path from every element of doc.path except the last, which is
        /// treated as the document's own name. Example: path ["Site", "A/B", "Wall"] gives
        /// Path.Combine("Site", "A_B"). A path with one element, or a null or empty one, gives an
        /// empty string.
        /// </summary>
        public static string GetPathWithoutName_ForExport(this Project.Document doc)
        {
            if (doc.path == null || doc.path.Count == 0) return string.Empty;

            string path = string.Empty;
            for (int i = 0; i < doc.path.Count - 1; i++)
            {
                // Each folder name is sanitized and then trimmed so leading or trailing spaces do
                // not reach the file system.
                string dirName = ReplaceInvalidCharsInFileOrFolderName(doc.path[i]);
                dirName = dirName.Trim();
                path = Path.Combine(path, dirName);
            }

            return path;
        }

        /// <summary>
        /// Unlike AdaptForFileName, each invalid character is replaced by an underscore instead of
        /// removed, so names keep their length; the set of invalid characters depends on the
        /// platform.
        /// </summary>
        public static string ReplaceInvalidCharsInFileOrFolderName(this string fileOrFolderName)
        {
            string result = fileOrFolderName;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(c.ToString(), "_");
            }

            return result;
        }

        #region cache

        /// <summary>
        /// Builds a cache key from the project id, the file name and a size suffix, so small and
        /// full images of the same file get separate entries. Example: id "b1", file "p.png", small
        /// true gives "b1_p.png_PreviewStream_".
        /// </summary>
        public static string GetIdForCache(ralveto.Project project, string filename, bool small)
        {
            return Id(project) + "_" + filename + (small ? "_PreviewStream_" : "_ImageStream_");
        }

        #endregion cache

        /// <summary>
        /// Callback variant: a null content or callback returns at once without calling back. A
        /// user cancel returns without calling setPreview, a failed request or any exception calls
        /// it with null, and success downloads the preview and delivers the texture through
        /// TextureCache.
        /// </summary>
        public static async void CreateImage(Project.IContent content, bool small, Action<Texture> setPreview)
        {
            if (content == null || setPreview == null) return;
            try
            {
                var (result, url) = await Exec.Project<(ResultInfo, string)>("CreateImage",
                                                                             ctx => amazon.lib.RevisionControl.RequestContentAsync(ctx, null, content, Project.ContentSubtype.Preview), // a content keeps one preview; small picks its filtering
                                                                             ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), (string)null));
                if (result.IsUserCancel)
                    return;

                if (!result.IsOk)
                {
                    setPreview(null);
                    return;
                }

                // Small images use Point filtering and larger ones Trilinear; the texture is
                // requested as no longer readable.
                RequestToDownloadImage(url, true, small ? FilterMode.Point : FilterMode.Trilinear, setPreview);
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                setPreview(null);
            }
        }

        /// <summary>
        /// Awaitable variant: returns null for null content, a user cancel, a failed request, a
        /// cancelled project or app token, or any exception; otherwise the downloaded texture.
        /// </summary>
        public static async Task<Texture> CreateImage(Project.IContent content, bool small)
        {
            if (content == null)
                return null;
            try
            {
                var contentType = Project.ContentSubtype.Preview; // a content keeps one preview; small picks its filtering
                var (result, url) = await Exec.Project<(ResultInfo, string)>("CreateImage",
                                                                             ctx => amazon.lib.RevisionControl.RequestContentAsync(ctx, null, content, contentType),
                                                                             ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), (string)null));
                if (result.IsUserCancel || !result.IsOk)
                    return null;

                // The cancel registration completes the waiter with null when the project or app
                // token fires, so the await cannot hang on a download that never answers. Whichever
                // of the callback and cancel comes first sets the result; the later one is ignored.
                TaskCompletionSource<Texture> decisionWaiter = new();
                // The registration is disposed when the method leaves, after the await, so a later
                // token cancel no longer touches this waiter.
                using var ctr = ProjectOrAppCancellationToken.Register(() => decisionWaiter.TrySetResult(null));
                var filterMode = small ? FilterMode.Point : FilterMode.Trilinear;
                RequestToDownloadImage(url, true, filterMode, texture => decisionWaiter.TrySetResult(texture));

                return await decisionWaiter.Task;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Three overloads forward to TextureCache.Request and differ only in what the answer
        /// callback receives: the texture with bytes, the texture only, or the bytes only.
        /// </summary>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        /// <summary>
        /// Matches case-insensitively against the project's id and its project path, and, when
        /// asked and the project is local, against the bucket name it had before detaching. A null
        /// project or empty id never matches.
        /// </summary>
        public static bool Match(this ralveto.Project project, string projectId, bool doesCheckIdBeforeDetaching = false)
        {
            if (project == null || string.IsNullOrEmpty(projectId))
            {
                return false;
            }

            projectId = ToACanonicalForm(projectId); // <- just for local storage
            var thisProjectId  = project.Id();
            var thisProjectUri = project.ProjectPath;
            // For cloud projects the old id is empty, and a non-empty projectId never equals it,
            // so the third check cannot match.
            var oldPrjId       = project.IsLocal ? project.Params.bucketNameBeforeDetaching : string.Empty;

            return string.Compare(thisProjectId, projectId, true) == 0
                   || string.Compare(thisProjectUri, projectId, true) == 0
                   || (doesCheckIdBeforeDetaching && string.Compare(oldPrjId, projectId, true) == 0);
        }

        public static bool IsTheSame(this ProjectItem item, ralveto.Project project)
        {
            if (item == null)
            {
                return false;
            }

            return item.IsTheSame(project != null ? project.Id() : null);
        }

        public static bool IsTheSame(this ProjectItem item, ProjectItem other)
        {
            if (item == null)
            {
                return false;
            }

            return item.IsTheSame(other?.Id);
        }

        /// <summary>
        /// Picks one key from the reference: the bucket name when set, otherwise the file path when
        /// set, otherwise the bucket name again for local storage. The item's Equals is called with
        /// that key; a null item or null reference gives false.
        /// </summary>
        public static bool IsTheSame(this ProjectItem item, ralveto.ProjectReference reference)
        {
            if (reference != null)
            {
                return string.IsNullOrEmpty(reference.BucketName) == false ? item?.Equals(reference.BucketName) == true : 
                    string.IsNullOrEmpty(reference.FilePath) == false ? item?.Equals(reference.FilePath) == true :
                    reference.IsLocalStorage ? item?.Equals(reference.BucketName) == true : false;
            }
            return false;
        }

        /// <summary>
        /// An item with an empty id never matches, even an empty projectId; comparison ignores case
        /// using the invariant culture.
        /// </summary>
        public static bool IsTheSame(this ProjectItem item, string projectId)
        {
            return item != null && string.IsNullOrEmpty(item.Id) == false && string.Equals(item.Id, projectId, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Local projects are identified by their project path and cloud projects by bucket name; a
        /// null project gives an empty string.
        /// </summary>
        public static string Id(this ralveto.Project project)
        {
            if (project == null)
            {
                return string.Empty;
            }

            return project.IsLocal ? project.ProjectPath : project.Params.bucketName;
        }

        /// <summary>
        /// Checks the cloud version for a valid cloud item and the cache version otherwise; true
        /// when the chosen version is not null.
        /// </summary>
        public static bool CanGetProjectRevision([CanBeNull] this ProjectItem projectItem) =>
            projectItem != null && (projectItem.IsCloud && projectItem.IsValidCloud ? projectItem.CloudVersion : projectItem.CacheVersion) != null;

        /// <summary>
        /// Configured means the model's id state is neither empty nor unset; it does not need to be
        /// loaded.
        /// </summary>
        public static bool IsLinkedModelConfigured(Project.Props5.EntityIdNamed linkedModel)
        {
            var state = ModelStateHelper.GetModelState(linkedModel);
            return state != ModelStateHelper.ModelIdState.ID_EMPTY &&
                   state != ModelStateHelper.ModelIdState.NOT_SET;
        }

        /// <summary>
        /// Loaded means the linked model exists and is loaded, or the link covers all models.
        /// </summary>
        public static bool IsLinkedModelLoaded(Project.Props5.EntityIdNamed linkedModel)
        {
            var state = ModelStateHelper.GetModelState(linkedModel);
            return state == ModelStateHelper.ModelIdState.EXISTS_LOADED ||
                   state == ModelStateHelper.ModelIdState.ID_ALL_MODELS;
        }

        /// <summary>
        /// The UUID of the last track in the project's track list, or an empty string with no
        /// project, no tracks or any exception.
        /// </summary>
        public static string LastVideoPreviewId
        {
            get
            {
                var project = LoadedProject.Instance;
                if (project == null)
                    return string.Empty;

                try
                {
                    var tracks = project.GetTracks();
                    if (tracks.Count > 0)
                    {
                        var lastTrack = tracks[tracks.Count - 1];
                        return lastTrack.UUID;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Starts an async preview fetch for the last track and returns the texture already cached
        /// in the static field. The texture from this call arrives later through
        /// LastVideoPreviewInternal, which raises OnLastPreviewWasChanged, so callers that need the
        /// new image should listen to that event.
        /// </summary>
        public static Texture LastVideoPreview
        {
            get
            {
                try
                {
                    var lastTrackUuid = LastVideoPreviewId;
                    if (string.IsNullOrEmpty(lastTrackUuid))
                        return null;

                    var track = LoadedProject.Instance?.Prj4_GetTrack(lastTrackUuid);
                    if (track == null || track.Body == null)
                        return null;

                    // A null from a failed download also goes through the setter, clearing the
                    // cached preview and raising the event.
                    Action<Texture> setPreview = (texture) => { LastVideoPreviewInternal = texture; };
                    ProjectHelperShared.CreateImage(track.Body, true, setPreview);
                    return LastVideoPreviewInternal;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return null;
                }
            }
        }

        public static event Action<Texture> OnLastPreviewWasChanged;

        private static Texture _lastVideoPreview;

        /// <summary>
        /// The setter raises OnLastPreviewWasChanged only when the value differs from the stored
        /// one, so repeated assignments of the same texture fire once.
        /// </summary>
        private static Texture LastVideoPreviewInternal
        {
            get { return _lastVideoPreview; }
            set
            {
                if (_lastVideoPreview == value) return;

                _lastVideoPreview = value;
                OnLastPreviewWasChanged?.Invoke(_lastVideoPreview);
            }
        }

        public static bool IsUri(this string path)
        {
            // The match is not anchored: any string containing "http:", "https:" or "file:"
            // anywhere counts as a URI, since the trailing group may match zero times.
            const string UriPattern = @"(http|https|file):(\|/)*";
            return Regex.Match(path, UriPattern).Success;
        }

        public static string ToUri(this string path)
        {
            return IsUri(path) ? path : string.Format("file://{0}", path);
        }

        public static string ToACanonicalForm(this string uri)
        {
            return Regex.Replace(uri, @"file://", string.Empty);
        }

        /// <summary>
        /// Multi-line debug text for a project item; a null item gives "null".
        /// </summary>
        public static string ToString2(this ProjectItem project)
        {
            if (project == null)
                return "null";
            return $"project Id: {project.Id}\n Title: {project.Title}\n FilePath: {project.Reference.FilePath}\n IsCloud: {project.IsCloud}\n HasCache: {project.HasCache}\n SmallPreviewLink: {project.SmallPreviewLink}";
        }

        /// <summary>
        /// Passing false asks SyncLoadedProject for a download-only update; FullProjectSync passes
        /// true.
        /// </summary>
        public static void DownloadProjectUpdate()
        {
            Singleton<ProjectOpener>.Instance.SyncLoadedProject(false);
        }
        
        public static void FullProjectSync()
        {
            Singleton<ProjectOpener>.Instance.SyncLoadedProject(true);
        }

        /// <summary>
        /// Local projects sync at once without asking. Otherwise: local changes without a remote
        /// update show the publish prompt; a remote update first measures its size, then shows the
        /// combined or download-only prompt. With neither, nothing is shown, and a user cancel
        /// during sizing shows nothing.
        /// </summary>
        public static async void ShowSyncMessageBox()
        {
            if (LoadedProject.Instance == null) return;
            if (LoadedProject.Instance.IsLocal)
            {
                FullProjectSync();
                return;
            }

            bool hasLocalchanges = LoadedProject.IsProjectSyncActive;
            bool hasProjectUpdate = LoadedProject.GetIsProjectUpdateAvaliable();
            // Always true here, so every prompt below uses the Full texts and button sets.
            bool fullEvvirel = true;

            if (hasLocalchanges && !hasProjectUpdate)
            {
                ShowSyncMessage_PublishOnly(fullEvvirel);
            }
            else if (hasProjectUpdate)
            {
                var (result, downloadSizeMB) = await GetUpdateSize_InSceneOperationsQueue();
                if (result != Result.CANCELED_BY_USER)
                {
                    var downloadMBString = GetDownloadMBString(result, downloadSizeMB);
                    if (hasLocalchanges)
                    {
                        ShowSyncMessage_FullSync(downloadMBString, fullEvvirel);
                    }
                    else
                    {
                        ShowSyncMessage_DownloadOnly(downloadMBString, fullEvvirel);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the revision-diff size query on the scene operations queue. The size is written to
        /// a captured local inside the queued operation and read after the await; if the operation
        /// ends before writing it, the size stays 0.
        /// </summary>
        private static async Task<(Result result, float downloadSizeMB)> GetUpdateSize_InSceneOperationsQueue()
        {
            float DownloadSizeMB = 0f;

            Result result = await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                "Get update size",
                async cancelToken =>
                {
                    var (rInfo, mbSize) = await LoadedProject.GetRevisionDiffSizeMBAsync(cancelToken);
                    DownloadSizeMB = mbSize;
                    return rInfo.res;
                },
                RevisionControl.ProcessAsyncException);

            return (result, DownloadSizeMB);
        }

        /// <summary>
        /// Only an OK result shows a size, formatted to two decimals (3.5 gives "3.50 MB"); any
        /// other result shows the localized unknown text.
        /// </summary>
        public static string GetDownloadMBString(Result result, float DownloadSizeMB)
        {
            return result == Result.OK
                ? $"{DownloadSizeMB:0.00} MB"
                : UserText.Unknown;
        }

        /// <summary>
        /// Builds a new info header on each read.
        /// </summary>
        private static Styles.MessageBoxHeader HeaderContext => new(Styles.eMessageBoxHeaderType.Info, UserText.SyncProject);

        /// <summary>
        /// Publish runs a full sync, bound to Return; Cancel does nothing and is bound to Escape,
        /// and the native back action closes the box.
        /// </summary>
        private static void ShowSyncMessage_PublishOnly(bool fullEvvirel)
        {
            string message = fullEvvirel
                ? UserText.GetLocalizedString("Project.Sync.PublishOnly.Full")
                : UserText.GetLocalizedString("Project.Sync.PublishOnly.Mobile");

            var context = new Styles.MessageBoxContext()
            {
                HeaderContext = HeaderContext,
                Button1 = new Styles.MessageBoxButton(UserText.GetLocalizedString("Publish"), FullProjectSync, Styles.eButtonStyle.Primary, KeyCode.Return),
                Button2 = new Styles.MessageBoxButton(UserText.Cancel, () => { }, Styles.eButtonStyle.Secondary, KeyCode.Escape),
                CloseOnNativeBack = true
            };
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, context);
        }

        /// <summary>
        /// The download size is inserted into the localized message; the primary button fetches
        /// updates only, without publishing local changes.
        /// </summary>
        private static void ShowSyncMessage_DownloadOnly(string downloadMBString, bool fullEvvirel)
        {
            string message = fullEvvirel
                ? string.Format(UserText.GetLocalizedString("Project.Sync.DownloadOnly.Full"), downloadMBString)
                : string.Format(UserText.GetLocalizedString("Project.Sync.DownloadOnly.Mobile"), downloadMBString);

            string BtnText = fullEvvirel
                ? UserText.GetLocalizedString("Download.Project.Updates")
                : UserText.Download;

            var context = new Styles.MessageBoxContext()
            {
                HeaderContext = HeaderContext,
                Button1 = new Styles.MessageBoxButton(BtnText, DownloadProjectUpdate, Styles.eButtonStyle.Primary, KeyCode.Return),
                Button2 = new Styles.MessageBoxButton(UserText.Cancel, () => { }, Styles.eButtonStyle.Secondary, KeyCode.Escape),
                CloseOnNativeBack = true
            };
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, context);
        }

        /// <summary>
        /// The full variant offers three choices: sync both ways, download updates only, or cancel,
        /// and only Cancel has a key. The other variant offers sync or cancel with Return and
        /// Escape bound.
        /// </summary>
        private static void ShowSyncMessage_FullSync(string downloadMBString, bool fullEvvirel)
        {
            string message = null;

            var context = new Styles.MessageBoxContext()
            {
                HeaderContext = HeaderContext
            };

            if (fullEvvirel)
            {
                message = string.Format(UserText.GetLocalizedString("Project.Sync.Both.Full"), downloadMBString);
                context.Button1 = new Styles.MessageBoxButton(UserText.GetLocalizedString("Sync project"), FullProjectSync, Styles.eButtonStyle.Primary);
                context.Button2 = new Styles.MessageBoxButton(UserText.GetLocalizedString("Download.Project.Updates"), DownloadProjectUpdate, Styles.eButtonStyle.Secondary);
                context.Button3 = new Styles.MessageBoxButton(UserText.Cancel, () => { }, Styles.eButtonStyle.Secondary, KeyCode.Escape);
            }
            else
            {
                message = string.Format(UserText.GetLocalizedString("Project.Sync.Both.Mobile"), downloadMBString);
                context.Button1 = new Styles.MessageBoxButton(UserText.Sync, FullProjectSync, Styles.eButtonStyle.Primary, KeyCode.Return);
                context.Button2 = new Styles.MessageBoxButton(UserText.Cancel, () => { }, Styles.eButtonStyle.Secondary, KeyCode.Escape);
            }
            context.CloseOnNativeBack = true;
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, context);
        }

        /// <summary>
        /// Records the statistic and starts the full-cache download; a null reference does nothing.
        /// </summary>
        public static void LoadFullCache(ralveto.ProjectReference reference, string title)
        {
            if (reference == null)
            {
                return;
            }

            Statistics.AddStat(vim.StatActionType.OP_MENU_download_full_cache_launched);
            Singleton<ProjectOpener>.Instance.LoadFullCacheAsync(title, reference);
        }

        /// <summary>
        /// Local projects have no cloud cache to fetch, so null or local projects are skipped.
        /// </summary>
        public static void LoadFullCache(ralveto.Project project)
        {
            if (project == null || project.IsLocal)
            {
                return;
            }

            LoadFullCache(project.GetProjectReference(), project.Title);
        }
        
        /// <summary>
        /// Looks up the link preset saved for the project. No saved guid is not an error and
        /// returns Ok with a null preset; a failed fetch returns its result with null. If no
        /// fetched preset has the saved guid, the OK result is returned with a null preset.
        /// </summary>
        public static async Task<(ResultInfo, LinkPreset)> RequestSelectedLoadLinksAsync(Context ctx, string projectUUID)
        {
            string preset_guid = WorkingFolderDB.ReadFullCacheLinkPreset(projectUUID);
            if (string.IsNullOrEmpty(preset_guid))
                return (ResultInfo.Ok, (LinkPreset)null);

            var (resultInfo, presets) = await RevisionControl.GetLinkPresetsAsync(ctx, projectUUID);
            if (!resultInfo.IsOk || presets == null)
                return (resultInfo, (LinkPreset)null);

            LinkPreset preset = null;
            foreach (var p in presets)
            {
                // Exact, case-sensitive guid comparison; the first matching preset wins.
                if (p.guid == preset_guid)
                {
                    preset = p;
                    break;
                }
            }

            return (resultInfo, preset);
        }
    }
}
#pragma warning restore SYSLIB1045
