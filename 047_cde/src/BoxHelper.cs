/*
 * Adapts the Box storage library to the app's generic CDE interfaces. A single lazily built ICde
 * object, the nested Cde class, is handed out through GetCde, and every link, revision GUID and
 * file wrapper is built against it. Static wrappers forward folder, shortcut, offline and
 * thumbnail requests to the library, using LoadedProject.Instance as the project. Nested loader
 * classes put the library's callback-style requests behind loader.ILoader, and several chain one
 * request into the next, such as file info then parent folder contents, or file info then version
 * list. CdeFile, FileRevision and RevisionsHolder use those loaders to pin a file version, number
 * versions and list a file's revisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using amazon.lib;
using static amazon.lib.Box;

public static class BoxHelper
{
    /// <summary>
    /// Created on the first GetCde call; its null state is the only test for whether cdeObjNN has
    /// been built yet.
    /// </summary>
    private static ICde cdeObj;
    private static NN<ICde> cdeObjNN;

    /// <summary>
    /// Builds the Cde instance and its NN&lt;ICde&gt; together on the first call and returns the
    /// same value afterwards, so every link and revision row in this class refers to one shared
    /// object.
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

    /// <summary>
    /// The text is fetched from CdeHelper on each read rather than stored.
    /// </summary>
    public static string NotLoggedInText { get => CdeHelper.GetNotLoggedInText(GetCde()); }

    #region LIB_WRAPPERS
    public const string BoxItemTypeFolder = "folder";
    /// <summary>
    /// Exact, case-sensitive comparison; any other type string, including null, counts as a file.
    /// </summary>
    public static bool CheckIsFolder(ItemShort item) => item.type == BoxItemTypeFolder;

    /// <summary>
    /// Combines up to two flags. Because &amp;&amp; binds tighter than ||, the folder check applies
    /// only to folders and the file check only to files. Example: a file the library reports as MAO
    /// that SheetsHelper finds connected to a sheet yields AvailableOffline | Has2DSheet, while a
    /// folder never gets Has2DSheet.
    /// </summary>
    public static cde.util.CDEItemFlags GetItemFlags(ItemShort item)
    {
        var proj = LoadedProject.Instance;
        var isFolder = CheckIsFolder(item);

        cde.util.CDEItemFlags flags = cde.util.CDEItemFlags.NONE;

        if (isFolder && amazon.lib.Box.IsFolderMAO(proj, item.id)
            || !isFolder && amazon.lib.Box.IsFileMAO(proj, item.id))
        {
            flags |= cde.util.CDEItemFlags.AvailableOffline;
        }

        if (!isFolder)
        {
            // The sheet lookup is keyed by the CDE link built from the item's id.
            if (SheetsHelper.IsConnectedToSheet(CreateCdeLink(item).Value))
            {
                flags |= cde.util.CDEItemFlags.Has2DSheet;
            }
        }

        return flags;
    }

    /// <summary>
    /// Returns null and logs an error when no CDE link can be built for the item; otherwise the
    /// marker link carries the item name and the link, with null as the third argument.
    /// </summary>
    public static issue.VimCdeLinkData? CreateMarkerCdeLink(ItemShort item)
    {
        var fileCdeLink = CreateCdeLink(item);
        if (fileCdeLink.HasValue)
        {
            return new issue.VimCdeLinkData(item.name, fileCdeLink.Value, null);
        }
        else
        {
            Debug.LogError("Exception: could not create marker box cde link: ");
            return null;
        }
    }

    public static void RequestRootFolder(Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        // The id "0" is the one the Box API uses for the root folder.
        RequestFolder("0", callback);
    }
    public static void RequestFolder(string folderId, Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        // Runs against whichever project is loaded at call time; the folder arrives through the
        // callback, not a return value.
        amazon.lib.Box.RequestFolderInfo(LoadedProject.Instance, folderId, callback, true);
    }

    public static void SetCDEItemsAvailableOffline(List<string> folderIds, List<string> fileIds, bool isAvailableOffline)
    {
        amazon.lib.Box.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// The shortcut's path_id is the folder id, which is the value TryGetShortcut later matches on.
    /// </summary>
    public static void RequestAddShortcut(string folderId, string folderName, Action<ResultInfo> callback)
    {
        var new_shortcut = new vim.ProjectExternalLinks.Shortcut()
        {
            name = folderName,
            path_id = folderId
        };
        // With the integration already active the shortcut is added to the existing link;
        // otherwise the attach request is sent instead, carrying this shortcut.
        if (RuntimePropertiesShared.Instance.IsBoxIntegrationActive.Value)
        {
            amazon.lib.Box.RequestAddShortcutCurrentProjectToBox(new_shortcut, callback);
        }
        else
        {
            amazon.lib.Box.RequestAttachCurrentProjectToBox(new_shortcut, callback);
        }
    }

    public static void RequestRemoveShortcut(vim.ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> callback)
    {
        amazon.lib.Box.RequestRemoveShortcutCurrentProjectToBox(shortcut, callback);
    }

    /// <summary>
    /// Linear search over GetShortcuts that returns the first shortcut whose path_id equals id. It
    /// returns false with a null shortcut when none match, which includes every call made while the
    /// integration is inactive.
    /// </summary>
    public static bool TryGetShortcut(string id, out vim.ProjectExternalLinks.Shortcut shortcut)
    {
        foreach (var shortcutItem in GetShortcuts())
        {
            if (id == shortcutItem.path_id)
            {
                shortcut = shortcutItem;
                return true;
            }
        }
        shortcut = null;
        return false;
    }

    public static List<vim.ProjectExternalLinks.Shortcut> GetShortcuts()
    {
        // With the integration off, callers see an empty list even if the project still stores
        // shortcuts.
        if (!RuntimePropertiesShared.Instance.IsBoxIntegrationActive.Value)
        {
            return new List<vim.ProjectExternalLinks.Shortcut>();
        }
        // Falls back to an empty list when no project is loaded or the shortcut list is null.
        return LoadedProject.Instance?.Params.ExternalLinks.box.shortcuts ?? new List<vim.ProjectExternalLinks.Shortcut>();
    }

    public static CdeFileLink? CreateCdeLink(ItemShort fileInfo)
    {
        // A null item yields a null id, which is passed on to CdeHelper as is.
        return CreateCdeLink(fileInfo?.id);
    }

    public static CdeFileLink? CreateCdeLink(string fileId)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileId);
    }

    /// <summary>
    /// Returns null when no CDE link can be built; fileVersion must be non-null because its id is
    /// read without a check.
    /// </summary>
    public static string GetVersionEvvirelGUID(string fileId, FileVersionShort fileVersion)
    {
        var cdeFileLink = CreateCdeLink(fileId);

        if (cdeFileLink.HasValue)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeFileLink.Value, fileVersion.id);
        }

        return null;
    }

    /// <summary>
    /// Works like GetVersionEvvirelGUID, but takes the version from the file's current file_version
    /// and tolerates a null file or version.
    /// </summary>
    public static string GetRevisionID(File fileInfo)
    {
        var cdeFileLink = CreateCdeLink(fileInfo);
        if (cdeFileLink.HasValue)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeFileLink.Value, fileInfo?.file_version?.id);
        }

        return null;
    }

    /// <summary>
    /// Entries are lowercase and have no leading dot; CheckIsThumbnailDownloadable normalises its
    /// input to that form before the lookup.
    /// </summary>
    private static HashSet<string> thumbnailExtensions = new HashSet<string>()
    {
        "ai", "bmp", "dcm", "gif", "eps", "heic", "jpeg", "jpg", "png", "ps", "psd", "svg", "tif", "tiff",
        "dcm", "dicm", "dicom", "svs", "tga", "3g2", "3gp", "avi", "m2v", "m2ts", "m4v", "mkv", "mov", "mp4",
        "mpeg", "mpg", "ogg", "mts", "qt", "ts", "wmv"
    };

    /// <summary>
    /// Example: ".JPG" becomes ".jpg", then "jpg", which is in the set, so the result is true.
    /// "jpg" without a dot is matched as is, and null or empty returns false.
    /// </summary>
    public static bool CheckIsThumbnailDownloadable(string fileExtension)
    {
        if (string.IsNullOrEmpty(fileExtension))
        {
            return false;
        }

        fileExtension = fileExtension.ToLower();
        // The length test keeps a two-character value such as ".a" unchanged, so it is looked up
        // with its dot and not found.
        if (fileExtension.Length > 2 && fileExtension.StartsWith("."))
        {
            fileExtension = fileExtension.Substring(1);
        }

        return thumbnailExtensions.Contains(fileExtension);
    }

    /// <summary>
    /// Puts the thumbnail request behind the loader interface. The handler gets the third value of
    /// the library callback, or null when there is no loaded project or no item.
    /// </summary>
    class ThumbnailDownloaded : loader.ILoader<string>
    {
        private ItemShort shortItem;

        public ThumbnailDownloaded(ItemShort shortItem)
        {
            this.shortItem = shortItem;
        }

        /// <summary>
        /// The project is read when Load runs, not when the loader is created.
        /// </summary>
        void loader.ILoader<string>.Load(Action<string> loadHandler)
        {
            if (LoadedProject.Instance != null && shortItem != null)
            {
                RequestThumbnailDownload(LoadedProject.Instance, shortItem, (proj, res, rps) =>
                {
                    loadHandler?.Invoke(rps);
                }, true);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }
    }

    public static loader.ILoader<string> GetThumbnailLoader(ItemShort shortItem)
    {
        return new ThumbnailDownloaded(shortItem);
    }

    /// <summary>
    /// Chains two requests, file info to find the parent folder and then that folder's contents,
    /// producing a map from each entry id to its ContentModifiedAt date.
    /// </summary>
    public class LoaderDatesInTheSameFolder : loader.ILoader<(ResultInfo result,
        Dictionary<string, DateTime?> contentModifiedDates)>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        void loader.ILoader<(ResultInfo result, Dictionary<string, DateTime?> contentModifiedDates)>.Load(Action<(ResultInfo result, Dictionary<string, DateTime?> contentModifiedDates)> callback)
        {
            var project = LoadedProject.Instance;
            if (project != null)
            {
                RequestFileInfo(project, fileId, (proj, result, fileInfo) => HandleFileInfoAnswer(proj, result, fileInfo, callback), true);
            }
            else
            {
                // With no project loaded, the caller gets RES_NOT_OPENED_PROJECT and a null map,
                // and no request is sent.
                callback?.Invoke((new ResultInfo(Result.RES_NOT_OPENED_PROJECT), null));
            }
        }

        private void HandleFileInfoAnswer(ralveto.Project proj, ResultInfo result, File fileInfo,
            Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            // A missing parent, whether from a failed request or a file without one, ends the
            // chain and forwards the file-info result with a null map.
            var parentId = fileInfo?.parent?.id;
            if (parentId != null)
            {
                // The project is read again because it may have been closed while the first
                // request was pending.
                var project = LoadedProject.Instance;
                if (project != null)
                {
                    RequestFolderInfo(project, parentId, (proj, result, folderInfo) => HandleFolderContentsAnswer(proj, result, folderInfo, callback), true);
                }
                else
                {
                    callback?.Invoke((new ResultInfo(Result.RES_NOT_OPENED_PROJECT), null));
                }
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }

        private void HandleFolderContentsAnswer(ralveto.Project proj, ResultInfo result, Folder folderContents,
            Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            // When the listing has entries, the result is reported as RES_OK with the map built
            // from them; otherwise the folder request's own result is passed on with a null map.
            // Example: entries a and b give {a: a's date, b: b's date}.
            var entries = folderContents?.item_collection?.entries;
            if (entries != null)
            {
                var dates = aux.ListUtil.ConvertToDict(entries, item => item.id, item => item.ContentModifiedAt);
                callback?.Invoke((new ResultInfo(Result.RES_OK), dates));
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }
    }

    /// <summary>
    /// Loads a file's version list. In the tuple, the element named versions carries the ResultInfo
    /// and the one named result carries the VersionCollection, and callers below read them that
    /// way.
    /// </summary>
    public class OldRevisionsLoader : loader.ILoader<(ResultInfo versions, VersionCollection result)>
    {
        private string fileId;
        public OldRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }


        void loader.ILoader<(ResultInfo versions, VersionCollection result)>.Load(Action<(ResultInfo versions, VersionCollection result)> loadHandler)
        {
            var project = LoadedProject.Instance;
            if (project != null)
            {
                RequestFileVersions(project, fileId, (proj, result, data) => RequestFileVersionsCallBack(fileId, proj, result, data, loadHandler), true);
            }
            else
            {
                loadHandler?.Invoke((new ResultInfo(Result.RES_NOT_OPENED_PROJECT), null));
            }
        }

        /// <summary>
        /// Forwards the request result and the collection unchanged as one tuple.
        /// </summary>
        private void RequestFileVersionsCallBack(string fileId, ralveto.Project proj, ResultInfo result, VersionCollection versionCollection,
            Action<(ResultInfo, VersionCollection)> loadHandler)
        {
            loadHandler?.Invoke((result, versionCollection));
        }
    }

    /// <summary>
    /// Loads a file's current info. Only the File reaches the handler, so a failed request and a
    /// missing project both appear as null.
    /// </summary>
    public class FileInfoLoader : loader.ILoader<File>
    {
        private string fileId;

        public FileInfoLoader(string fileId)
        {
            this.fileId = fileId;
        }

        void loader.ILoader<File>.Load(Action<File> loadHandler)
        {
            var project = LoadedProject.Instance;
            if (project != null)
            {
                RequestFileInfo(project, fileId, (proj, result, data) => RequestFileInfoCallBack(proj, result, data, loadHandler), true);
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void RequestFileInfoCallBack(ralveto.Project proj, ResultInfo result, File fileInfo,
            Action<File> loadHandler)
        {
            loadHandler?.Invoke(fileInfo);
        }
    }

    /// <summary>
    /// Answers whether a given version id is still the file's current version by fetching file info
    /// again on every Check.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        private string fileid;
        private string versionId;

        public CheckerIsVersionLast(string fileid, FileVersionShort version) : this(fileid, version.id)
        {
        }

        public CheckerIsVersionLast(string fileid, string versionId)
        {
            this.fileid = fileid;
            this.versionId = versionId;
        }

        void ICheckerIsVersionLast.Check(Action<bool?> callback)
        {
            ((loader.ILoader<File>)new FileInfoLoader(fileid)).Load(fileInfo => HandleAnswer(fileInfo, callback));
        }

        /// <summary>
        /// True only when the fetched file has a version id equal to the stored one. A failed load,
        /// a null version or a different id gives false, so this callback never receives null.
        /// </summary>
        private void HandleAnswer(File fileInfo, Action<bool?> callback)
        {
            var fileVersionId = fileInfo?.file_version?.id;
            callback?.Invoke(fileVersionId != null && fileVersionId == versionId);
        }
    }

    /// <summary>
    /// notlastVersionResult holds the ResultInfo of the version-list request, as the constructor's
    /// versionsResult argument shows.
    /// </summary>
    public struct AllRevisionsData
    {
        public File fileInfo { get; }
        public VersionCollection versionCollection { get; }
        public ResultInfo notlastVersionResult { get; }

        public AllRevisionsData(File fileInfo, ResultInfo versionsResult, VersionCollection versionCollection)
        {
            this.fileInfo = fileInfo;
            this.versionCollection = versionCollection;
            this.notlastVersionResult = versionsResult;
        }
    }

    /// <summary>
    /// Runs FileInfoLoader and then OldRevisionsLoader one after the other and hands both answers
    /// to the handler in one AllRevisionsData.
    /// </summary>
    public class AllRevisionsLoader : loader.ILoader<AllRevisionsData>
    {
        private string fileId;

        public AllRevisionsLoader(string fileId)
        {
            this.fileId = fileId;
        }

        void loader.ILoader<AllRevisionsData>.Load(Action<AllRevisionsData> loadHandler)
        {
            ((loader.ILoader<File>)new FileInfoLoader(fileId)).Load(fileInfo => HandleLastRevisionAnswer(fileInfo, loadHandler));
        }

        /// <summary>
        /// The version request runs even when fileInfo is null; RevisionsHolder decides afterwards
        /// what a null file means.
        /// </summary>
        private void HandleLastRevisionAnswer(File fileInfo, Action<AllRevisionsData> loadHandler)
        {
            ((loader.ILoader<(ResultInfo versions, VersionCollection result)>)new OldRevisionsLoader(fileId)).Load(
                versions => HandleOldVersionsAnswer(fileInfo, versions, loadHandler));
        }

        private void HandleOldVersionsAnswer(File fileInfo, (ResultInfo versions, VersionCollection result) versions,
            Action<AllRevisionsData> loadHandler)
        {
            loadHandler?.Invoke(new AllRevisionsData(fileInfo, versions.versions, versions.result));
        }
    }

    public struct VersionDataForLoadFile
    {
        public ItemShort item { get; }
        public FileVersionShort fileVersion { get; }
        public VersionDataForLoadFile(ItemShort item, FileVersionShort fileVersion)
        {
            this.item = item;
            this.fileVersion = fileVersion;
        }

        /// <summary>
        /// FileLoader reads item.id and fileVersion.id, so callers can check here that both are
        /// present and non-empty.
        /// </summary>
        public bool CheckIfValid()
        {
            return item != null && !string.IsNullOrEmpty(item.id)
                && fileVersion != null && !string.IsNullOrEmpty(fileVersion.id);
        }
    }
    /// <summary>
    /// Each Create call returns a new FileLoader for the same version data.
    /// </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        private VersionDataForLoadFile data;

        public FileLoaderCreator(VersionDataForLoadFile data)
        {
            this.data = data;
        }

        loader.ILoader<loader.ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new FileLoader(data);
        }
    }
    public class FileLoader : loader.ILoader<loader.ICdeFileWithVersionResult>
    {
        private VersionDataForLoadFile data;

        public FileLoader(VersionDataForLoadFile data)
        {
            this.data = data;
        }
        /// <summary>
        /// Converts the three values from the private Load into the CDE result type through
        /// loader.Helper.Convert2CdeResult, keeping the version id and the extra output.
        /// </summary>
        void loader.ILoader<loader.ICdeFileWithVersionResult>.Load(Action<loader.ICdeFileWithVersionResult> loadHandler)
        {
            Load((res, ver, verNum) =>
                loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(loader.Helper.Convert2CdeResult(res), ver, verNum))
            );
        }
        /// <summary>
        /// Downloads the stored version of data.item, so item must be non-null. The sync date comes
        /// from CdeHelper.GetSyncDate applied to the cache entry the library returns, and the third
        /// output is always null here. With no project loaded, an unexpected-error result is sent
        /// with a null version id.
        /// </summary>
        private void Load(Action<loader.AmazonFileResult, string, string> loadHandler)
        {
            var project = LoadedProject.Instance;
            if (project != null)
            {
                RequestFileDownloadInt(project, data.item.id, data.fileVersion,
                    (resPrj, resInfo, resPath, fileExt) =>
                    {
                        var syncDate = CdeHelper.GetSyncDate(fileExt);
                        string additionOutput = null;
                        loadHandler?.Invoke(new loader.AmazonFileResult(resInfo, resPath, syncDate),
                            data.fileVersion?.id, additionOutput);
                    });
            }
            else
            {
                loadHandler?.Invoke(loader.AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// A CDE file pinned either to one version (versionId set) or to the latest version (versionId
    /// null). The loader creator given at construction decides which content is downloaded.
    /// Instances are made only through the TryCreate factories.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        private string fileId;
        private string versionId;

        /// <summary>
        /// versionId is stored and passed to SetVersionID before Init runs.
        /// </summary>
        private CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator,
            string versionId = null)
            : base(name, cdeLink, loaderCreator)
        {
            this.fileId = cdeLink.fileId;
            this.versionId = versionId;
            SetVersionID(this.versionId);
            Init();
        }

        protected override void RequestMaoStateChange(bool mao)
        {
            // Only this file's id is sent; the folder list is null.
            SetMAO(LoadedProject.Instance, null, new List<string> { fileId }, mao);
        }
        protected override bool GetMaoState()
        {
            return IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// Switches this object to the version behind revisionItem by copying values from a newly
        /// built CdeFile. It returns false and changes nothing if the item does not produce a
        /// CdeFile of this class.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            var cdeFile = revisionItem.TryCreateCdeFile() as CdeFile;
            if (cdeFile != null)
            {
                LoadValuesFrom(cdeFile);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the file through the latest-version factory, so versionId becomes null and
        /// later checks treat it as the latest version. If no link can be built, the object is left
        /// unchanged.
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            var cdeFile = TryCreate(name, fileId);
            if (cdeFile != null)
            {
                LoadValuesFrom(cdeFile);
            }
        }

        /// <summary>
        /// Copies the base state first and then the version id, which this class stores itself.
        /// </summary>
        private void LoadValuesFrom(CdeFile otherFile)
        {
            LoadValuesFrom((CdeHelper.FileBase)otherFile);
            this.versionId = otherFile.versionId;
            SetVersionID(this.versionId);
        }

        /// <summary>
        /// A file with no pinned version follows the latest one, so it is reported as last without
        /// any request.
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

        public override RevisionStory.IRevisionsHolder CreateNewRevisionsHolder()
        {
            return new RevisionsHolder(fileId);
        }

        /// <summary>
        /// Gives the same numbering RevisionsHolder uses. A match at index i of the version list
        /// gets Count - i, and no match means the current version, which gets Count + 1. Example:
        /// with 3 listed versions, a match at index 0 gives "3", index 2 gives "1" and no match
        /// gives "4". A missing list gives null.
        /// </summary>
        protected override void LoadVersionLabel(Action<string> handler)
        {
            loader.ILoader<(ResultInfo versions, VersionCollection result)> oldRevLoader = new OldRevisionsLoader(fileId);
            oldRevLoader.Load(res =>
            {
                var versions = res.result;
                if (versions?.entries != null)
                {
                    // Without a pinned version, the id from the base's InitOrLoadedVersionId is
                    // looked up instead.
                    var versionIdToCheck = this.versionId != null ? versionId : InitOrLoadedVersionId;
                    var index = versions.entries.FindIndex(e => e.id == versionIdToCheck);
                    if (index >= 0)
                    {
                        handler(((versions.entries.Count - index)).ToString());
                    }
                    else // Positive case: last version
                    {
                        handler((versions.entries.Count + 1).ToString());
                    }
                }
                else
                {
                    handler(null);
                }
            });
        }

        /// <summary>
        /// Builds a latest-version file; returns null when name or id is null or no CDE link can be
        /// built.
        /// </summary>
        public static CdeFile TryCreate(string name, string fileId)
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

        /// <summary>
        /// Builds a file pinned to data.fileVersion; name, file id and version id must all be
        /// present, or the result is null.
        /// </summary>
        public static CdeFile TryCreate(VersionDataForLoadFile data)
        {
            var name = data.item?.name;
            var fileId = data.item?.id;
            var versionId = data.fileVersion?.id;
            if (name != null && fileId != null && versionId != null)
            {
                var cdeLink = CreateCdeLink(fileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new FileLoaderCreator(data);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, versionId);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a file from a marker's CDE link, pinned to the link's VersionId. A null VersionId
        /// leaves the file treated like a latest-version one.
        /// </summary>
        public static ICdeFile TryCreate(string name, vim.Marker.CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null)
            {
                var cdeLink = CreateCdeLink(vimCdeLink.FileId);
                if (cdeLink.HasValue)
                {
                    ICdeFileLoaderCreator loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                    return new CdeFile(name, cdeLink.Value, loaderCreator, vimCdeLink.VersionId);
                }
            }
            return null;
        }

        /// <summary>
        /// Shows a waiting UI while the file info loads, then opens the gallery at the file's
        /// parent folder.
        /// </summary>
        public override void InnerShowInCdeGallery()
        {
            loader.ILoader<File> loader = new FileInfoLoader(fileId);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_ShowSimpleWaitingUI(loader, HandleFileFolderLoaded);
        }

        private void HandleFileFolderLoaded(File file)
        {
            var folder = file?.parent;
            // If the request gave no parent, the folder cached for this file id in the loaded
            // project is tried; with neither, nothing is shown.
            if (folder == null)
            {
                folder = GetCachedFolderByFileId(LoadedProject.Instance, fileId);
            }
            if (folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        private void ShowInCdeGalleryWithFolder(ItemShort folder)
        {
            // The file id is passed along with the folder, and the last two arguments are null.
            var openData = cde.maingallery.BoxOpenData.GetForFolder(folder, new cde.maingallery.BoxItemId(fileId), null, null);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }
    }

    /// <summary>
    /// One row of the revision list. The first constructor is for a listed version with a given
    /// number, and the second is for the file's current state.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        private ItemShort itemShort;
        private FileVersionShort fileVersion;

        public FileRevision(ItemShort item, FileVersion fileVersion, int versionUILabel)
        {
            this.itemShort = item;
            this.fileVersion = fileVersion;

            // Listed versions use the version's CreatedAt time. modified_by and CreatedAt must be
            // present because both are read without null checks.
            data = new RevisionStory.SheetRowData()
            {
                guid = GetVersionEvvirelGUID(item.id, fileVersion),
                author = fileVersion.modified_by.name,
                cdeLink = GetCde().nn,
                dateTimeUtc = aux.TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(fileVersion.CreatedAt.Value),
                versionLabel = versionUILabel.ToString(),
                isEvvirelRevizion = false,
            };
        }
        /// <summary>
        /// A null versionUILabel shows "-", which RevisionsHolder passes when the version list is
        /// unavailable for partial folders.
        /// </summary>
        public FileRevision(File fileInfo, int? versionUILabel)
        {
            itemShort = fileInfo;
            fileVersion = fileInfo.file_version;

            data = new RevisionStory.SheetRowData()
            {
                guid = GetRevisionID(fileInfo),
                author = fileInfo.modified_by.name,
                cdeLink = GetCde().nn,
                dateTimeUtc = aux.TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(fileInfo.ModifiedAt.Value),
                versionLabel = versionUILabel.HasValue ? (versionUILabel.Value).ToString() : "-",
                isEvvirelRevizion = false,
            };
        }

        /// <summary>
        /// Wraps the item and version as VersionDataForLoadFile, the same data CdeFile.TryCreate
        /// uses for pinned versions, together with the base's sheetRev.
        /// </summary>
        public override NN<IRevisionItem> GetRevisionItem()
        {
            return GeneralHelper.CreateNN<IRevisionItem>(new RevisionStory.BoxRevisionItem(new VersionDataForLoadFile(itemShort, fileVersion), sheetRev)).Value;
        }
    }

    /// <summary>
    /// Holds a file's revisions, loaded at most once through AllRevisionsLoader; OnChanged fires
    /// when that load finishes.
    /// </summary>
    public class RevisionsHolder : RevisionStory.IRevisionsHolder
    {
        public event Action<bool> OnChanged;
        public IEnumerable<RevisionStory.IRevision> GetRevisions() => revisions ?? new List<RevisionStory.IRevision>();

        private List<RevisionStory.IRevision> revisions = new List<RevisionStory.IRevision>();

        private loader.ILoader<AllRevisionsData> loader;
        private bool loadStarted;
        private string fileId;

        public RevisionsHolder(string fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// The loader is created and started only on the first call; later calls log an error and
        /// leave the list unchanged.
        /// </summary>
        public void LoadOnce()
        {
            if (!loadStarted)
            {
                loadStarted = true;
                loader = new AllRevisionsLoader(fileId);
                loader.Load(AnswerHnadler);
            }
            else
            {
                Debug.LogError("Exception: load should be used only once");
            }
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Adds the current file first, then one row per listed version. Example: 3 listed versions
        /// give label 4 to the current file and 3, 2, 1 to the versions in list order. If the
        /// version request failed with RES_NOT_FOR_PARTIAL_FOLDERS and returned no collection, the
        /// current file gets no number. A null file adds nothing, but OnChanged still fires with
        /// true.
        /// </summary>
        private void AnswerHnadler(AllRevisionsData data)
        {
            var fileInfo = data.fileInfo;
            if (fileInfo != null)
            {
                List<FileVersion> entities = data.versionCollection?.entries ?? new List<FileVersion>();

                int? lastVersionNumber = (data.notlastVersionResult.res == Result.RES_NOT_FOR_PARTIAL_FOLDERS && data.versionCollection == null)
                    ? null
                    : entities.Count + 1;
                revisions.Add(new FileRevision(fileInfo, lastVersionNumber));

                int number = 0;
                // number is incremented inside the lambda, so the labels depend on ConvertAll
                // visiting entries in list order.
                revisions.AddRange(entities.ConvertAll((x) => new FileRevision(fileInfo, x, entities.Count - (number++))));
            }

            OnChanged?.Invoke(true);
        }
    }
    #endregion

    /// <summary>
    /// The ICde implementation returned by GetCde; it forwards to the Box library, the login UI,
    /// shared UI assets and the helpers above.
    /// </summary>
    private class Cde : ICde
    {
        string ICde.FailedToDisconnectFormat => StringExtensions.LocalizeString("Integrations.Box.Disconnect.ErrorWithReasonLabelFormat");
        RevisionStory.IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId) => new RevisionsHolder(fileId);
        void ICde.Login(Action<bool> onLoginDone, bool forceReLogin) => aux.SingletonShared<IIntegrationLoginUI>.Instance.LoginToBox(onLoginDone, forceReLogin);
        /// <summary>
        /// The project argument is not passed on; both overloads open the same login.
        /// </summary>
        void ICde.Login(ralveto.Project prj, Action<bool> onLoginDone, bool forceReLogin) => aux.SingletonShared<IIntegrationLoginUI>.Instance.LoginToBox(onLoginDone, forceReLogin);
        /// <summary>
        /// A missing properties instance or flag reads as inactive.
        /// </summary>
        bool ICde.IsIntegrationActive() => RuntimePropertiesShared.Instance?.IsBoxIntegrationActive?.Value == true;
        string ICde.ProviderReadable() => aux.UserText.BoxTitle;
        string ICde.Provider() => "box";
        string ICde.DescriptionReadable() => aux.UserText.BoxDescription;
        /// <summary>
        /// Starts the download with a null version and returns true right away, before the download
        /// finishes. The callback receives the result, the path, the downloaded version id, null
        /// and the cache entry.
        /// </summary>
        bool ICde.RequestFileDownload(ralveto.Project proj, string fileId, Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback)
        {
            amazon.lib.Box.RequestFileDownload(proj, fileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
                callback?.Invoke(resInfo, resPath, version?.id, null, fileExt)
            );
            return true;
        }
        /// <summary>
        /// Reorders the callback values the same way RequestFileDownload does, for a marker's link.
        /// </summary>
        void ICde.RequestLinkDownload(ralveto.Project proj, vim.Marker.CDELink vimCdeLink, Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback)
        {
            amazon.lib.Box.RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
                callback?.Invoke(resInfo, resPath, version?.id, null, fileExt)
            );
        }
        ICdeFile ICde.TryCreateFile(vim.Marker.CDELink vimCdeLink) => CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        ICdeFile ICde.TryCreateFile(string name, string fileId) => CdeFile.TryCreate(name, fileId);
        Texture2D ICde.GetTexture16() => aux.Singleton<SerializedDataHolder>.Instance.boxIcon16;
        Sprite ICde.GetSprite24() => aux.Singleton<SerializedDataHolder>.Instance.boxSprite24;
        Sprite ICde.GetSprite30() => aux.Singleton<SerializedDataHolder>.Instance.boxSprite30;
        Texture2D ICde.GetSheetTexture60() => aux.Singleton<SerializedDataHolder>.Instance.sheetBoxIcon60;
        Sprite ICde.GetGallery2DSprite() => aux.Singleton<SerializedDataHolder>.Instance.Gallery2DBoxIcon32;
        Sprite ICde.GetGallery2DSprite24() => aux.Singleton<SerializedDataHolder>.Instance.Gallery2DBoxIcon24;
        /// <summary>
        /// Appends one open-data entry per shortcut to target without clearing it. Nothing is added
        /// while the integration is inactive, because GetShortcuts is then empty.
        /// </summary>
        void ICde.GetGalleryShortcutOpenDatas(ICollection<cde.maingallery.BaseOpenData> target)
        {
            var boxShortcuts = GetShortcuts();
            foreach (var shortcut in boxShortcuts)
            {
                target.Add(cde.maingallery.BoxOpenData.GetForShortcut(shortcut));
            }
        }

        /// <summary>
        /// Works like GetGalleryShortcutOpenDatas, but builds home-folder item models.
        /// </summary>
        void ICde.GetGalleryHomeFolderShortcuts(ICollection<cde.homefolder.IHomeFolderItemModel> target)
        {
            var boxShortcuts = GetShortcuts();
            foreach (var shortcut in boxShortcuts)
            {
                target.Add(new cde.homefolder.HomeFolderBoxItemModel(shortcut));
            }
        }

        /// <summary>
        /// Unpacks the loader's tuple into the two callback arguments; the argument is a file id
        /// whose parent folder gets listed.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback)
        {
            ((loader.ILoader<(ResultInfo result, Dictionary<string, DateTime?> contentModifiedDates)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => callback?.Invoke(res.Item1, res.Item2));
        }
    }

    /// <summary>
    /// The project is captured before the await so that results arriving after a project change are
    /// dropped. A failed search or a changed project gives an empty sequence.
    /// </summary>
    public static async System.Threading.Tasks.Task<IEnumerable<string>> GetFilesByContentTextAsync(string text)
    {
        var currentProject = LoadedProject.Instance;
        var (project, resultInfo, itemCollection) = await amazon.lib.Box.RequestSearchPdfContentAsync(currentProject, text);
        if (resultInfo.IsOk && project == currentProject)
        {
            // Returns the ids of the matching items, produced lazily by Select.
            return itemCollection.entries.Select(item => item.id);
        }
        return Array.Empty<string>();
    }
}
