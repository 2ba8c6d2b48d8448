/*
 * Builds the entries of a project list, where each entry merges metadata from a project's local
 * cache folder with metadata from the cloud server. A ProjectItem is created either from an opened
 * local project or from a cloud ProjectInfo. Later scans feed fresh items into changeFromCache or
 * changeFromCloud, which copy only the differing fields and report whether anything changed.
 * changeFromCloud can also write a new title, thumbnail, license or owner back into the local
 * project file. ProjectItemProvider loads an item in the background and notifies listeners once.
 * Work_GetProjectsList stamps and posts the current list, refreshes licenses when logged in, then
 * lists the cache directories to scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using ralveto.Utility;
using vim;
using vim.AppOp;
using static vim.AppOp.ResourceGuard;
using static vim.UserInfo;
using static vim.WorkersQueue;
using ProjectInfo=amazon.lib.WebStorage.ProjectInfo;
#pragma warning disable CS0612

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        private partial class RevisionCloudProjectClient : ICloudProjectClient
        {
            /// <summary>
            /// Synchronous wrapper that blocks the caller until the async header fetch ends, using
            /// a new context named after this method. It returns the result and passes the header
            /// out through the out parameter.
            /// </summary>
            [Obsolete("Use GetProjectInfoAsync")]
            public ResultInfo GetProjectInfo(ProjectReference reference, out ClouderProjectInfo header)
            {
                (var resultInfo, header) = ClouderProject.GetHeaderAsync(App.NewContext(nameof(GetProjectInfo)), reference, false).GetAwaiter().GetResult();
                return resultInfo;
            }
        }
        
        /// <summary>
        /// Holds a ProjectItem that may still be loading. The public constructor makes a provider
        /// that is already finished. The internal constructor needs a call to Init to start
        /// loading.
        /// </summary>
        public class ProjectItemProvider
        {
            /// <summary>
            /// Read only by tryRun. It stays null for providers built from an existing item, and
            /// those never load.
            /// </summary>
            private readonly ProjectReferenceV2 _projectReference;
            
            /// <summary>
            /// Raised at most once by tryRun, after loading succeeds. Providers that start finished
            /// never raise it, so callers should go through AddOnLoadedOrInvoke rather than
            /// subscribe directly.
            /// </summary>
            public event EventHandler<ProjectItem> Loaded;

            /// <summary>
            /// Set before Loaded is raised, so handlers and later AddOnLoadedOrInvoke calls already
            /// see the loaded ProjectItem.
            /// </summary>
            public bool IsFinished { get; private set; }

            public ProjectItem ProjectItem { get; private set; }

            public bool IsCloudProject { get; }

            /// <summary>
            /// True when loading ended without an item, for example when the public constructor
            /// gets null or the loader returns null. If loading throws, IsFinished stays false, so
            /// this stays false too.
            /// </summary>
            public bool IsUnavailable => IsFinished && ProjectItem == null;

            internal ProjectItemProvider(ProjectReferenceV2 projectReference)
            {
                _projectReference = projectReference;
                // Known from the reference alone, so it can be read before the item has loaded.
                IsCloudProject = projectReference.IsCloud;
            }

            public ProjectItemProvider(ProjectItem projectItem)
            {
                ProjectItem = projectItem;
                // A null item gives a non-cloud provider that is finished but unavailable.
                IsCloudProject = projectItem?.IsCloud ?? false;

                IsFinished = true;
            }

            /// <summary>
            /// Runs the action at once on the caller's thread if loading has finished. Otherwise it
            /// attaches a one-shot handler that runs when Loaded fires. The sender is always this
            /// provider.
            /// </summary>
            public void AddOnLoadedOrInvoke(EventHandler<ProjectItem> action)
            {
                if (IsFinished)
                {
                    action.Invoke(this, ProjectItem);
                }
                else
                {
                    EventHandler<ProjectItem> handler = null;
                    // Declared first and assigned here, so the lambda can refer to itself and
                    // unsubscribe.
                    handler = (sender, item) =>
                    {
                        // Unsubscribes before calling the action, so each registered action runs
                        // at most once even if Loaded were raised again.
                        Loaded -= handler;
                        action.Invoke(sender, item);
                    };
                    Loaded += handler;
                }
            }

            /// <summary>Starts loading the item in the background (tryRun) and returns this provider.</summary>
            public ProjectItemProvider Init()
            {
                // Fire-and-forget: Init returns before loading ends. tryRun catches its own
                // exceptions, so the discarded task does not surface an error.
                _ = tryRun();
                return this;
            }

            /// <summary>
            /// Loads the item for the stored reference, marks the provider finished, and raises
            /// Loaded after switching contexts.
            /// </summary>
            private async Task tryRun()
            {
                try
                {
                    ProjectItem = await GetProjectItemAsync(_projectReference);
                    IsFinished = true;

                    // Awaits the UI synchronization-context awaitable before raising Loaded, so
                    // handlers do not run on the loading continuation.
                    await AsyncUtil.SynchronizationContextUI;
                    Loaded?.Invoke(this, ProjectItem);
                }
                catch (Exception e)
                {
                    // A failure is only logged. IsFinished stays false and Loaded never fires, so
                    // actions still waiting in AddOnLoadedOrInvoke are never called.
                    Log.Write($"Error loading project item: {e}");
                }
            }
        }

        /// <summary>
        /// One row of the project list. The Cloud* members come from the server and the Cache*
        /// members from the local project folder. Title and SmallPreviewLink are derived from the
        /// cloud_/cache_ pairs, using the matching *_changed flag to pick which side wins.
        /// </summary>
        public class ProjectItem
        {
            public          ProjectReference Reference  { get; protected internal set; }
            /// <summary>
            /// Most members dereference Reference, so an item is expected to always carry one.
            /// </summary>
            public          bool             IsCloud    => Reference.IsCloudProject();
            public          string           BucketName => Reference.BucketName;

            public string Uri
            {
                get
                {
                    if (Web.LastConnected && IsCloud)
                        return Reference.BucketName;
                    return "file://" + Reference.FilePath;
                }
            }

            /// <summary>
            /// Unlike Uri, Id ignores connection state: bucket name for cloud items, file path
            /// otherwise.
            /// </summary>
            public string Id
            {
                get
                {
                    if (IsCloud) return Reference.BucketName; return Reference.FilePath;
                }
            }


            /// <summary>
            /// Depends only on the reference having a path, not on a cache revision being present
            /// (see IsValidCache).
            /// </summary>
            public bool HasCache { get { return !string.IsNullOrEmpty(Reference.FilePath); } }

            public bool IsValidCloud
            {
                get
                {
                    // Needs both a cloud revision and a successful last connection, so while
                    // offline every cloud item reads as not valid.
                    return StrHelper.HasValue(CloudRevizion) && Web.LastConnected;
                }
            }

            public bool IsValidCache { get { return !string.IsNullOrEmpty(CacheRevizion); } }

            /// <summary>
            /// Only cloud items can be enabled. The current user's license for CloudLicenseId
            /// decides. If no such license is found, the local project parameter decides, and it
            /// counts as false when Parameters is null.
            /// </summary>
            public bool IsEvvirelPlusEnabled
            {
                get
                {
                    if (IsCloud)
                    {
                        var license = UserInfo.CurrentUser.GetLicenseById(CloudLicenseId);
                        if (license == null)
                            return Parameters?.clashAutomation == true;
                        return license.Value.clashAutomation;
                    }

                    return false;
                }
            }

            /// <summary>
            /// The displayed name. Its value is chosen in the constructors and the change* methods,
            /// not stored separately per side.
            /// </summary>
            public  string Title    { get; protected internal set; }

            /// <summary>
            /// Removes a trailing ".vimproj" from the reference path. For example, "proj/a.vimproj"
            /// becomes "proj/a". A missing reference or path gives an empty string.
            /// </summary>
            public string FilePath
            {
                get
                {
                    var path = Reference?.FilePath;
                    if (path == null)
                        return string.Empty;

                    const string VimEx = ".vimproj";
                    if (path.EndsWith(VimEx))
                        path = path.Remove(path.Length - VimEx.Length);
                    return path;
                }
            }
            
            // ReSharper disable once InconsistentNaming
            protected internal string cloud_title { get; set; }
            // ReSharper disable once InconsistentNaming
            protected internal string cache_title { get; set; }
            // ReSharper disable once InconsistentNaming
            protected internal bool   cache_title_changed { get; set; }

            /// <summary>
            /// The cloud-side fields below are filled by the ProjectInfo constructor, updated by
            /// changeFromCloud and reset by unsubscribe.
            /// </summary>
            public string    CloudUUID          { get; protected internal set; }
            public string    CloudVersion       { get; protected internal set; }
            public string    CloudRevizion      { get; protected internal set; }
            public DateTime  CloudCreated       { get; protected internal set; }
            public DateTime  CloudModified      { get; protected internal set; }
            /// <summary>
            /// The effective thumbnail: cloud_trumb unless cache_trumb_changed makes cache_trumb
            /// win.
            /// </summary>
            public string    SmallPreviewLink   { get; protected internal set; }
            // ReSharper disable once InconsistentNaming
            protected internal string    cloud_trumb        { get; set; }
            // ReSharper disable once InconsistentNaming
            protected internal string    cache_trumb        { get; set; }
            // ReSharper disable once InconsistentNaming
            protected internal bool      cache_trumb_changed { get; set; }
            /// <summary>
            /// Compared with &gt;= in MatchesFilter, so the order of the enum values matters.
            /// </summary>
            public ProjectAccess CloudAccess        { get; protected internal set; }
            public int     CloudLicenseId    { get; protected internal set; }
            public UserRole    CloudLicenseRole  { get; protected internal set; }
            public string  CloudOwnerFullName { get; protected internal set; }
            public bool    CloudSuspended     { get; protected internal set; }
            public bool    CloudArchived      { get; protected internal set; }
            public bool    CloudEnableDelete  { get; protected internal set; }
            public bool    CloudEnableArchive  { get; protected internal set; }
            public bool    CloudEnableShare  { get; protected internal set; }
            /// <summary>
            /// CloudRemoved reads false here as "cloud state not yet known".
            /// </summary>
            public bool    CloudUpdated       { get; protected internal set; }

            /// <summary>
            /// Three states. Offline gives false. Online before a cloud update gives null
            /// (unknown). Otherwise it is true for a cloud item without a valid cloud revision. For
            /// example: online, updated, cloud reference and CloudRevizion null gives true.
            /// </summary>
            public bool? CloudRemoved
            {
                get
                {
                    if (Web.LastConnected)
                    {
                        if (CloudUpdated == false)
                            return null;
                        return IsCloud && !IsValidCloud;
                    }
                    else
                        return false;
                }
            }           

            /// <summary>
            /// The cache-side fields below are read from the local project folder, merged by
            /// changeFromCache and reset by clearCache.
            /// </summary>
            public string    CacheVersion       { get; protected internal set; }
            public string    CacheRevizion      { get; protected internal set; }
            public DateTime  CacheCreated       { get; protected internal set; }
            public DateTime  CacheModified      { get; protected internal set; }
            public DateTime  CacheLastLoadFull  { get; protected internal set; }
            public DateTime  CacheLastUpdateDB  { get; protected internal set; }
            public bool    IsCachesViewerBranchChanged  { get; protected internal set; }

            /// <summary>
            /// Parameters of the local project. They are set by the cache constructor,
            /// changeFromCache and the copy constructor, and nulled by clearCache.
            /// </summary>
            public ProjectParams Parameters { get; private set; }

            /// <summary>
            /// True for a local item whose parameters still record the bucket it had before it was
            /// detached.
            /// </summary>
            public bool HadBeenDetached
            {
                get
                {
                    return !IsCloud && Parameters != null && !string.IsNullOrEmpty(Parameters.bucketNameBeforeDetaching);
                }
            }

            /// <summary>
            /// Empty for cloud items or items without parameters. Otherwise it is the stored bucket
            /// name, which may itself be null or empty.
            /// </summary>
            public string IdBeforeDetaching
            {
                get
                {
                    if (IsCloud || Parameters == null)
                        return string.Empty;

                    return Parameters.bucketNameBeforeDetaching;
                }
            }

            public string RevisionBeforeDetaching
            {
                get
                {
                    if (IsCloud || Parameters == null)
                        return string.Empty;

                    return Parameters.revisionBeforeDetaching;
                }
            }

            /// <summary>
            /// Local copies that changeFromCloud overwrites, in the project file too, when they
            /// differ from the cloud values.
            /// </summary>
            public int    CacheLicenseId   { get; protected internal set; }
            public string CacheOwnerFullName { get; protected internal set; }

            /// <summary>
            /// Merges the cache side of a freshly scanned item into this one and returns true if
            /// any field changed. Reference and title go first. Then, if the other item has no
            /// valid cache, the method stops after clearing CacheRevizion.
            /// </summary>
            protected internal bool changeFromCache(ProjectItem other)
            {
                bool changed = false;

                // Compared with Object.Equals, so the check follows ProjectReference's own
                // equality.
                if (!Object.Equals(Reference, other.Reference))
                {
                    Reference = other.Reference;
                    changed = true;
                }

                // The title is taken from the other item only when this item has no cloud revision.
                // The cache_title block below can still set it from cache_title or cloud_title.
                if (CloudRevizion == null && !Object.Equals(Title, other.Title))
                {
                    Title = other.Title;
                    changed = true;
                }
                if (!other.IsValidCache)
                {
                    // Only the revision is cleared and changed is left as is, so the other cache
                    // fields keep their old values while IsValidCache turns false.
                    CacheRevizion = null; 
                    return changed;
                }
                if (!string.Equals(CacheVersion, other.CacheVersion))
                {
                    CacheVersion = other.CacheVersion;
                    changed = true;
                }
                if (!string.Equals(CacheRevizion, other.CacheRevizion))
                {
                    CacheRevizion = other.CacheRevizion;
                    changed = true;
                }
                if (CacheCreated != other.CacheCreated)
                {
                    CacheCreated = other.CacheCreated;
                    changed = true;
                }
                if (CacheModified != other.CacheModified)
                {
                    CacheModified = other.CacheModified; 
                    changed = true;
                }
                if (CacheLastLoadFull != other.CacheLastLoadFull)
                {
                    CacheLastLoadFull = other.CacheLastLoadFull;
                    changed = true;
                }
                if (CacheLastUpdateDB != other.CacheLastUpdateDB)
                {
                    CacheLastUpdateDB = other.CacheLastUpdateDB;
                    changed = true;
                }
                if (IsCachesViewerBranchChanged != other.IsCachesViewerBranchChanged)
                {
                    IsCachesViewerBranchChanged = other.IsCachesViewerBranchChanged;
                    changed = true;
                }
                // Compared with !=, so a different Parameters instance is adopted even when its
                // contents match.
                if (Parameters != other.Parameters)
                {
                    Parameters = other.Parameters;
                    changed = true;
                }

                // Title is recomputed only when the cache title or its flag differs. If the flag
                // is set, cache_title wins, otherwise cloud_title does. For example, with
                // cache_title "A", cloud_title "B" and the flag on, the result is "A". When the
                // flag turns off, Title becomes "B".
                if (!string.Equals(cache_title, other.cache_title) || cache_title_changed != other.cache_title_changed)
                {
                    cache_title = other.cache_title;
                    cache_title_changed = other.cache_title_changed;

                    string title = cloud_title;
                    if (cache_title_changed)
                        title = cache_title;

                    if (!string.Equals(Title, title))
                    {
                        Title = title;
                        changed = true;
                    }
                }

                // Same rule as the title, applied to the thumbnail: cache_trumb wins only while
                // cache_trumb_changed is set.
                if (!string.Equals(cache_trumb, other.cache_trumb) || cache_trumb_changed != other.cache_trumb_changed)
                {
                    cache_trumb = other.cache_trumb;
                    cache_trumb_changed = other.cache_trumb_changed;

                    string trumb = cloud_trumb;
                    if (cache_trumb_changed)
                        trumb = cache_trumb;

                    if (!string.Equals(SmallPreviewLink, trumb))
                    {
                        SmallPreviewLink = trumb;
                        changed          = true;
                    }
                }

                if (CacheLicenseId != other.CacheLicenseId)
                {
                    CacheLicenseId = other.CacheLicenseId;
                    changed = true;
                }
                if (CacheOwnerFullName != other.CacheOwnerFullName)
                {
                    CacheOwnerFullName = other.CacheOwnerFullName;
                    changed = true;
                }

                return changed;
            }

            /// <summary>
            /// Copies the server fields from a fresh cloud item and returns true if any changed. If
            /// the displayed title or thumbnail now comes from the cloud and differs from the
            /// cached copy, or the license or owner differs, it also writes those values into the
            /// local project file.
            /// </summary>
            protected internal bool changeFromCloud(ProjectItem other)
            {
                bool changed = false;

                if (!string.Equals(CloudUUID, other.CloudUUID))
                {
                    CloudUUID = other.CloudUUID;
                    changed = true;
                }
                if (!string.Equals(CloudVersion, other.CloudVersion))
                {
                    CloudVersion = other.CloudVersion;
                    changed = true;
                }
                if (!string.Equals(CloudRevizion, other.CloudRevizion))
                {
                    CloudRevizion = other.CloudRevizion;
                    changed = true;
                }
                if (CloudCreated != other.CloudCreated)
                {
                    CloudCreated = other.CloudCreated;
                    changed = true;
                }
                if (CloudModified != other.CloudModified)
                {
                    CloudModified = other.CloudModified;
                    changed       = true;
                }
                if (CloudAccess != other.CloudAccess)
                {
                    CloudAccess = other.CloudAccess;
                    changed     = true;
                }
                if (CloudLicenseId != other.CloudLicenseId)
                {
                    CloudLicenseId = other.CloudLicenseId;
                    changed        = true;
                }
                if (CloudLicenseRole != other.CloudLicenseRole)
                {
                    CloudLicenseRole = other.CloudLicenseRole;
                    changed          = true;
                }
                if (CloudOwnerFullName != other.CloudOwnerFullName)
                {
                    CloudOwnerFullName = other.CloudOwnerFullName;
                    changed            = true;
                }
                if (CloudArchived != other.CloudArchived)
                {
                    CloudArchived = other.CloudArchived;
                    changed       = true;
                }
                if (CloudSuspended != other.CloudSuspended)
                {
                    CloudSuspended = other.CloudSuspended;
                    changed        = true;
                }
                if (CloudEnableDelete != other.CloudEnableDelete)
                {
                    CloudEnableDelete = other.CloudEnableDelete;
                    changed           = true;
                }
                if (CloudEnableArchive != other.CloudEnableArchive)
                {
                    CloudEnableArchive = other.CloudEnableArchive;
                    changed            = true;
                }
                if (CloudEnableShare != other.CloudEnableShare)
                {
                    CloudEnableShare = other.CloudEnableShare;
                    changed          = true;
                }

                // title_changed means the project file's stored title needs updating. That is the
                // case only when the cloud title is now shown and differs from cache_title.
                bool title_changed = false;
                if (!string.Equals(cloud_title, other.cloud_title))
                {
                    cloud_title = other.cloud_title;

                    // While the title is overridden locally (cache_title_changed), the new cloud
                    // title is stored but not shown.
                    if (!cache_title_changed && !string.Equals(Title, cloud_title))
                    {
                        Title = cloud_title;
                        title_changed = !string.Equals(cloud_title, cache_title);
                        changed = true;
                    }
                }

                bool trumb_changed = false;
                if (!string.Equals(cloud_trumb, other.cloud_trumb))
                {
                    cloud_trumb = other.cloud_trumb;
                    if (!cache_trumb_changed && !string.Equals(SmallPreviewLink, cloud_trumb))
                    {
                        SmallPreviewLink = cloud_trumb;
                        trumb_changed = !string.Equals(cloud_trumb, cache_trumb);
                        changed = true;
                    }
                }

                // Computed after the Cloud* fields above were updated, so it compares against the
                // new values. It is relevant only when a valid local cache exists.
                bool license_id_changed = IsValidCache && CacheLicenseId != CloudLicenseId;
                bool owner_full_name_changed = IsValidCache && CacheOwnerFullName != CloudOwnerFullName;

                // Writing back needs a local project path. Without one, the in-memory changes are
                // kept and nothing is written.
                if ((title_changed || trumb_changed || license_id_changed || owner_full_name_changed) &&
                    !string.IsNullOrEmpty(Reference.FilePath))
                {
                    try
                    {
                        // A null result (the project could not be opened) skips the write-back
                        // without logging.
                        ralveto.Project project = ralveto.Project.TryOpen(Reference.FilePath, null, false, false);
                        if (project != null)
                        {
                            using (project)
                            {
                                // Cleared projects are left untouched.
                                if (!project.IsCleared)
                                {
                                    if (title_changed || trumb_changed)
                                    {
                                        // The viewer revision is selected before the title and
                                        // thumbnail URL are updated in the project.
                                        project.Prj4_selectViewerRevision();

                                        if (title_changed)
                                            project.Prj4_UpdateTitle(cloud_title, false);

                                        if (trumb_changed)
                                            project.Prj4_UpdateTrumbUrl(cloud_trumb);
                                    }

                                    if (license_id_changed)
                                    {
                                        project.tryUpdateOldCacheLicenceId(CloudLicenseId);
                                        // The in-memory cache value is updated after the file
                                        // write, so later comparisons see the two sides as equal.
                                        CacheLicenseId = CloudLicenseId;
                                    }

                                    if (owner_full_name_changed)
                                    {
                                        project.tryUpdateOldCacheOwnerFullName(CloudOwnerFullName);
                                        CacheOwnerFullName = CloudOwnerFullName;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure is logged and changed is still returned. Cache fields whose
                        // write had not been reached keep their old values.
                        Log.Write("Work_GetProjectsList.changeFromCloud exception: {0}", e);
                    }
                }

                return changed;
            }

            /// <summary>
            /// Copies every data member. Reference and Parameters are shared, not duplicated, and
            /// stamp and cloud_stamp are not copied.
            /// </summary>
            public ProjectItem(ProjectItem other)
            {
                Reference                   = other.Reference                  ;
                CloudUUID                   = other.CloudUUID                  ;
                CloudVersion                = other.CloudVersion               ;
                CloudRevizion               = other.CloudRevizion              ;
                CloudCreated                = other.CloudCreated               ;
                CloudModified               = other.CloudModified              ;
                CloudAccess                 = other.CloudAccess                ;
                CloudLicenseId              = other.CloudLicenseId             ;
                CloudLicenseRole            = other.CloudLicenseRole           ;
                CloudOwnerFullName          = other.CloudOwnerFullName         ;
                CloudArchived               = other.CloudArchived              ;
                CloudSuspended              = other.CloudSuspended             ;
                CloudUpdated                = other.CloudUpdated               ;
                CloudEnableDelete           = other.CloudEnableDelete          ;
                CloudEnableArchive          = other.CloudEnableArchive         ;
                CloudEnableShare            = other.CloudEnableShare           ;

                CacheVersion                = other.CacheVersion               ;
                CacheRevizion               = other.CacheRevizion              ;
                CacheCreated                = other.CacheCreated               ;
                CacheModified               = other.CacheModified              ;
                CacheLastLoadFull           = other.CacheLastLoadFull          ;
                CacheLastUpdateDB           = other.CacheLastUpdateDB          ;
                CacheLicenseId              = other.CacheLicenseId             ;
                CacheOwnerFullName          = other.CacheOwnerFullName         ;
                IsCachesViewerBranchChanged = other.IsCachesViewerBranchChanged;
                Parameters                  = other.Parameters                 ;

                Title                       = other.Title                      ;
                cloud_title                 = other.cloud_title                ;
                cache_title                 = other.cache_title                ;
                cache_title_changed         = other.cache_title_changed        ;

                SmallPreviewLink            = other.SmallPreviewLink           ;
                cloud_trumb                 = other.cloud_trumb                ;
                cache_trumb                 = other.cache_trumb                ;
                cache_trumb_changed         = other.cache_trumb_changed        ;
            }
            
            /// <summary>
            /// Set to the current Work_GetProjectsList in its updateInit.
            /// </summary>
            protected internal object stamp, cloud_stamp;  // for Work_GetProjectsList

            /// <summary>
            /// Builds the cache side from an opened local project in its folder. For a cleared
            /// project only Reference and Title are set, so CacheRevizion stays null and
            /// IsValidCache is false.
            /// </summary>
            protected internal ProjectItem(DirectoryInfo dir, ralveto.Project project)
            {
                Reference           = project.GetProjectReference();
                cache_title         = project.Title;
                Title               = cache_title;
                if (project.IsCleared)
                    return;
                cache_title_changed = project.ParamAsBool(ProjectParamType.CL_TITLE);
                CloudUUID           = project.Params.uuid;
                CacheVersion        = project.Params.version;

                CacheRevizion       = project.Params.revision;
                CacheCreated        = dir.CreationTime;
                CacheModified       = dir.LastWriteTime;

                try
                {
                    // Path of the project database: the project's folder, then a subfolder named
                    // after the project file without its extension, then the database file name.
                    // For "root/x.vimproj" this gives "root/x/" plus the database file name.
                    string dbFileName = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(project.ProjectPath),
                                        System.IO.Path.GetFileNameWithoutExtension(project.ProjectPath)), FolderStorage.GetDbFileName());
                    FileInfo fi = new FileInfo(dbFileName);
                    // The database file's write time replaces the folder's. On any exception the
                    // folder time set above is kept.
                    CacheModified = fi.LastWriteTime;
                }
                catch {}
                
                CacheLastLoadFull   = project.LastDateLoadFullCache;
                CacheLastUpdateDB   = project.LastDateUpdateDB;
                CacheLicenseId      = project.Params.license_id;
                CacheOwnerFullName  = project.Params.ownerFullName;
                IsCachesViewerBranchChanged = project.is_viewer_branch_changed();
                Parameters          = project.Params;

                ralveto.Project.Trumb trumb = project.Prj4_GetTrumb();
                // A thumbnail is used only if it exists locally. It counts as a local override
                // only when it belongs to the project's current revision.
                if (trumb != null && trumb.IsLocalExist())
                {
                    cache_trumb         = trumb.FullLocalPath();
                    cache_trumb_changed = trumb.revision_id == project.currentProjectRev.id;
                }

                string cloChangedPreviewImage = project.ParamAsString(ProjectParamType.CL_PREVIEW_IMAGE);
                // A stored preview-image parameter replaces the thumbnail path unless the
                // current-revision local thumbnail already won.
                if (!string.IsNullOrEmpty(cloChangedPreviewImage) && !cache_trumb_changed)
                    cache_trumb = cloChangedPreviewImage;

                SmallPreviewLink    = cache_trumb;
            }

            /// <summary>
            /// Builds the cloud side from server data. The reference gets the bucket name and
            /// local-storage value but no file path. Title and thumbnail start from the cloud
            /// values, and every cache field stays at its default.
            /// </summary>
            protected internal ProjectItem(ProjectInfo projectInfo)
            {
                Reference = new ProjectReference(projectInfo.bucketName, null, projectInfo.localStorage);

                CloudCreated        = projectInfo.created                       ;
                CloudModified       = projectInfo.date                          ;
                CloudUUID           = projectInfo.uuid                          ;
                CloudVersion        = projectInfo.version                       ;
                CloudRevizion       = projectInfo.revision.ToString()           ;
                CloudAccess         = (ProjectAccess)projectInfo.access           ;
                CloudLicenseId      = projectInfo.licenseId                     ;
                CloudLicenseRole    = (UserRole)projectInfo.licenseRole          ;
                CloudOwnerFullName  = projectInfo.author                        ;
                CloudArchived       = projectInfo.archived                      ;
                CloudSuspended      = projectInfo.suspended                     ;
                CloudEnableDelete   = projectInfo.enableDelete                  ;
                CloudEnableArchive  = projectInfo.enableArchive                 ;
                CloudEnableShare    = projectInfo.enableShare                   ;

                cloud_title         = projectInfo.name                          ;
                Title               = cloud_title                               ;

                cloud_trumb         = projectInfo.smallPreviewLink              ;
                SmallPreviewLink    = cloud_trumb                               ;
            }

            /// <summary>
            /// Drops the cloud side. Title, cloud_title, cloud_trumb and CloudUpdated are left
            /// unchanged, while SmallPreviewLink is cleared.
            /// </summary>
            protected internal void unsubscribe()
            {
                CloudUUID = null;
                CloudVersion = null;
                CloudRevizion = null;
                CloudCreated = DateTime.MinValue;
                CloudModified = DateTime.MinValue;
                SmallPreviewLink = null;
                CloudAccess = ProjectAccess.NONE;
                CloudLicenseId = 0;
                CloudOwnerFullName = null;
                CloudLicenseRole = UserRole.NONE;
                CloudArchived = false;
                CloudSuspended = false;
                // The new reference keeps only the local file path; the bucket name and local
                // storage path are dropped.
                Reference = new ProjectReference(null, Reference.FilePath, null);
                CloudEnableDelete = false;
                CloudEnableArchive = false;
                CloudEnableShare = false;
            }

            /// <summary>
            /// Resets the cache-side fields and Parameters. With clearPath, the file path is also
            /// removed from the reference, keeping the bucket name and local storage path.
            /// </summary>
            protected internal void clearCache(bool clearPath)
            {
                CacheVersion = null;
                CacheRevizion = null;
                CacheCreated = DateTime.MinValue;
                CacheModified = DateTime.MinValue;
                CacheLastLoadFull = DateTime.MinValue;
                CacheLastUpdateDB = DateTime.MinValue;
                CacheLicenseId    = 0;
                CacheOwnerFullName = null;
                IsCachesViewerBranchChanged = false;

                if (clearPath)
                {
                    string localStorageFolderPath = null;
                    if (Reference != null)
                    {
                        localStorageFolderPath = Reference.LocalStoragePath;
                    }
                    
                    Reference = new ProjectReference(Reference.BucketName, null, localStorageFolderPath);
                }

                Parameters = null;
            }
            
            /// <summary>
            /// Local items are referenced by FilePath, with the ".vimproj" suffix removed. Cloud
            /// items are referenced by bucket name.
            /// </summary>
            public ProjectReferenceV2 ToProjectReferenceV2()
            {
                if (!IsCloud)
                {
                    return new ProjectReferenceV2
                    {
                        Schema = ProjectReferenceSchema.FilePath,
                        Value = FilePath,  
                    };
                }

                return new ProjectReferenceV2
                {
                    Schema = ProjectReferenceSchema.BucketName,
                    Value = BucketName, 
                };
            }

            /// <summary>
            /// Items that are not V5 projects never match. Otherwise each filter tests cloud/local
            /// placement and whether the item is archived or suspended. Unknown filter values give
            /// false.
            /// </summary>
            public bool MatchesFilter(ProjectsFilterType type)
            {
                bool isV5 = this.IsV5Project();
                if (isV5 == false)
                    return false;
                
                bool isCloudInactive = CloudArchived || CloudSuspended;
                switch (type)
                {
                    case ProjectsFilterType.Local:
                        return IsCloud == false;
                    
                    case ProjectsFilterType.Inactive:
                        // Requires at least READER access, which relies on the order of the
                        // ProjectAccess values.
                        return CloudAccess >= ProjectAccess.READER && isCloudInactive;
                    
                    // SharedLocation and Cloud both take active cloud items. They differ only in
                    // whether the reference points to local storage.
                    case ProjectsFilterType.SharedLocation:
                        return !isCloudInactive && IsCloud && Reference?.IsLocalStorage == true;
                    
                    case ProjectsFilterType.Cloud:
                        return !isCloudInactive && IsCloud && Reference?.IsLocalStorage == false;

                    case ProjectsFilterType.Active:
                        // Matches any item whose archived and suspended flags are both false,
                        // local items included.
                        return isCloudInactive == false;

                    default:
                        return false;
                }
            }
        }
        
        private partial class Work_GetProjectsList : Work
        {
            /// <summary>
            /// Step of this work. The code here moves it to LicensesUpdate, Dirs, BeginCloud or
            /// Ended.
            /// </summary>
            State state;

            /// <summary>
            /// Subdirectories of cloudProjectsPath to scan, with iDir as the cursor. They stay
            /// unset when that folder does not exist.
            /// </summary>
            System.IO.DirectoryInfo[] dirs;
            int iDir = 0;
            int page = 1;
            int total = -1;

            /// <summary>
            /// Reset by updateInit and checked after the license refresh. When true, the work ends
            /// before scanning.
            /// </summary>
            bool requestCancel = false;


            /// <summary>
            /// Signals the token source only once. That token is the one given to ctx for the
            /// license refresh.
            /// </summary>
            public override void cancel()
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                    cancellationTokenSource.Cancel();
            }

            /// <summary>
            /// Does no setup itself and always reports success.
            /// </summary>
            public override bool start()
            {
                return true;
            }

            /// <summary>
            /// Skips empty lists. Subscribers get a copy, so later changes to the caller's list do
            /// not reach them. updateInit calls it under _listLocker, so the copy is taken while
            /// the lock is held.
            /// </summary>
            void postAdded(List<ProjectItem> list)
            {
                if (list.Count == 0)
                    return;

                if (OnProjectsListAdded != null)
                {
                    list = new List<ProjectItem>(list);
                    OnProjectsListAdded(list);
                }
            }

            /// <summary>
            /// Unlike postAdded, it passes the caller's list itself, and only when it is non-empty.
            /// </summary>
            void postChanged(List<ProjectItem> list)
            {
                if (OnProjectsListChanged != null) {
                    if (list.Count > 0)
                    {
                        OnProjectsListChanged(list);
                    }
                }
            }

            /// <summary>
            /// Under _listLocker, marks every current item as seen by this work and posts them as
            /// added. When logged in, it refreshes licenses before the directory scan. Otherwise it
            /// starts the scan at once.
            /// </summary>
            async void updateInit()
            {
                requestCancel = false;
                lock (_listLocker)
                {
                    foreach (ProjectItem item in projectsList)
                    {
                        item.stamp = this;
                        item.cloud_stamp = this;
                    }
                    postAdded(projectsList);
                }
                
                if (IsLogin)
                {
                    state = State.LicensesUpdate;
                    // The token is attached before awaiting, so cancel() can interrupt the license
                    // refresh.
                    ctx.CancellationToken = cancellationTokenSource.Token;
                    await UpdateUserLicensesAsync(ctx);

                    if (requestCancel)
                    {
                        state = State.Ended;
                        return;
                    }
                    
                    // Login is checked again because it may have changed during the await.
                    if (IsLogin)
                        licensesUpdated(UserInfo.CurrentUser.GetLicenses());

                    startUpdate();
                }
                else
                    startUpdate();
            }

            /// <summary>
            /// Adds only license ids not yet in the map; an existing entry keeps its earlier value.
            /// For example, if id 5 is already present, a new license 5 is ignored.
            /// </summary>
            void licensesUpdated(List<UserInfo.License> licenses)
            {
                foreach (UserInfo.License lic in licenses)
                {
                    if (licensesMap.ContainsKey(lic.id))
                        continue;

                    licensesMap.Add(lic.id, lic);
                }
            }

            /// <summary>
            /// Lists the cache folder's subdirectories and moves to the Dirs state. The state
            /// becomes Dirs even when the folder is missing. If an exception occurs, the work goes
            /// straight to BeginCloud and skips the directory step.
            /// </summary>
            void startUpdate()
            {
                try
                {
                    DirectoryInfo amazonHomeDir = new DirectoryInfo(cloudProjectsPath);
                    if (System.IO.Directory.Exists(cloudProjectsPath))
                        dirs = amazonHomeDir.GetDirectories();
                    iDir = 0;
                    state = State.Dirs;
                }
                catch (System.Exception e)
                {
                    Log.Write("Work_GetProjectsList.updateInit exception: {0}", e);
                    state = State.BeginCloud;
                }
            }

            /// <summary>
            /// Clears the sign bit of both values, then returns their difference, allowing for
            /// wraparound. For example, prev = int.MaxValue - 10 and cur = 5 give 5 + 10 = 15.
            /// </summary>
            int DeltaTicks(int cur, int prev)
            {
                cur  &= int.MaxValue;
                prev &= int.MaxValue;
                return cur >= prev ? cur - prev : cur + (int.MaxValue - prev);
            }

        }
    }

}
