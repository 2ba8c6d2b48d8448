/*
 * Adapts a remote document-management service to the app's shared CDE interfaces by bundling
 * static request wrappers, naming and flag helpers, and small loader classes. GetCde lazily builds
 * one Cde adapter, and every link, revision and file helper here builds its CdeFileLink through
 * that adapter. Most work reads LoadedProject.Instance at call time and reports through callbacks.
 * When no project is loaded, each loader class answers with null or an error result and sends no
 * request. Some loaders chain two requests, first the file's info and then its parent folder or
 * folder contents, so their callback fires only after both replies. CdeFile, FileRevision and
 * RevisionsHolder combine these loaders to expose a file's versions, its offline (MAO) state and
 * its place in the gallery.
 */
using aux;
using loader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using ralveto;
using vim;
using static amazon.lib.Forge;
using amazon.lib;
using issue;
using cde.util;
using services;
using RevisionStory;
using static ralveto.Project.CDELink;
using static ralveto.Project.CDEsCache;

public static class ForgeHelper
{
    /// <summary>
    /// IsSupportedFolder matches this text case-insensitively as a substring of each visible type,
    /// not as an exact type name.
    /// </summary>
    const string DocumentTypeString = "Document";
    /// <summary>
    /// Both fields are set together on the first GetCde call. After that call, cdeObjNN wraps the
    /// same instance and is what every caller receives.
    /// </summary>
    static ICde cdeObj;
    static NN<ICde> cdeObjNN;

    /// <summary>
    /// Creates the adapter on first use and then returns the same wrapped instance on every call.
    /// CreateCdeLink, CreateCdeLink-based GUID helpers and FileRevision all depend on this one
    /// instance.
    /// </summary>
    public static NN<ICde> GetCde()
    {
        if (cdeObj == null)
        {
            cdeObj = new Cde();
            cdeObjNN = GeneralHelper.CreateNN(cdeObj).Value;
        }
        return cdeObjNN;
    }

    public static string NotLoggedInText
    {
        get { return CdeHelper.GetNotLoggedInText(GetCde()); }
    }

    /// <summary>
    /// The ICde implementation that the rest of the app uses to reach this service. Each member
    /// forwards to the static helpers, the shared login UI or the serialized icon assets.
    /// </summary>
    class Cde : ICde
    {
        string ICde.FailedToDisconnectFormat
        {
            get { return StringExtensions.LocalizeString("Integrations.Forge.Disconnect.ErrorWithReasonLabelFormat"); }
        }

        IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId)
        {
            return new RevisionsHolder(fileId);
        }

        void ICde.Login(System.Action<bool> onLoginDone, bool forceReLogin)
        {
            SingletonShared<IIntegrationLoginUI>.Instance.LoginToForge(onLoginDone, forceReLogin);
        }

        /// <summary>
        /// This overload ignores the project argument and starts the same login flow as the
        /// overload without a project.
        /// </summary>
        void ICde.Login(ralveto.Project prj, System.Action<bool> onLoginDone, bool forceReLogin)
        {
            SingletonShared<IIntegrationLoginUI>.Instance.LoginToForge(onLoginDone, forceReLogin);
        }

        bool ICde.IsIntegrationActive()
        {
            return IsIntegrationActive;
        }

        string ICde.ProviderReadable()
        {
            return UserText.ForgeTitle;
        }

        string ICde.Provider()
        {
            return "forge";
        }

        string ICde.DescriptionReadable()
        {
            return UserText.ForgeDescription;
        }

        /// <summary>
        /// Returns true as soon as the request is issued, before any download finishes. The lambda
        /// turns the six-argument download reply into the five-argument ICde callback by reducing
        /// the VersionInfo to its id and its label. For a version numbered 7, the label passed on
        /// is "7". For a null version, both values are null.
        /// </summary>
        bool ICde.RequestFileDownload(ralveto.Project proj, string fileId, System.Action<ResultInfo, string, string, string, FileExt> callback)
        {
            RequestFileDownload(proj, fileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
            {
                callback?.Invoke(resInfo, resPath, GetVersionID(version), GetVersionLabel(version), fileExt);
            });
            return true;
        }

        /// <summary>
        /// Uses the same reply adaptation as RequestFileDownload, but the file and version to fetch
        /// come from the marker's stored link.
        /// </summary>
        void ICde.RequestLinkDownload(ralveto.Project proj, Marker.CDELink vimCdeLink, System.Action<ResultInfo, string, string, string, FileExt> callback)
        {
            RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
            {
                callback?.Invoke(resInfo, resPath, GetVersionID(version), GetVersionLabel(version), fileExt);
            });
        }

        ICdeFile ICde.TryCreateFile(Marker.CDELink vimCdeLink)
        {
            return CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        }

        ICdeFile ICde.TryCreateFile(string name, string fileId)
        {
            return CdeFile.TryCreate(name, fileId);
        }

        UnityEngine.Texture2D ICde.GetTexture16()
        {
            return Singleton<SerializedDataHolder>.Instance.forgeIcon16;
        }

        UnityEngine.Sprite ICde.GetSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.forgeSprite24;
        }

        UnityEngine.Sprite ICde.GetSprite30()
        {
            return Singleton<SerializedDataHolder>.Instance.forgeSprite30;
        }

        UnityEngine.Texture2D ICde.GetSheetTexture60()
        {
            return Singleton<SerializedDataHolder>.Instance.sheetForgeIcon60;
        }

        UnityEngine.Sprite ICde.GetGallery2DSprite()
        {
            return Singleton<SerializedDataHolder>.Instance.Gallery2DForgeIcon32;
        }

        UnityEngine.Sprite ICde.GetGallery2DSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.Gallery2DForgeIcon24;
        }

        /// <summary>
        /// Adds a shortcut only while the integration is active. When it is inactive, the target
        /// collection is left unchanged.
        /// </summary>
        void ICde.GetGalleryShortcutOpenDatas(ICollection<cde.maingallery.BaseOpenData> target)
        {
            if(
                ForgeHelper.IsIntegrationActive)
            {
                target.Add(cde.maingallery.ForgeOpenData.GetForShortcut(null,null, null,false));
            }
        }

        /// <summary>
        /// The home-folder item is labelled with ForgeProjectTitle. That title is empty when the
        /// integration is inactive, but this method only adds the item when the integration is
        /// active.
        /// </summary>
        void ICde.GetGalleryHomeFolderShortcuts(ICollection<cde.homefolder.IHomeFolderItemModel> target)
        {
            if (ForgeHelper.IsIntegrationActive)
            {
                target.Add(new cde.homefolder.HomeFolderForgeItemModel(ForgeHelper.ForgeProjectTitle));
            }
        }

        /// <summary>
        /// Despite the parameter name, the argument is a file id. LoaderDatesInTheSameFolder looks
        /// up that file's parent folder and returns modified dates for the items in it, keyed by
        /// item id.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, System.Action<ResultInfo, Dictionary<string, System.DateTime?>> callback)
        {
            ((ILoader<ValueTuple<ResultInfo, Dictionary<string, DateTime?>>>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => callback?.Invoke(res.Item1, res.Item2));
        }
    }

    /// <summary>
    /// Wraps the file link in marker link data under the item's display name. If no link can be
    /// built, it logs an error and returns null so the caller can skip the marker.
    /// </summary>
    public static System.Nullable<VimCdeLinkData> CreateMarkerCdeLink(ItemInfo item)
    {
        var fileCdeLink = CreateCdeLink(item);

        if(fileCdeLink.HasValue)
        {
            return new VimCdeLinkData(item.GetName(), fileCdeLink.Value, null);
        }
        else
        {
            UnityEngine.Debug.LogError("Exception: could not create marker forge cde link: ");
            return null;
        }
    }
    /// <summary>
    /// A null fileInfo is passed on as a null id, and the result then depends on what
    /// CdeHelper.CreateCdeLink does with a null id.
    /// </summary>
    public static System.Nullable<CdeFileLink> CreateCdeLink(ItemInfo fileInfo)
    {
        return CreateCdeLink(fileInfo?.id);
    }
    public static System.Nullable<CdeFileLink> CreateCdeLink(string fileId)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileId);
    }
    /// <summary>
    /// Uses the item's current version id, so the GUID identifies the file's latest revision as the
    /// item info reports it. Returns null when no link can be built.
    /// </summary>
    public static string GetRevisionID(ItemInfo fileInfo)
    {
        var cdeLink = ForgeHelper.CreateCdeLink(fileInfo);
        if (cdeLink.HasValue)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeLink.Value, fileInfo?.version?.id);
        }
        return null;
    }

    /// <summary>
    /// Builds the GUID from the version's own item_id and id, so it can identify any past version,
    /// not just the latest one. A null version gives null.
    /// </summary>
    public static string GetRevisionEvvirelGUID(VersionInfo versionInfo)
    {
        if (versionInfo == null)
        {
            return null;
        }
        var cdeLink = CreateCdeLink(versionInfo.item_id);
        if (cdeLink.HasValue)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeLink.Value, versionInfo.id);
        }
        return null;
    }



    /// <summary>
    /// The returned loader does nothing until Load is called and reads the loaded project only at
    /// that time.
    /// </summary>
    public static ILoader<string> GetThumbnailLoader(VersionInfo info)
    {
        return new ThumbnailDownloaded(info);
    }


    /// <summary>
    /// Flags to determine if a folder is available offline.
    /// </summary>
    public static CDEItemFlags GetFolderFlags(FolderInfo folder)
    {
        // A folder only ever gets AvailableOffline or NONE. The MAO state is read from the
        // currently loaded project's cache.
        if (IsFolderMAO(LoadedProject.Instance, folder.id))
        {
            return CDEItemFlags.AvailableOffline;
        }    
        return CDEItemFlags.NONE;
    }

    /// <summary>
    /// A folder is unsupported when any of its visible types contains "Document" in any letter
    /// case. For example, ["ProjectDocument"] gives false. A null list is treated as supported, and
    /// so is an empty list, because Exists finds no match in it.
    /// </summary>
    public static bool IsSupportedFolder(this FolderInfo folder)
    {
        if (folder.visibleTypes != null)
        {
            return !folder.visibleTypes.Exists(x => x.ContainsCaseInsensitive(DocumentTypeString));
        }
        
        return true;
    }

    /// <summary>
    /// Flags to determine if a file is available offline or has sheets.
    /// </summary>
    public static CDEItemFlags GetFileFlags(ItemInfo file)
    {
        // The offline flag and the sheet flag are checked on their own, so a file can end up with
        // either flag, both or neither.
        var project = LoadedProject.Instance;
        var flags = CDEItemFlags.NONE;

        if (IsFileMAO(project, file.id))
        {
            flags |= CDEItemFlags.AvailableOffline;
        }

        // Check if file has sheets
        if (SheetsHelper.IsConnectedToSheet(CreateCdeLink(file).Value))
        {
            flags |= CDEItemFlags.Has2DSheet;
        }

        return flags;
    }

    /// <summary>
    /// Prefers displayName. When that is null, GetNameFallback tries displayName and then name
    /// before settling on the literal "null".
    /// </summary>
    public static string GetName(this amazon.lib.Forge.ItemInfo info)
    {
        return info?.displayName ?? GetNameFallback(info);
    }

    public static string GetName(this amazon.lib.Forge.FolderInfo info)
    {
        // Folders made by the bot account use displayName and all others use name. If the chosen
        // field is null, the fallback tries displayName and then name. For example, a regular
        // folder with name null and displayName "Plans" gets "Plans".
        return (IsFolderCreatedByA360TeamBot(info)  ? info?.displayName : info?.name) ?? GetNameFallback(info);
    }

    public static string GetName(this amazon.lib.Forge.VersionInfo info)
    {
        // Unlike the other two overloads, this one dereferences info without a null check.
        return info.displayName ?? GetNameFallback(info);
    }

    /// <summary>
    /// Returns the text "null" rather than a null reference, so callers of GetName always get a
    /// non-null string.
    /// </summary>
    private static string GetNameFallback(BaseInfo info)
    {
        return info?.displayName ?? info?.name ?? "null";
    }

    // For folders created by the A360 Team bot account, displayName is used instead of name.
    const string A360TeamBotId = "QY23PAJ2YB4G";
    const string A360TeamBotName = "bot@autodesk360.com";
    /// <summary>
    /// A match on either the user id or the user name is enough. A null folder counts as not
    /// created by the bot.
    /// </summary>
    private static bool IsFolderCreatedByA360TeamBot(FolderInfo info)
    {
        return info != null && (info.createUserId == A360TeamBotId || info.createUserName == A360TeamBotName);
    }

    /// <summary>
    /// Adapts the thumbnail download to ILoader&lt;string&gt;. Only the local path is passed on,
    /// and the result info is dropped.
    /// </summary>
    private class ThumbnailDownloaded : ILoader<string>
    {
        VersionInfo info;
        public ThumbnailDownloaded(VersionInfo info)
        {
            this.info = info;
        }

        void ILoader<string>.Load(System.Action<string> loadHandler)
        {
            var proj = LoadedProject.Instance;
            // The field is copied into a local before the null check, and that local is what the
            // request uses.
            var f_info = info;
            if (proj != null && f_info != null)
            {
                var onCompleted = new System.Action<ralveto.Project, ResultInfo, string>((ralveto.Project resPrj, ResultInfo resInfo, string resPath) =>
                {
                    loadHandler?.Invoke(resPath);
                });
                RequestThumbnailDownload(proj, f_info, onCompleted);
            }
            else
            {
                // With no project or no version info, the handler still fires, with a null path,
                // so callers are not left waiting.
                loadHandler?.Invoke(null);
            }
        }
    }

    private static string GetVersionID(VersionInfo version)
    {
        return version?.id;
    }

    private static string GetFileID(VersionInfo version)
    {
        return version?.item_id;
    }

    /// <summary>
    /// Turns the numeric version number into its text form. For example, versionNumber 12 gives
    /// "12".
    /// </summary>
    private static string GetVersionLabel(VersionInfo version)
    {
        if(version == null)
        {
            return null;
        }
        return version.versionNumber.ToString();
    }

    /// <summary>
    /// The request wrappers below bind the currently loaded project and pass fixed trailing flags
    /// through to the library calls unchanged.
    /// </summary>
    public static void RequestFolderInfo(string folderId, System.Action<ralveto.Project, ResultInfo, AnswerFolderInfo> callback)
    {
        amazon.lib.Forge.RequestFolderInfo(LoadedProject.Instance, folderId, callback, true, false);
    }

    public static void RequestFolderInfoAndContents(string folderId, System.Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> callback)
    {
        amazon.lib.Forge.RequestFolderInfoAndContents(LoadedProject.Instance, folderId, callback, true, false);
    }

    public static void RequestRootFolders(System.Action<ralveto.Project, ResultInfo, AnswerTopFolders> callback)
    {
        amazon.lib.Forge.RequestTopFolders(LoadedProject.Instance, callback, true, false);
    }

    public static void RequestSearchInSubfolders(string folderId, string searchValue, System.Action<ralveto.Project, ResultInfo, AnswerFolderContents> callback)
    {
        amazon.lib.Forge.RequestFolderSearchNameContains(LoadedProject.Instance, folderId, searchValue, callback, true);
    }

    /// <summary>
    /// Returns an empty string while the integration is inactive. When it is active but no project
    /// is loaded, the null-conditional gives null instead.
    /// </summary>
    public static string ForgeHubTitle
    {
        get
        {
            if (!IsIntegrationActive)
            {
                return string.Empty;
            }
            return LoadedProject.Instance?.Params.ExternalLinks.forge.externalCompanyName;
        }
    }

    public static string ForgeProjectTitle
    {
        get
        {
            if (!IsIntegrationActive)
            {
                return string.Empty;
            }
            return LoadedProject.Instance?.Params.ExternalLinks.forge.externalProjectName;
        }
    }

    public static bool IsIntegrationActive
    {
        // Reads a shared runtime property, so its value can change between calls.
        get { return RuntimePropertiesShared.Instance.IsForgeIntegrationActive.Value; }
    }

    public static void RequestHubs(System.Action<ResultInfo, AnswerHubs> callback)
    {
        amazon.lib.Forge.RequestHubs(callback);
    }

    public static void RequestProjects(string hubId, System.Action<ResultInfo, AnswerProjects> callback)
    {
        amazon.lib.Forge.RequestProjects(hubId, callback);
    }

    public static void RequestAttachProject(amazon.lib.Forge.Hub hub, amazon.lib.Forge.Project project, System.Action<ResultInfo> callback)
    {
        amazon.lib.Forge.RequestAttachCurrentProjectToForge(hub, project, callback);
    }

    public static void RequestDetachProject(System.Action<ResultInfo> callback)
    {
        amazon.lib.Forge.RequestDetachCurrentProjectToForge(callback);
    }

    /// <summary>
    /// Both id lists go to a single SetMAO call, so folders and files are switched to the same
    /// offline state together.
    /// </summary>
    public static void SetCDEItemsAvailableOffline(List<string> folderIds, List<string> fileIds, bool isAvailableOffline)
    {
        amazon.lib.Forge.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// Finds the folder that holds a file and maps each item in that folder to its last modified
    /// time. This takes two requests in a row: the file info, then the folder info and contents.
    /// </summary>
    public class LoaderDatesInTheSameFolder : ILoader<ValueTuple<ResultInfo, Dictionary<string, DateTime?>>>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<ValueTuple<ResultInfo, Dictionary<string, DateTime?>>>.Load(Action<ValueTuple<ResultInfo, Dictionary<string, DateTime?>>> callback)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                System.Action<ralveto.Project, ResultInfo, AnswerItemInfo> onCompleted = (p, r, d) => HandleFileInfoAnswer(p, r, d, callback);
                RequestItemInfo(prj, fileId, onCompleted);
            }
            else
            {
                // The callback gets a ProjectNotFound result with a null dictionary instead of a
                // request being issued.
                callback?.Invoke((new ResultInfo(Result.ProjectNotFound), null));
            }
        }



        /// <summary>
        /// When the reply has no parent folder id, for example because the request failed, the
        /// original result is passed on with a null dictionary.
        /// </summary>
        private void HandleFileInfoAnswer(ralveto.Project proj, ResultInfo result, AnswerItemInfo fileInfo, Action<(ResultInfo res, Dictionary<string, DateTime?> modifiedDatesDict)> callback)
        {
            var parent_id = fileInfo?.item?.parent_folder_id;
            if (parent_id != null)
            {
                var prj = LoadedProject.Instance;
                if (prj != null)
                {
                    // The folder info part of the reply is dropped. Only the contents are used to
                    // build the date map.
                    System.Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> handler = (p, r, fi, fci) => HandleFolderContentsAnswer(p, r, fci, callback);
                    amazon.lib.Forge.RequestFolderInfoAndContents(prj, parent_id, handler);
                }
                else
                {
                    callback?.Invoke((new ResultInfo(Result.ProjectNotFound), null));
                }
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }

        private void HandleFolderContentsAnswer(ralveto.Project proj, ResultInfo result, AnswerFolderContents folderContents, Action<(ResultInfo res, Dictionary<string, DateTime?> modifiedDatesDict)> callback)
        {
            var list = folderContents?.items;

            if (list != null)
            {
                // Keys are item ids and values are each item's lastModifiedTime, cast to a
                // nullable DateTime to match the dictionary type.
                Dictionary<string, DateTime?> dictionary = ListUtil.ConvertToDict(list,
                    item => item.id,
                    item => (DateTime?)item.lastModifiedTime);

                // A dictionary is reported as Completed even if the folder-contents result carried
                // some other status, as long as it returned an item list.
                callback?.Invoke((new ResultInfo(Result.Completed), dictionary));
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }
    }

    /// <summary>
    /// Gathers every version of one file as a FileRevision and raises OnChanged once the list has
    /// been filled.
    /// </summary>
    public class RevisionsHolder : IRevisionsHolder
    {
        /// <summary>
        /// Guards LoadOnce, so the version list is requested at most once for each holder.
        /// </summary>
        private bool loadStarted = false;
        private string fileId;

        private List<IRevision> revisions = new List<IRevision>();

        public RevisionsHolder(string fileId)
        {
            this.fileId = fileId;
        }

        public event System.Action<bool> OnChanged;

        public void LoadOnce()
        {
            
            if (!loadStarted)
            {
                loadStarted = true;
                var prj = LoadedProject.Instance;
                AllRevisionsLoader loader = new AllRevisionsLoader(fileId);
                loader.Load(AnswerHandler);
            }
            else
            {
                // A second call only logs an error. It does not reload the list or raise OnChanged
                // again.
                UnityEngine.Debug.LogError("Exception: load should be used only once");
            }
        }

        /// <summary>
        /// Versions are added in the order the service returned them, each wrapped in a
        /// FileRevision. OnChanged(true) is raised even when the list is null or empty, so
        /// listeners learn that loading has finished.
        /// </summary>
        private void AnswerHandler(List<VersionInfo> versionInfos)
        {
            if (versionInfos != null && versionInfos.Any())
            {
                for (int i = versionInfos.Count, c = 0; c < i; c++)
                {
                    var curRev = versionInfos[c];
                    var rev = new FileRevision(curRev);

                    revisions.Add(rev);
                }
            }
                
            OnChanged?.Invoke(true);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so an enumeration started before loading
        /// finishes sees only what has been added so far.
        /// </summary>
        public IEnumerable<IRevision> GetRevisions()
        {
            if (revisions == null)
            {
                return new List<IRevision>();
            }
            return revisions;
        }

        public void Deactivate()
        {

        }
    }

    /// <summary>
    /// Gets the current item info for one file id. It passes null both when no project is loaded
    /// and when the reply has no item, and drops the result info.
    /// </summary>
    public class FileInfoLoader : ILoader<ItemInfo>
    {
        private string fileId;

        public FileInfoLoader(string fileId)
        {
            this.fileId = fileId;
        }
        void ILoader<ItemInfo>.Load(Action<ItemInfo> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                System.Action<ralveto.Project, ResultInfo, AnswerItemInfo> handler =
                    (p, r, d) => RequestFileInfoCallBack(p, r, d, loadHandler);
                RequestItemInfo(prj, fileId, handler);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void RequestFileInfoCallBack(ralveto.Project p, ResultInfo r,
            AnswerItemInfo fileInfo, Action<ItemInfo> loadHandler)
        {
            loadHandler?.Invoke(fileInfo?.item);
        }
    }

    /// <summary>
    /// Chains FileInfoLoader with ForgeFolderInfoLoader to find the folder that holds a file. A
    /// missing file, a missing project or a folder error each give null.
    /// </summary>
    public class FolderByFileIdLoader : ILoader<FolderInfo>
    {
        private string fileId;

        public FolderByFileIdLoader(string fileId)
        {
            this.fileId = fileId;
        }
        void ILoader<FolderInfo>.Load(Action<FolderInfo> loadHandler)
        {
            ((ILoader<ItemInfo>)new FileInfoLoader(fileId)).Load(file => FileInfoHandler(file, loadHandler));
        }

        private void FileInfoHandler(ItemInfo file, Action<FolderInfo> loadHandler)
        {
            if (file != null)
            {
                var loader = new cde.util.ForgeFolderInfoLoader(file.parent_folder_id);
                // The offline indicator from the folder loader is ignored, so cached and fresh
                // folders are treated the same.
                loader.OnSuccess += (folder, isOffline) => FileFolderHandler(folder, loadHandler);
                loader.OnError += result => loadHandler?.Invoke(null);
                loader.Load();
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void FileFolderHandler(FolderInfo folder, Action<FolderInfo> loadHandler)
        {
            loadHandler?.Invoke(folder);
        }

    }

    /// <summary>
    /// Compares a stored version id with the file's current version id, fetched fresh from the
    /// service.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        private string fileid;
        private string versionId;

        /// <summary>
        /// A null version gives a null version id, and Check will then always report false.
        /// </summary>
        public CheckerIsVersionLast(string fileid, VersionInfo version) : this(fileid, ForgeHelper.GetVersionID(version))
        {
        }

        public CheckerIsVersionLast(string fileid, string versionId)
        {
            this.fileid = fileid;
            this.versionId = versionId;
        }

        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            ILoader<ItemInfo> isLastLoader = new FileInfoLoader(this.fileid);
            isLastLoader.Load(fileInfo => HandleAnswer(fileInfo, callback));
        }

        /// <summary>
        /// Always reports a non-null bool. A failed lookup or a missing version id gives false
        /// rather than null. For example, stored "v2" against a current "v3" gives false.
        /// </summary>
        private void HandleAnswer(ItemInfo fileInfo, Action<bool?> callback)
        {
            var lastVersionId = fileInfo?.version?.id;
            callback?.Invoke(lastVersionId != null && lastVersionId == versionId);
        }
    }

    /// <summary>
    /// Fetches every version of one file. The handler gets null when no project is loaded or when
    /// the reply has no version list.
    /// </summary>
    public class AllRevisionsLoader : ILoader<List<VersionInfo>>
    {
        private string fileId;

        public AllRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }

        public void Load(Action<List<VersionInfo>> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                System.Action<ralveto.Project, ResultInfo, AnswerItemVersions> handler =
                    (p, r, d) => RequestFileInfoCallBack(p, r, d, loadHandler);
                RequestItemVersions(prj, fileId, handler);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void RequestFileInfoCallBack(ralveto.Project p, ResultInfo r,
            AnswerItemVersions versionsAnswer, Action<List<VersionInfo>> loadHandler)
        {
            var versions = versionsAnswer?.versions;
            loadHandler?.Invoke(versions);
        }
    }

    /// <summary>
    /// Keeps the VersionInfo so that each Create call builds a new FileLoader for that same pinned
    /// version.
    /// </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        private VersionInfo data;

        public FileLoaderCreator(VersionInfo data)
        {
            this.data = data;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }

    /// <summary>
    /// Downloads one specific version and reports its local path, its cache sync date, its version
    /// id and its label as one ICdeFileWithVersionResult.
    /// </summary>
    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private VersionInfo data;

        public FileLoader(VersionInfo data)
        {
            this.data = data;
        }

        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            // Turns the internal three-value result into the shared CDE result type, converting
            // the library result with Convert2CdeResult.
            Load((res, str, verNum) => loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(res.Convert2CdeResult(), str, verNum)));
        }

        private void Load(Action<AmazonFileResult, string, string> loadHandler)
        {
            var prj = LoadedProject.Instance;

            if (prj != null)
            {
                System.Action<ralveto.Project, ResultInfo, string, FileExt> handler =
                    (resPrj, resInfo, resPath, fileExt) =>
                    {
                        // The sync date comes from the downloaded file's extension data, so it
                        // shows when that cached copy was stored.
                        var cacheDate = CdeHelper.GetSyncDate(fileExt);
                        loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, cacheDate), ForgeHelper.GetVersionID(data), ForgeHelper.GetVersionLabel(data));
                    };

                RequestFileDownload(prj, data, handler);
            }
            else
            {
                // With no project loaded, it reports an unexpected-error result with a null
                // version id and a null label, and sends no download request.
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// Builds the row data for one version from its VersionInfo. The author name is resolved
    /// through the account controller, and the link comes from the shared adapter.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        private VersionInfo fileVersion;

        public FileRevision(VersionInfo fileVersion)
        {
            this.fileVersion = fileVersion;
            // Service versions are always marked as not Evvirel revisions. createTime is
            // converted from unspecified kind to UTC.
            data = new SheetRowData()
            {
                guid = ForgeHelper.GetRevisionEvvirelGUID(fileVersion),
                author = Singleton<AccountController>.Instance.GetUserName(fileVersion.createUserName),
                cdeLink = ForgeHelper.GetCde().nn,
                dateTimeUtc = fileVersion.createTime.ConvertUnspecifiedUtc_To_Utc(),
                versionLabel = ForgeHelper.GetVersionLabel(fileVersion),
                isEvvirelRevizion = false
            };
        }

        public override NN<IRevisionItem> GetRevisionItem()
        {
            // Pairs the stored VersionInfo with sheetRev, a member of the base class, so the
            // revision item also carries the sheet revision.
            return GeneralHelper.CreateNN<IRevisionItem>(new ForgeRevisionItem(this.fileVersion, sheetRev)).Value;
        }
    }

    /// <summary>
    /// A file entry that is either pinned to one version (versionId set) or follows the latest
    /// version (versionId null). Which one it is depends on the TryCreate overload that built it.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        string fileId;
        string versionId;

        private CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator, string versionId = null) : base(name, cdeLink, loaderCreator)
        {
            fileId = cdeLink.fileId;
            this.versionId = versionId;
            // The version id is applied before Init runs, so initialization already sees which
            // version this entry refers to.
            SetVersionID(this.versionId);
            Init();
        }

        /// <summary>
        /// Sends only this file's id. The folder list is null, so no folder's offline state
        /// changes.
        /// </summary>
        protected override void RequestMaoStateChange(bool mao)
        {
            amazon.lib.Forge.SetMAO(LoadedProject.Instance, null, new List<string> { fileId }, mao);
        }

        protected override bool GetMaoState()
        {
            return amazon.lib.Forge.IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// Copies the chosen revision's state into this entry. If the revision item does not
        /// produce a CdeFile, it returns false and this entry stays as it was.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            var mayBeFile = revisionItem.TryCreateCdeFile() as CdeFile;
            var f = GeneralHelper.CreateNN<CdeFile>(mayBeFile);
            if (f != null)
            {
                LoadValuesFrom(f.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the entry with the name-and-id overload, which leaves versionId null, so after
        /// the copy the entry follows the latest version again.
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            var file = CdeFile.TryCreate(name, fileId);
            var lastFile = GeneralHelper.CreateNN(file);
            if (lastFile != null)
            {
                LoadValuesFrom(lastFile.Value);
            }
        }

        /// <summary>
        /// The base copy does not carry versionId, so it is copied afterwards and applied again
        /// through SetVersionID.
        /// </summary>
        private void LoadValuesFrom(NN<CdeFile> otherFile)
        {
            LoadValuesFrom(otherFile.nn);

            this.versionId = otherFile.nn.versionId;
            SetVersionID(this.versionId);
        }

        /// <summary>
        /// An entry with no pinned version always follows the latest version, so no service call is
        /// needed to check it.
        /// </summary>
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if(this.versionId != null)
            {
                return new CheckerIsVersionLast(this.fileId, this.versionId);
            }
            else
            {
                return new IsLastVersion_TRUE();
            }
        }

        public override IRevisionsHolder CreateNewRevisionsHolder()
        {
            return new RevisionsHolder(this.fileId);
        }

        /// <summary>
        /// Builds an entry that follows the latest version. Returns null when the name or id is
        /// null or when no link can be built.
        /// </summary>
        public static CdeFile TryCreate(string name, string fileId)
        {
            if (name != null && fileId != null)
            {
                var cdeLink = ForgeHelper.CreateCdeLink(fileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator =
                        new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value);
                    return new CdeFile(name, cdeLink.Value, loaderCreator);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds an entry pinned to the given version and downloads that exact version. The name,
        /// the file id and the version id must all be non-null. Unlike the other overloads, it
        /// reads from data without a null check.
        /// </summary>
        public static CdeFile TryCreate(VersionInfo data)
        {
            string name = data.GetName();
            string fileId = ForgeHelper.GetFileID(data);
            string versionId = ForgeHelper.GetVersionID(data);
            if (name != null && fileId != null && versionId != null)
            {
                var cdeLink = CdeHelper.CreateCdeLink(GetCde(), fileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new FileLoaderCreator(data);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, versionId);
                }
            }
            
            return null;
        }

        /// <summary>
        /// Builds an entry from a marker's stored link. It uses the marker-attach loader and the
        /// link's version id, which may be null and then makes the entry follow the latest version.
        /// </summary>
        public static ICdeFile TryCreate(string name, Marker.CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null)
            {
                var cdeLink = ForgeHelper.CreateCdeLink(vimCdeLink.FileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator =
                        new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, vimCdeLink.VersionId);
                }
            }
            return null;
        }

        public override void InnerShowInCdeGallery()
        {
            var folderLoader = new FolderByFileIdLoader(fileId);
            // Shows a waiting UI while the file's folder loads, then passes the result to
            // HandleFileFolderLoaded.
            SingletonShared<IPlatformSpecific>.Instance.CDE_ShowSimpleWaitingUI(folderLoader, HandleFileFolderLoaded);
        }

        private void HandleFileFolderLoaded(FolderInfo folder)
        {
            // When the online lookup fails, the folder is looked up in the local cache by file id.
            // If that also gives nothing, the gallery is not opened.
            if (folder == null)
            {
                var cache = amazon.lib.Forge.GetCachedFolderByFileId(LoadedProject.Instance, fileId);
                folder = cache?.folder;
            }
            if (folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        private void ShowInCdeGalleryWithFolder(FolderInfo folder)
        {
            // Opens the gallery on the folder with this file picked out by its id.
            var oData = cde.maingallery.ForgeOpenData.GetForFolder(folder, new cde.maingallery.ForgeItemId(this.fileId));
            SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(oData);
        }
    }
}
