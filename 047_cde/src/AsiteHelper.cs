/*
 * Connects one cloud document provider to the program's shared CDE layer. A static facade passes
 * login, region, project-attach, offline-availability and folder or file requests to the singleton
 * `asite` client, and reads the loaded project's link settings. A lazily created private ICde
 * implementation, returned by GetCde, gives shared CdeHelper code the provider's names, icons,
 * downloads and file objects. Small ILoader classes chain callbacks, such as file info followed by
 * parent folder content, or the version list, and report null or a non-OK ResultInfo when no
 * project is loaded. CdeFile, RevisionsHolder and FileRevision use those loaders to select, check
 * and list file versions, and the async methods at the end wrap the client's Task-based API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Task = System.Threading.Tasks.Task;

using amazon.lib;
using aux;
using cde.homefolder;
using cde.maingallery;
using cde.util;
using integration.asite;
using vim;
using ralveto;
using ralveto.db;

using CdeFolderInfo = amazon.lib.CDE.Asite.Folder;
using CdeFileInfo = amazon.lib.CDE.Asite.File;
using CdeFileId = ralveto.CDE.Asite.Id;

using loader;
using RevisionStory;

/// <summary> помощник для асайта </summary>
public static class AsiteHelper
{
    /// <summary>
    /// Cached provider object, created on first GetCde call; cdeObjNN holds the NN wrapper of this
    /// same instance.
    /// </summary>
    private static ICde cdeObj;
    private static NN<ICde> cdeObjNN;

    // needed for Cde Base
    public static NN<ICde> GetCde()
    {
        // Both fields are set together on the first call, so every later call returns the same
        // wrapper without building another Cde.
        if (cdeObj == null)
        {
            cdeObj = new Cde();
            cdeObjNN = GeneralHelper.CreateNN(cdeObj).Value;
        }

        return cdeObjNN;
    }

    /// <summary>
    /// The shared helper builds the not-logged-in message for this provider, so the text follows
    /// whatever GetCde returns.
    /// </summary>
    public static string NotLoggedInText => CdeHelper.GetNotLoggedInText(GetCde());

    /// <summary>
    /// Short alias for the client singleton used by every request in this class and its nested
    /// types.
    /// </summary>
    private static amazon.lib.CDE.Asite asite => amazon.lib.CDE.Asite.Instance;

    public static integration.asite.ISelectAsiteRegionScreen selectRegionScreen => SingletonShared<integration.asite.ISelectAsiteRegionScreen>.Instance;
    public static integration.asite.IConnectAsiteIntegrationScreen connectIntegrationScreen => SingletonShared<integration.asite.IConnectAsiteIntegrationScreen>.Instance;

    /// <summary>
    /// Only the Folder subtype counts as a folder; every other Item is handled as a file by the
    /// callers below.
    /// </summary>
    public static bool CheckIsFolder(amazon.lib.CDE.Asite.Item item)
    {
        return item is amazon.lib.CDE.Asite.Folder;
    }

    /// <summary>
    /// Builds the flags from two independent checks, offline availability and a connected 2D sheet,
    /// the second checked for files only. Example: a file that is marked offline and linked to a
    /// sheet yields AvailableOffline | Has2DSheet, while a folder can only ever get
    /// AvailableOffline.
    /// </summary>
    public static CDEItemFlags GetItemFlags(amazon.lib.CDE.Asite.Item item)
    {
        Project prj = LoadedProject.Instance;
        bool isFolder = CheckIsFolder(item);
        CDEItemFlags flags = CDEItemFlags.NONE;
        // && binds tighter than ||, so this reads as (folder and folder is offline) or (file and
        // file is offline), and each kind is checked against its own offline list.
        if (isFolder && asite.IsFolderMAO(prj, item.id) || !isFolder && asite.IsFileMAO(prj, item.id))
        {
            flags |= CDEItemFlags.AvailableOffline;
        }

        if (!isFolder)
        {
            // `.Value` expects a link to be built for the item; if CreateCdeLink returns null,
            // reading Value throws InvalidOperationException.
            if (SheetsHelper.IsConnectedToSheet(CreateCdeLink(item).Value))
            {
                flags |= CDEItemFlags.Has2DSheet;
            }
        }

        return flags;
    }

    /// <summary>
    /// Wraps the item's link together with its display name for a marker. When no link can be built
    /// it logs an error and returns null, so callers must handle a null result.
    /// </summary>
    public static issue.VimCdeLinkData? CreateMarkerCdeLink(amazon.lib.CDE.Asite.Item item)
    {
        CdeFileLink? cdeLink = CreateCdeLink(item);
        if (cdeLink.HasValue)
        {
            return new issue.VimCdeLinkData(item.Name, cdeLink.Value, null);
        }

        Debug.LogError("Exception: could not create marker box cde link: ");
        return null;
    }

    /// <summary>
    /// Either list is passed through unchanged; CdeFile.RequestMaoStateChange calls the client
    /// directly with a null folder list.
    /// </summary>
    public static void SetCDEItemsAvailableOffline(List<ralveto.CDE.Asite.Id> folderIds, List<ralveto.CDE.Asite.Id> fileIds, bool isAvailableOffline)
    {
        asite.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// A null item becomes a null id through `?.`, and the id overload then passes a null link id
    /// on.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(amazon.lib.CDE.Asite.Item fileInfo)
    {
        return CreateCdeLink(fileInfo?.id);
    }

    /// <summary>
    /// Turns the typed id into its CDELinkId string and lets CdeHelper build the link for this
    /// provider.
    /// </summary>
    public static CdeFileLink? CreateCdeLink(ralveto.CDE.Asite.Id fileID)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileID?.CDELinkId);
    }

    /// <summary>
    /// The Title is preferred; a null or empty Title falls back to Name.
    /// </summary>
    public static string GetFolderName(this amazon.lib.CDE.Asite.Folder folder)
    {
        if (!string.IsNullOrEmpty(folder.Title))
        {
            return folder.Title;
        }

        return folder.Name;
    }

    /// <summary>
    /// default(DateTime) stands for "not set". The last-modified time wins, then the creation time,
    /// otherwise null. Example: modified unset and created set gives the created time; both unset
    /// gives null.
    /// </summary>
    public static System.DateTime? TryGetModifiedDate(this amazon.lib.CDE.Asite.Item item)
    {
        System.DateTime? result;
        System.DateTime empty = default(System.DateTime);
        if (item.TimeLastModified != empty)
        {
            result = item.TimeLastModified;
        }
        else if (item.TimeCreated != empty)
        {
            result = item.TimeCreated;
        }
        else
        {
            result = null;
        }

        return result;
    }

    /// <summary>
    /// The current revision gets no GUID (null). Older revisions get one from CdeHelper, keyed by
    /// the file link and the version's RevisionId; if no link can be built the result is also null.
    /// </summary>
    private static string GetVersionEvvirelGUID(ralveto.CDE.Asite.Id fileID, amazon.lib.CDE.Asite.FileVersionShort version, bool isCurrentRevision)
    {
        if (isCurrentRevision)
        {
            return null;
        }

        CdeFileLink? cdeLink = CreateCdeLink(fileID);
        if (cdeLink.HasValue)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeLink.Value, GetVersionId(version));
        }

        return null;
    }

    /// <summary>
    /// Read from runtime properties on each access; the project properties below depend on it.
    /// </summary>
    public static bool IsIntegrationActive => RuntimePropertiesShared.Instance.IsAsiteIntegrationActive.Value;

    public static bool IsLoggedIn => asite.IsLoggedIn;

    /// <summary>
    /// Empty string rather than null when logged out, so UI bindings can show it directly.
    /// </summary>
    public static string UserLogin => IsLoggedIn ? asite.UserLogin : string.Empty;

    public static string UserLoginRegionTitle => IsLoggedIn ? asite.GetLastLoginHostName() : string.Empty;

    /// <summary>
    /// These three read the loaded project's external link settings only while the integration is
    /// active and return an empty string otherwise.
    /// </summary>
    public static string AsiteProjectRegionKey => IsIntegrationActive ? LoadedProject.Instance.Params.ExternalLinks.asite.HostName : string.Empty;

    public static string AsiteProjectRegionTitle => IsIntegrationActive ? LoadedProject.Instance.Params.ExternalLinks.asite.externalCompanyName : string.Empty;

    public static string AsiteProjectTitle => IsIntegrationActive ? LoadedProject.Instance.Params.ExternalLinks.asite.externalProjectName : string.Empty;

    /// <summary>
    /// A logged-in user goes straight to the connect screen; otherwise the region screen starts the
    /// connection, which handles login first.
    /// </summary>
    public static void TryConnectIntegration()
    {
        if (IsLoggedIn)
        {
            connectIntegrationScreen.Show();
        }
        else
        {
            selectRegionScreen.TryConnectProject();
        }
    }

    /// <summary>
    /// Workspaces are listed for the host used at the last login, not for the project's stored
    /// host.
    /// </summary>
    public static void RequestProjects(Action<ResultInfo, amazon.lib.CDE.Asite.AnswerWorkspaces> callback)
    {
        string hostName = asite.GetLastLoginHostName();
        asite.RequestWorkspaces(hostName, callback, true);
    }

    /// <summary>
    /// Pass-through to the client's task; the ResultInfo carries success or failure.
    /// </summary>
    public static Task<ResultInfo> RequestAttachProjectAsync(amazon.lib.CDE.Asite.Workspace project)
    {
        return asite.RequestAttachCurrentProjectAsync(project);
    }

    public static void RequestRegions(Action<ResultInfo, IReadOnlyList<amazon.lib.CDE.Asite.Region>> callback)
    {
        asite.RequestRegions(callback, true);
    }

    public static void RequestDetachProject(Action<ResultInfo> callback)
    {
        asite.RequestDetachCurrentProject(callback);
    }

    #region PUBLIC (CdeBase + shared code):

    /// <summary>
    /// Provider implementation handed to shared code. Most members are explicit ICde
    /// implementations, so they are reachable only through the interface, usually via
    /// AsiteHelper.GetCde().
    /// </summary>
    private class Cde : ICde
    {
        string ICde.FailedToDisconnectFormat => "Integrations.Asite.Disconnect.ErrorWithReasonLabelFormat".LocalizeString();

        IRevisionsHolder ICde.TryCreateRevisionsHolder(string cdeLinkFileId)
        {
            // The link id string is turned back into a typed id before the holder is built; the
            // holder does not load anything until LoadOnce is called.
            var fileId = CdeFileId.FromCDELink(cdeLinkFileId);
            return new RevisionsHolder(fileId);
        }

        void ICde.Login(Action<bool> onLoginDone, bool forceReLogin)
        {
            SingletonShared<IIntegrationLoginUI>.Instance.LoginToAsiteWithCurrentProjectRegion(onLoginDone, forceReLogin);
        }

        /// <summary>
        /// The region key comes from the given project's externalCompanyIdString; a null project
        /// passes a null key to the login UI.
        /// </summary>
        void ICde.Login(Project prj, Action<bool> onLoginDone, bool forceReLogin)
        {
            string asiteProjectRegionkey = prj?.Params.ExternalLinks.asite.externalCompanyIdString;
            SingletonShared<IIntegrationLoginUI>.Instance.LoginToAsiteWithCustomRegion(asiteProjectRegionkey, onLoginDone, forceReLogin);
        }

        bool ICde.IsIntegrationActive()
        {
            return AsiteHelper.IsIntegrationActive;
        }

        string ICde.ProviderReadable()
        {
            return UserText.AsiteTitle;
        }

        string ICde.Provider()
        {
            return "asite";
        }

        string ICde.DescriptionReadable()
        {
            return UserText.AsiteDescription;
        }

        /// <summary>
        /// The method returns true straight away; the download result arrives later through the
        /// callback.
        /// </summary>
        bool ICde.RequestFileDownload(Project proj, string cdeLinkFileId, Action<ResultInfo, string, string/*versionID*/, string /*versionLabel*/, Project.CDEsCache.FileExt> callback)
        {
            var fileID = CdeFileId.FromCDELink(cdeLinkFileId);

            AsiteHelper.asite.RequestFileDownload(
                proj,
                fileID,
                version_id: null,
                (Project resProj, ResultInfo resInfo, string resPath, ralveto.CDE.Asite.Id file, amazon.lib.CDE.Asite.FileVersionShort version, Project.CDEsCache.FileExt fileExt) =>
                {
                    // The version object is reduced to plain strings for the shared callback; a
                    // null version gives null id and label.
                    string versionIdString = AsiteHelper.GetVersionId(version);
                    string versionLabelString = AsiteHelper.GetVersionLabel(version);
                    callback?.Invoke(resInfo, resPath, versionIdString, versionLabelString, fileExt);
                });

            return true;
        }

        /// <summary>
        /// Same conversion as RequestFileDownload, but the source is a marker link and nothing is
        /// returned.
        /// </summary>
        void ICde.RequestLinkDownload(Project proj, Marker.CDELink vimCdeLink, Action<ResultInfo, string, string/*versionID*/, string /*versionLabel*/, Project.CDEsCache.FileExt> callback)
        {
            AsiteHelper.asite.RequestLinkDownload2(
                proj,
                vimCdeLink,
                (Project resProj, ResultInfo resInfo, string resPath, string file, amazon.lib.CDE.Asite.FileVersionShort version, Project.CDEsCache.FileExt fileExt) =>
                {
                    string versionIdString = AsiteHelper.GetVersionId(version);
                    string versionLabelString = AsiteHelper.GetVersionLabel(version);
                    callback?.Invoke(resInfo, resPath, versionIdString, versionLabelString, fileExt);
                });
        }

        /// <summary>
        /// The marker link's own Name becomes the file's display name.
        /// </summary>
        ICdeFile ICde.TryCreateFile(Marker.CDELink vimCdeLink)
        {
            var name = vimCdeLink.Name;
            return CdeFile.TryCreate(name, vimCdeLink);
        }

        ICdeFile ICde.TryCreateFile(string name, string cdeLinkFileId)
        {
            ralveto.CDE.Asite.Id fileId = CdeFileId.FromCDELink(cdeLinkFileId);
            return CdeFile.TryCreate(name, fileId);
        }

        Texture2D ICde.GetTexture16()
        {
            return Singleton<SerializedDataHolder>.Instance.asiteIcon16;
        }

        Sprite ICde.GetSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.asiteSprite24;
        }

        Sprite ICde.GetSprite30()
        {
            return Singleton<SerializedDataHolder>.Instance.asiteSprite30;
        }

        Texture2D ICde.GetSheetTexture60()
        {
            return Singleton<SerializedDataHolder>.Instance.sheetAsiteIcon60;
        }

        Sprite ICde.GetGallery2DSprite()
        {
            return Singleton<SerializedDataHolder>.Instance.Gallery2DAsiteIcon32;
        }
        
        Sprite ICde.GetGallery2DSprite24()
        {
            return Singleton<SerializedDataHolder>.Instance.Gallery2DAsiteIcon24;
        }

        /// <summary>
        /// Runs a LoaderDatesInTheSameFolder for the given file's link id and unpacks its tuple
        /// into the two callback arguments.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string/*item cdeLinkFileId*/, System.DateTime?>> callback)
        {
            ((ILoader<(ResultInfo, Dictionary<string, System.DateTime?>)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => { callback?.Invoke(res.Item1, res.Item2); });
        }

        /// <summary>
        /// Adds one shortcut only while the integration is active; otherwise target is left
        /// unchanged.
        /// </summary>
        void ICde.GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target)
        {
            if (AsiteHelper.IsIntegrationActive)
            {
                target.Add(AsiteOpenData.GetForShortcut(null, null, null, false));
            }
        }

        /// <summary>
        /// The home-folder item is titled with the linked project's name, read at the time of the
        /// call.
        /// </summary>
        void ICde.GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target)
        {
            if (AsiteHelper.IsIntegrationActive)
            {
                target.Add(new HomeFolderAsiteItemModel(AsiteHelper.AsiteProjectTitle));
            }
        }
    }

    /// <summary>
    /// Loads modified dates for every file that shares a folder with a given file. It makes two
    /// requests in turn, file info to find the parent folder id and then that folder's content, and
    /// reports once through the stored callback.
    /// </summary>
    private class LoaderDatesInTheSameFolder : ILoader<(ResultInfo, Dictionary<string/*item cdeLinkFileId*/, System.DateTime?>)>
    {
        private string cdeLinkFileId;
        /// <summary>
        /// Kept in a field because the answer handlers are method groups; each handler clears it
        /// after invoking, so a stray later answer cannot report a second time.
        /// </summary>
        private Action<(ResultInfo, Dictionary<string/*item cdeLinkFileId*/, System.DateTime?>)> callback;

        public LoaderDatesInTheSameFolder(string cdeLinkFileId)
        {
            this.cdeLinkFileId = cdeLinkFileId;
        }

        void ILoader<(ResultInfo, Dictionary<string/*item cdeLinkFileId*/, System.DateTime?>)>.Load(Action<(ResultInfo, Dictionary<string/*item cdeLinkFileId*/, System.DateTime?>)> callback)
        {
            this.callback = callback;

            // Without a loaded project the caller gets RequestNotAllowed and a null dictionary at
            // once, and no request is sent.
            Project prj = LoadedProject.Instance;
            if (prj != null)
            {
                var fileId = CdeFileId.FromCDELink(cdeLinkFileId);
                AsiteHelper.asite.RequestFileInfo(prj, fileId, HandleFileInfoAnswer, true);
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.RequestNotAllowed), null));
            }
        }

        private void HandleFileInfoAnswer(Project proj, ResultInfo result, amazon.lib.CDE.Asite.AnswerFileInfo fileInfo)
        {
            // The project is checked again because it may have been unloaded while the file-info
            // request was pending.
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                // Missing file info passes the client's own ResultInfo on with a null dictionary.
                if (fileInfo != null && fileInfo.file != null)
                {
                    AsiteHelper.asite.RequestFolderContent(prj, new ralveto.CDE.Asite.Id(fileInfo.file.ParentFolderID), HandleFolderContentsAnswer, true);
                }
                else
                {
                    callback?.Invoke((result, null));
                    callback = null;
                }
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.RequestNotAllowed), null));
                callback = null;
            }
        }

        private void HandleFolderContentsAnswer(Project proj, ResultInfo result, amazon.lib.CDE.Asite.AnswerFolderContent folderContents)
        {
            var files = folderContents?.Files;
            if (files != null)
            {
                // Keys are each file's CDELinkId string and values come from TryGetModifiedDate; a
                // null entry maps to null. Example: files A with a modified time and B with only a
                // created time give {A: modified, B: created}.
                var res = ListUtil.ConvertToDict(files, item => item.id.CDELinkId, item => item == null ? default(System.DateTime?) : item.TryGetModifiedDate());
                callback?.Invoke((new ResultInfo(Result.Ok), res));
            }
            else
            {
                // Without a file list the client's result is passed on, so callers see the real
                // failure reason.
                callback?.Invoke((result, null));
            }

            // Cleared on both paths, which ends this loader's single report.
            callback = null;
        }
    }

    /// <summary> загрузчик информации файла </summary>
    private class FileInfoLoader : ILoader<CdeFileInfo>
    {
        /// <summary>
        /// Id of the file whose info is requested; fixed for the loader's lifetime.
        /// </summary>
        private ralveto.CDE.Asite.Id fileId;

        public FileInfoLoader(ralveto.CDE.Asite.Id fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// The client's ResultInfo is dropped, so callers only see a null file on any failure,
        /// including a missing project.
        /// </summary>
        void ILoader<CdeFileInfo>.Load(Action<CdeFileInfo> loadHandler)
        {
            Project prj = LoadedProject.Instance;
            if (prj != null)
            {
                AsiteHelper.asite.RequestFileInfo(prj, fileId, (Project p, ResultInfo r, amazon.lib.CDE.Asite.AnswerFileInfo d) => { RequestFileInfoCallBack(d?.file, loadHandler); }, true);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private static void RequestFileInfoCallBack(CdeFileInfo fileInfo, Action<CdeFileInfo> loadHandler)
        {
            loadHandler?.Invoke(fileInfo);
        }
    }

    /// <summary> загрузчик информации папки </summary>
    private class FolderInfoLoader : ILoader<amazon.lib.CDE.Asite.AnswerFolderContent>
    {
        /// <summary>
        /// Id of the folder whose content is requested.
        /// </summary>
        private ralveto.CDE.Asite.Id folderID;

        public FolderInfoLoader(ralveto.CDE.Asite.Id folderID)
        {
            this.folderID = folderID;
        }

        /// <summary>
        /// Reports the raw folder answer, or null when no project is loaded; the ResultInfo is
        /// dropped here too.
        /// </summary>
        void ILoader<amazon.lib.CDE.Asite.AnswerFolderContent>.Load(Action<amazon.lib.CDE.Asite.AnswerFolderContent> loadHandler)
        {
            Project prj = LoadedProject.Instance;
            if (prj != null)
            {
                AsiteHelper.asite.RequestFolderContent(prj, folderID, (Project p, ResultInfo r, amazon.lib.CDE.Asite.AnswerFolderContent folderInfo) => { CallBack(folderInfo, loadHandler); });
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private static void CallBack(amazon.lib.CDE.Asite.AnswerFolderContent folderInfo, Action<amazon.lib.CDE.Asite.AnswerFolderContent> loadHandler)
        {
            loadHandler?.Invoke(folderInfo);
        }
    }

    /// <summary> загрузчик папки по известному ID файла внутри этой папки </summary>
    private class FolderByFileIdLoader : ILoader<amazon.lib.CDE.Asite.AnswerFolderContent>
    {
        private ralveto.CDE.Asite.Id fileId;

        public FolderByFileIdLoader(ralveto.CDE.Asite.Id fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// Chains FileInfoLoader and FolderInfoLoader: file info gives ParentFolderID, which is
        /// then loaded as a folder. A null at either step ends the chain with null.
        /// </summary>
        void ILoader<amazon.lib.CDE.Asite.AnswerFolderContent>.Load(Action<amazon.lib.CDE.Asite.AnswerFolderContent> loadHandler)
        {
            ((ILoader<CdeFileInfo>)new FileInfoLoader(fileId)).Load(file => { FileInfoHandler(file, loadHandler); });
        }

        private static void FileInfoHandler(amazon.lib.CDE.Asite.File file, Action<amazon.lib.CDE.Asite.AnswerFolderContent> loadHandler)
        {
            // A null ParentFolderID cannot build an Id, so the chain stops and reports null.
            if (file != null && file.ParentFolderID != null)
            {
                ((ILoader<amazon.lib.CDE.Asite.AnswerFolderContent>)new FolderInfoLoader(new ralveto.CDE.Asite.Id(file.ParentFolderID))).Load(folder => { FileFolderHandler(folder, loadHandler); });
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private static void FileFolderHandler(amazon.lib.CDE.Asite.AnswerFolderContent folder, Action<amazon.lib.CDE.Asite.AnswerFolderContent> loadHandler)
        {
            loadHandler?.Invoke(folder);
        }
    }

    /// <summary> загрузчик всех ревизий файла </summary>
    public class AllRevisionsLoader : ILoader<IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort>>
    {
        private ralveto.CDE.Asite.Id fileId;

        public AllRevisionsLoader(ralveto.CDE.Asite.Id fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// Reports the Versions list of the answer, or null when the answer is missing or no
        /// project is loaded.
        /// </summary>
        void ILoader<IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort>>.Load(Action<IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort>> loadHandler)
        {
            Project prj = LoadedProject.Instance;
            if (prj != null)
            {
                asite.RequestFileVersions(prj, fileId, true, (Project p, ResultInfo r, amazon.lib.CDE.Asite.AnswerItemVersions versions) => { RequestFileVersionsCallBack(versions, loadHandler); }, true, false);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private static void RequestFileVersionsCallBack(amazon.lib.CDE.Asite.AnswerItemVersions versions, Action<IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort>> loadHandler)
        {
            loadHandler?.Invoke(versions?.Versions);
        }
    }

    /// <summary> проверка, что версия файла последняя </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        /// <summary>
        /// File and version to compare against the server's current revision.
        /// </summary>
        private CdeFileId fileid;
        private string versionId;

        public CheckerIsVersionLast(ralveto.CDE.Asite.Id fileid, string versionId)
        {
            this.fileid = fileid;
            this.versionId = versionId;
        }

        /// <summary>
        /// Loads fresh file info and compares its Revision_ID with the stored version id.
        /// </summary>
        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            ((ILoader<CdeFileInfo>)new FileInfoLoader(fileid)).Load(fileInfo => { HandleAnswer(fileInfo, callback); });
        }

        /// <summary>
        /// Three outcomes: null when the server revision is unknown, true on an exact ordinal
        /// string match, false otherwise. Example: stored "r2" against server "r3" gives false.
        /// </summary>
        private void HandleAnswer(CdeFileInfo fileInfo, Action<bool?> callback)
        {
            bool? result = null;
            string targetRevisionId = fileInfo?.Revision_ID;
            if (targetRevisionId != null)
            {
                result = versionId == targetRevisionId;
            }

            callback?.Invoke(result);
        }
    }

    /// <summary> создатель загрузчика файла из кеа </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        /// <summary>
        /// Each Create call returns a new FileLoader over the same copied data, so loaders do not
        /// share state.
        /// </summary>
        VersionDataForLoadFile data;

        public FileLoaderCreator(VersionDataForLoadFile data)
        {
            this.data = data;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }

    /// <summary> данные для загрузки файла из кеа </summary>
    public readonly struct VersionDataForLoadFile
    {
        /// <summary>
        /// Typed file id; a null value makes the data unusable for download.
        /// </summary>
        public ralveto.CDE.Asite.Id fileId { get; }

        /// <summary> полный ид версии </summary>
        public string versionsId { get; }

        /// <summary>
        /// Plain value holder; readonly struct, so every copy keeps the same two values.
        /// </summary>
        public VersionDataForLoadFile(ralveto.CDE.Asite.Id fileId, string versionsId)
        {
            this.fileId = fileId;
            this.versionsId = versionsId;
        }

        private bool CheckIfValid()
        {
            return fileId != null;
        }
    }

    /// <summary> загрузчик файла из кеа с учетом версии </summary>
    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private VersionDataForLoadFile data;

        public FileLoader(VersionDataForLoadFile data)
        {
            this.data = data;
        }

        /// <summary>
        /// Adapts the internal three-argument callback into the shared CdeWithVersionPathResult,
        /// converting the result type through loader.Helper.Convert2CdeResult.
        /// </summary>
        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((AmazonFileResult res, string ver, string verNum) => { loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(loader.Helper.Convert2CdeResult(res), ver, verNum)); });
        }

        /// <summary>
        /// Downloads the stored version of the file for the loaded project and reports the path,
        /// version id and version label.
        /// </summary>
        private void Load(Action<AmazonFileResult, string, string> loadHandler)
        {
            var prj = LoadedProject.Instance;
            if (prj != null)
            {
                string versionId = data.versionsId;
                AsiteHelper.asite.RequestFileDownload(
                    prj,
                    data.fileId,
                    versionId,
                    (Project resPrj, ResultInfo resInfo, string resPath, ralveto.CDE.Asite.Id fileID, amazon.lib.CDE.Asite.FileVersionShort versionShort, Project.CDEsCache.FileExt fileExt) =>
                    {
                        // The value from CdeHelper.GetSyncDate on the cache entry goes into the
                        // AmazonFileResult as its third argument, next to the status and local
                        // path.
                        var hashToServer = CdeHelper.GetSyncDate(fileExt);
                        loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, hashToServer), GetVersionId(versionShort), GetVersionLabel(versionShort));
                    });
            }
            else
            {
                // Without a project an unexpected-error result is reported with null version id
                // and label.
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// Null-tolerant: a null version gives null, which callers treat as "no version information".
    /// </summary>
    private static string GetVersionId(amazon.lib.CDE.Asite.FileVersionShort version)
    {
        return version?.RevisionId;
    }

    private static string GetVersionLabel(amazon.lib.CDE.Asite.FileVersionShort version)
    {
        return version?.VersionLabel;
    }

    /// <summary>
    /// One row of the revision list for this provider, built from a version entry of the version
    /// list.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        private CdeFileId fileId;
        private amazon.lib.CDE.Asite.FileVersionShort version;

        /// <summary>
        /// Fills the shared row data. Only the non-current revision gets a GUID, isEvvirelRevizion
        /// false marks the row as coming from the provider, and CreatedAt is converted from
        /// unspecified kind to UTC before display.
        /// </summary>
        public FileRevision([NotNull] CdeFileId fileId, [NotNull] amazon.lib.CDE.Asite.FileVersionShort version, bool isCurrentRevision)
        {
            this.fileId = fileId;
            this.version = version;

            data = new SheetRowData
            {
                guid = AsiteHelper.GetVersionEvvirelGUID(fileId, version, isCurrentRevision),
                author = version.CreatedBy.Title,
                cdeLink = AsiteHelper.GetCde().nn,
                dateTimeUtc = TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(version.CreatedAt),
                versionLabel = version.VersionLabel,
                isEvvirelRevizion = false
            };
        }

        /// <summary>
        /// Wraps the file id, version and the base class's sheetRev into an item that shared
        /// revision UI can open.
        /// </summary>
        public override NN<IRevisionItem> GetRevisionItem()
        {
            return GeneralHelper.CreateNN<IRevisionItem>(new AsiteRevisionItem(fileId, version, sheetRev)).Value;
        }
    }

    /// <summary> револьюшн с версии ASITE </summary>
    public class AsiteRevisionItem : IRevisionItem
    {
        /// <summary>
        /// Snapshot of one version, with the sheet revision it was matched to.
        /// </summary>
        private ralveto.CDE.Asite.Id fileId;
        private amazon.lib.CDE.Asite.FileVersionShort fileVersion;
        private SheetAndRev sheetRev;

        public AsiteRevisionItem(ralveto.CDE.Asite.Id fileId, amazon.lib.CDE.Asite.FileVersionShort fileVersion, SheetAndRev sheetRev)
        {
            this.fileId = fileId;
            this.fileVersion = fileVersion;
            this.sheetRev = sheetRev;
        }

        /// <summary>
        /// Uses the project revision stored in the sheet revision passed in at construction.
        /// </summary>
        ProjectRev IRevisionItem.TryGetCorrespondingEvvirelRevision()
        {
            return sheetRev.projRev;
        }

        SheetAndRev IRevisionItem.GetSheetRevision()
        {
            return sheetRev;
        }

        ICdeFile IRevisionItem.TryCreateCdeFile()
        {
            return TryCreateCdeFile();
        }

        /// <summary>
        /// Builds a file pinned to this version's RevisionId, so loading it downloads that version
        /// rather than the latest.
        /// </summary>
        private CdeFile TryCreateCdeFile()
        {
            return CdeFile.TryCreate(fileVersion.FileName, fileId.CDELinkId, fileVersion.RevisionId);
        }
    }

    /// <summary> держатель всех реиизий версия для конкретной версии файла </summary>
    public class RevisionsHolder : IRevisionsHolder
    {
        CdeFileId fileId;

        /// <summary>
        /// Starts empty and is replaced whole when the versions answer arrives; GetRevisions never
        /// returns null.
        /// </summary>
        private List<IRevision> revisions = new List<IRevision>();

        public event Action<bool> OnChanged;

        public IEnumerable<IRevision> GetRevisions()
        {
            return revisions ?? new List<IRevision>();
        }

        private ILoader<IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort>> loader;
        private bool loadStarted = false;

        public RevisionsHolder(CdeFileId fileId)
        {
            this.fileId = fileId;
        }

        /// <summary> загрузить 1 раз </summary>
        public void LoadOnce()
        {
            if (!loadStarted)
            {
                loadStarted = true;
                this.loader = new AllRevisionsLoader(fileId);
                loader.Load(AnswerHandler);
            }
            else
            {
                Debug.LogError("Exception: load should be used only once");
            }
        }

        public void Deactivate()
        {
            // do nothing
        }

        /// <summary>
        /// Rebuilds the list from the answer. Index 0 is passed as the current revision, so only
        /// the first row gets no GUID. Example: three versions give three rows, only the first
        /// marked current. A null or empty answer gives an empty list, and OnChanged(true) still
        /// fires.
        /// </summary>
        private void AnswerHandler(IReadOnlyList<amazon.lib.CDE.Asite.FileVersionShort> versionCollection)
        {
            revisions = new List<IRevision>();
            if (versionCollection != null && versionCollection.Any())
            {
                int count = versionCollection.Count;
                for (int i = 0; i < count; i++)
                {
                    revisions.Add(new FileRevision(fileId, versionCollection[i], i == 0));
                }
            }

            OnChanged?.Invoke(true);
        }
    }

    /// <summary> файл с версией CDE </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        /// <summary>
        /// Link id string, typed id and selected version id are kept in step by the constructor and
        /// LoadValuesFrom.
        /// </summary>
        private string cdeLinkFileId;
        private string versionId;
        private CdeFileId fileId;

        /// <summary>
        /// Derives the typed id from the link, stores the version and hands it to the base through
        /// SetVersionID before Init runs, so the base starts with the right version.
        /// </summary>
        private CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator, string versionId = null)
            : base(name, cdeLink, loaderCreator)
        {
            cdeLinkFileId = cdeLink.fileId;
            fileId = CdeFileId.FromCDELink(cdeLinkFileId);
            this.versionId = versionId;
            RefreshHistoryId(this.versionId);

            Init();
        }

        /// <summary>
        /// Changes offline availability for this single file only; the folder list is null.
        /// </summary>
        protected override void RequestMaoStateChange(bool mao)
        {
            asite.SetMAO(LoadedProject.Instance, null, new List<ralveto.CDE.Asite.Id> { fileId }, mao);
        }

        protected override bool GetMaoState()
        {
            return asite.IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// Builds a versioned file for the chosen revision. A null result or one of another type
        /// returns false and leaves this file unchanged.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            var asiteRevisiion = revisionItem.TryCreateCdeFile() as CdeFile;
            if (GeneralHelper.CreateNN(asiteRevisiion) is NN<CdeFile> nnRevision)
            {
                LoadValuesFrom(nnRevision);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The two-argument TryCreate has no version id, so copying from it resets versionId to
        /// null, which means "latest".
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            if (GeneralHelper.CreateNN(TryCreate(name, fileId)) is NN<CdeFile> nnVersion)
            {
                LoadValuesFrom(nnVersion);
            }
        }

        /// <summary>
        /// The base copy runs first, then the version id is copied and pushed to the base, so the
        /// history id matches the copied state.
        /// </summary>
        private void LoadValuesFrom(NN<CdeFile> otherFile)
        {
            LoadValuesFrom(otherFile.nn);

            versionId = otherFile.nn.versionId;
            RefreshHistoryId(versionId);
        }

        /// <summary>
        /// Passes the version id on, or null when there is none.
        /// </summary>
        private void RefreshHistoryId(string version)
        {
            string newHistoryId = null;
            if (version != null)
            {
                newHistoryId = version;
            }

            SetVersionID(newHistoryId);
        }

        /// <summary>
        /// Without a version id the file follows the latest version, so the checker reports it as
        /// last without a request.
        /// </summary>
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if (versionId != null)
            {
                return new CheckerIsVersionLast(fileId, versionId);
            }
            else
            {
                return new IsLastVersion_TRUE();
            }
        }

        public override IRevisionsHolder CreateNewRevisionsHolder()
        {
            return new RevisionsHolder(fileId);
        }

        /// <summary>
        /// Latest-version file: the loader always fetches the newest version. Returns null on a
        /// null name or id, or when no link can be built.
        /// </summary>
        public static CdeFile TryCreate(string name, ralveto.CDE.Asite.Id fileId)
        {
            if (name != null && fileId != null)
            {
                var cdeLink = CreateCdeLink(fileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value);
                    return new CdeFile(name, cdeLink.Value, loaderCreator);
                }
            }

            return null;
        }

        /// <summary> создать файл </summary>
        public static CdeFile TryCreate(string name, string cdeLinkFileId, string versionId)
        {
            if (name != null && cdeLinkFileId != null)
            {
                var cdeLink = CdeHelper.CreateCdeLink(GetCde(), cdeLinkFileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new FileLoaderCreator(new VersionDataForLoadFile(CdeFileId.FromCDELink(cdeLinkFileId), versionId));
                    return new CdeFile(name, cdeLink.Value, loaderCreator, versionId);
                }
            }

            return null;
        }

        /// <summary>
        /// Marker-attached file: MarkerAttachFileLoaderCreator loads through the marker link, and
        /// the marker's VersionId becomes the selected version.
        /// </summary>
        public static ICdeFile TryCreate(string name, Marker.CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null)
            {
                var fileId = CdeFileId.FromCDELink(vimCdeLink.FileId);
                var cdeLink = CreateCdeLink(fileId);

                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, vimCdeLink.VersionId);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the client's folder cache first. A failed lookup, a null folder or a folder
        /// without id falls back to a two-step load behind the waiting UI.
        /// </summary>
        public override void InnerShowInCdeGallery()
        {
            var (folder, result) = asite.GetCachedFolderByFileId(LoadedProject.Instance, fileId);
            if (!result.IsOk || folder == null || folder.id == null)
            {
                ILoader<amazon.lib.CDE.Asite.AnswerFolderContent> loader = new FolderByFileIdLoader(fileId);
                SingletonShared<IPlatformSpecific>.Instance.CDE_ShowSimpleWaitingUI(loader, answer => { HandleFolderLoaded(((amazon.lib.CDE.Asite.AnswerFolders)answer)?.Folder); }, null);
            }
            else
            {
                HandleFolderLoaded(folder);
            }
        }

        /// <summary>
        /// A null folder is ignored, so a failed load opens nothing.
        /// </summary>
        private void HandleFolderLoaded(CdeFolderInfo folder)
        {
            if (folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        /// <summary>
        /// Opens the main gallery at the folder, with this file given as the item to point at.
        /// </summary>
        private void ShowInCdeGalleryWithFolder(CdeFolderInfo folder)
        {
            var id = CdeFileId.FromCDELink(cdeLinkFileId);
            var openedData = AsiteOpenData.GetForFolder(folder, new AsiteItemId(id));
            SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openedData);
        }
    }

    #region new API

    /// <summary>
    /// With fromCache the content comes from the cache for the loaded project. Otherwise the root
    /// folders are fetched fresh first; if that fails, its ResultInfo is returned with null
    /// content, else the folder is fetched uncached for the project that answered.
    /// </summary>
    public static async Task<(Project, ResultInfo, amazon.lib.CDE.Asite.AnswerFolderContent)> RequestFolderContentAsync(CdeFileId folderId, bool fromCache)
    {
        if (fromCache)
        {
            return await asite.RequestFolderContentAsync(LoadedProject.Instance, folderId, true, default);
        }
        else
        {
            var (project, rootInfo, rootAnswer) = await RequestRootFoldersAsync(false);
            if (rootAnswer != null)
            {
                return await asite.RequestFolderContentAsync(project, folderId, false, default);
            }
            else
            {
                return (project, rootInfo, null);
            }
        }
    }

    /// <summary>
    /// Reads the loaded project at the time of the call and passes fromCache through.
    /// </summary>
    public static Task<(Project, ResultInfo, amazon.lib.CDE.Asite.AnswerFolders)> RequestRootFoldersAsync(bool fromCache)
    {
        return asite.RequestRootFoldersAsync(LoadedProject.Instance, fromCache);
    }

    /// <summary>
    /// Searches inside searchFolder with CancellationToken.None, so this search cannot be cancelled
    /// from here.
    /// </summary>
    public static Task<(Project, ResultInfo, IReadOnlyCollection<amazon.lib.CDE.Asite.File>)> RequestSearchAsync(string searchString, amazon.lib.CDE.Asite.Folder searchFolder)
    {
        return asite.RequestSearchAsync(LoadedProject.Instance, searchFolder, searchString, false, CancellationToken.None);
    }

    #endregion
    #endregion
}
