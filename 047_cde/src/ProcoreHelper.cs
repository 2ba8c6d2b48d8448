/*
 * Connects a Procore-backed document store to the application's CDE interfaces, and collects
 * Procore helpers for markers, links, item flags and project attachment. Most requests go through
 * the static Procore API against LoadedProject.Instance and report back through callbacks. When no
 * project is loaded, the loaders call their handler with null or an error result and send no
 * request. The loaders chain together: FolderByFileIdLoader runs FileInfoLoader and then
 * FolderInfoLoader on the file's parent id, and LoaderDatesInTheSameFolder goes from file info to
 * the parent or root folder and then to a date dictionary. One lazily created Cde instance is
 * shared through GetCde and used whenever CDE links and revision rows are built.
 */
using amazon.lib;
using static amazon.lib.Procore;
using aux;
using cde;
using cde.util;

using issue;

using loader;

using RevisionStory;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;

using ralveto;
using Project = amazon.lib.Procore.Project;

public static class ProcoreHelper
{
    /// <summary>
    /// Stays null until the first GetCde call; cdeObjNN is assigned in the same step, so both
    /// fields should be read only through GetCde.
    /// </summary>
    private static ICde cdeObj = null;
    private static NN<ICde> cdeObjNN;

    public static ProcoreIssueAttachHelper IssueAttachHelper { get; private set; }

    /// <summary>
    /// A static constructor runs before any static member of the class is first used, so
    /// IssueAttachHelper is already set when it is first read.
    /// </summary>
    static ProcoreHelper()
    {
        IssueAttachHelper = new ProcoreIssueAttachHelper();
    }

    /// <summary>
    /// The first call builds the Cde and stores the `.Value` of the CreateNN result; every later
    /// call returns that stored value without creating anything.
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
    /// Builds the text from CdeHelper, using the shared Cde from GetCde.
    /// </summary>
    public static string NotLoggedInText
    {
        get
        {
            return CdeHelper.GetNotLoggedInText(GetCde());
        }
    }

    /// <summary>
    /// Keeps one FileVersion and gives it to a new FileLoader on every Create call, so each loader
    /// it makes downloads that same version.
    /// </summary>
    public class FileLoaderCreator : ICdeFileLoaderCreator
    {
        private FileVersion data = null;

        public FileLoaderCreator(FileVersion data)
        {
            this.data = data;
        }

        ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create()
        {
            return new ProcoreHelper.FileLoader(data);
        }
    }

    public class FileLoader : ILoader<ICdeFileWithVersionResult>
    {
        private FileVersion data;

        public FileLoader(FileVersion data)
        {
            this.data = data;
        }

        /// <summary>
        /// Turns the private three-argument Load into the interface form:
        /// loader.Helper.Convert2CdeResult converts the Amazon result, which is then wrapped
        /// together with the version id string and the version number string.
        /// </summary>
        void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
        {
            Load((res, str, verNum) => loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(loader.Helper.Convert2CdeResult(res), str, verNum)));
        }

        /// <summary>
        /// Downloads the stored version for the loaded project. The handler gets the result info,
        /// the local path and a sync date taken from the returned file extension, plus the version
        /// id and number as text; number 3 becomes "3" and a null number stays null. With no loaded
        /// project it reports an unexpected-error result with null strings and sends no request.
        /// </summary>
        private void Load(Action<AmazonFileResult, string, string> loadHandler)
        {
            ralveto.Project project = LoadedProject.Instance;

            if (project != null) {
                Procore.RequestFileDownload(project, data,
                    (resPrj, resInfo, resPath, fileExt) =>
                    {
                        DateTime? resDateTime = CdeHelper.GetSyncDate(fileExt);
                        loadHandler?.Invoke(
                            new AmazonFileResult(resInfo, resPath, resDateTime),
                            ProcoreHelper.GetVersionId(data),
                            data.number != null ? data.number.Value.ToString() : null);
                    });
            } else {
                loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
            }
        }
    }

    /// <summary>
    /// Compares a known version id with the file's current last version, fetching the file info
    /// again on each Check.
    /// </summary>
    public class CheckerIsVersionLast : ICheckerIsVersionLast
    {
        private long fileId;
        private long versionId;

        public CheckerIsVersionLast(long fileId, long versionId)
        {
            this.fileId = fileId;
            this.versionId = versionId;
        }

        public void Check(Action<bool?> callback)
        {
            ((ILoader<File>)new FileInfoLoader(fileId)).Load(file => FileInfoCallbackHandler(file, callback));
        }

        /// <summary>
        /// There are three outcomes. With versionId 42 and last version id 42 the result is true,
        /// and with 41 it is false. A null file gives null without a log entry, and a file with no
        /// last version id gives null and logs an error.
        /// </summary>
        private void FileInfoCallbackHandler(File file, Action<bool?> callback)
        {
            bool? isLastVersion = null;
            var lastVersionId = file?.LastVersion?.id;
            if (lastVersionId != null)
            {
                isLastVersion = versionId == lastVersionId.Value;
            }
            else if (file != null)
            {
                Debug.LogError("Exception: Procore FileInfoCallbackHandler callback has no LastVersion file_id");
            }
            callback?.Invoke(isLastVersion);
        }
    }

    /// <summary>
    /// Finds the folder that contains a file, using two requests in a row.
    /// </summary>
    public class FolderByFileIdLoader : ILoader<Folder>
    {
        private long fileId;

        public FolderByFileIdLoader(long fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<Folder>.Load(Action<Folder> loadHandler)
        {
            ((ILoader<File>)new FileInfoLoader(fileId)).Load(file => FileInfoHandler(file, loadHandler));
        }

        /// <summary>
        /// A null file, which also happens when no project is loaded, ends the chain with null.
        /// Otherwise the file's parent_id is passed on, even if it is null.
        /// </summary>
        private void FileInfoHandler(File file, Action<Folder> loadHandler)
        {
            if (file != null)
            {
                ((ILoader<Folder>)new FolderInfoLoader(file.parent_id)).Load(folder => FileFolderHandler(folder, loadHandler));
            }
            else
            {
                loadHandler?.Invoke(null);
            }
        }

        private void FileFolderHandler(Folder folder, Action<Folder> loadHandler)
        {
            if (loadHandler != null)
            {
                loadHandler.Invoke(folder);
            }
        }
    }

    public class FolderInfoLoader : ILoader<Folder>
    {
        private long? folderId;

        /// <summary>
        /// The id may be null and is passed to Procore.RequestFolderRootInfo's sibling
        /// RequestFolderInfo as it is.
        /// </summary>
        public FolderInfoLoader(long? folderId)
        {
            this.folderId = folderId;
        }

        void ILoader<Folder>.Load(Action<Folder> loadHandler)
        {
            ralveto.Project project = LoadedProject.Instance;
            if (project != null) {
                Procore.RequestFolderInfo(project, this.folderId, (p, r, f) => AnswerCallBack(p, r, f, loadHandler));
            } else {
                loadHandler?.Invoke(null);
            }
        }

        /// <summary>
        /// Drops the result info, so the handler cannot tell a failed request from an empty answer;
        /// it only gets the folder, which may be null.
        /// </summary>
        private void AnswerCallBack(ralveto.Project project, ResultInfo result, Folder fileInfo, Action<Folder> loadHandler)
        {
            if (loadHandler != null)
            {
                loadHandler.Invoke(fileInfo);
            }
        }
    }

    public class FileInfoLoader : ILoader<File>
    {
        private long fileId;

        public FileInfoLoader(long fileId)
        {
            this.fileId = fileId;
        }

        void ILoader<File>.Load(Action<File> loadHandler)
        {
            ralveto.Project project = LoadedProject.Instance;
            if (project != null) {
                Procore.RequestFileInfo(project, fileId, (p, r, f) => AnswerCallBack(p, r, f, loadHandler));
            } else {
                loadHandler?.Invoke(null);
            }
        }

        /// <summary>
        /// Drops the result info here as well; the handler gets only the file, which may be null.
        /// </summary>
        private void AnswerCallBack(ralveto.Project project, ResultInfo result, File fileInfo, Action<File> loadHandler)
        {
            if (loadHandler != null)
            {
                loadHandler.Invoke(fileInfo);
            }
        }
    }

    /// <summary>
    /// Procore's ICde implementation. It holds no state; each member reads shared assets, localized
    /// text, project settings or the static Procore API.
    /// </summary>
    public class Cde : ICde
    {
        string ICde.FailedToDisconnectFormat
        {
            get { return "Integrations.Procore.Disconnect.ErrorWithReasonLabelFormat".LocalizeString(); }
        }

        /// <summary>
        /// File ids arrive as text. An id that does not parse as a long, such as "abc", gives null
        /// instead of a holder.
        /// </summary>
        IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId)
        {
            if (long.TryParse(fileId, out long id))
            {
                return new ProcoreHelper.RevisionsHolder(id);
            }
            return null;
        }

        /// <summary>
        /// Both Login overloads hand off to the shared login UI with the same arguments; this one
        /// does not use a project.
        /// </summary>
        void ICde.Login(Action<bool> onLoginDone, bool forceReLogin)
        {
            aux.SingletonShared<IIntegrationLoginUI>.Instance.LoginToProcore(onLoginDone, forceReLogin);
        }

        void ICde.Login(ralveto.Project prj, Action<bool> onLoginDone, bool forceReLogin)
        {
            // The project argument is not used.
            aux.SingletonShared<IIntegrationLoginUI>.Instance.LoginToProcore(onLoginDone, forceReLogin);
        }

        bool ICde.IsIntegrationActive()
        {
            return ProcoreHelper.IsCDEIntegrationActive;
        }

        string ICde.ProviderReadable()
        {
            return UserText.ProcoreTitle;
        }

        string ICde.Provider()
        {
            return "procore";
        }

        string ICde.DescriptionReadable()
        {
            return UserText.ProcoreDescription;
        }

        /// <summary>
        /// Returns false and sends nothing when fileId does not parse. Otherwise it starts a
        /// download with a null version and returns true, which only means the request was sent.
        /// The callback gets the version id and number as strings taken from the version that comes
        /// back.
        /// </summary>
        bool ICde.RequestFileDownload(ralveto.Project proj, string fileId, Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback)
        {
            if (long.TryParse(fileId, out long id))
            {
                Procore.RequestFileDownload(proj, id, null,
                    (resProj, resInfo, resPath, file, version, fileExt) => {
                        callback?.Invoke(resInfo, resPath, ProcoreHelper.GetVersionId(version), ProcoreHelper.GetVersionLabel(version), fileExt);
                    });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works like RequestFileDownload but starts from a marker link, so there is no parse step
        /// and no return value.
        /// </summary>
        void ICde.RequestLinkDownload(ralveto.Project proj, vim.Marker.CDELink vimCdeLink, Action<ResultInfo, string, string, string, ralveto.Project.CDEsCache.FileExt> callback)
        {
            Procore.RequestLinkDownload(proj,
                vimCdeLink,
                (resProj, resInfo, resPath, file, version, fileExt) => {
                    callback?.Invoke(resInfo, resPath, ProcoreHelper.GetVersionId(version), ProcoreHelper.GetVersionLabel(version), fileExt);
                });
        }

        ICdeFile ICde.TryCreateFile(vim.Marker.CDELink vimCdeLink)
        {
            // vimCdeLink.Name is read before CdeFile.TryCreate checks the link for null, so a null
            // link fails here.
            return CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
        }

        ICdeFile ICde.TryCreateFile(string name, string fileId)
        {
            if (long.TryParse(fileId, out long id))
            {
                return CdeFile.TryCreate(name, id);
            }
            return null;
        }

        Texture2D ICde.GetTexture16()
        {
            return SerializedDataHolder.Instance.procoreIcon16;
        }

        Sprite ICde.GetSprite24()
        {
            return SerializedDataHolder.Instance.procoreSprite24;
        }

        Sprite ICde.GetSprite30()
        {
            return SerializedDataHolder.Instance.procoreSprite30;
        }

        Texture2D ICde.GetSheetTexture60()
        {
            return SerializedDataHolder.Instance.sheetProcoreIcon60;
        }

        Sprite ICde.GetGallery2DSprite()
        {
            return SerializedDataHolder.Instance.Gallery2DProcoreIcon32;
        }

        Sprite ICde.GetGallery2DSprite24()
        {
            return SerializedDataHolder.Instance.Gallery2DProcoreIcon24;
        }

        void ICde.GetGalleryShortcutOpenDatas(ICollection<cde.maingallery.BaseOpenData> target)
        {
            // Adds the shortcut only when document integration is on for the loaded project;
            // otherwise target is left unchanged.
            if (ProcoreHelper.IsCDEIntegrationActive)
            {
                target.Add(cde.maingallery.ProcoreOpenData.GetForShortcut(null));
            }
        }

        void ICde.GetGalleryHomeFolderShortcuts(ICollection<cde.homefolder.IHomeFolderItemModel> target)
        {
            // The home-folder item is labelled with the Procore project title, which is empty when
            // the integration flag is off.
            if (ProcoreHelper.IsCDEIntegrationActive)
            {
                target.Add(new cde.homefolder.HomeFolderProcoreItemModel(ProcoreHelper.ProcoreProjectTitle));
            }
        }

        /// <summary>
        /// Runs LoaderDatesInTheSameFolder and splits its tuple result into the callback's two
        /// arguments.
        /// </summary>
        public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback)
        {
            ((ILoader<(ResultInfo, Dictionary<string, DateTime?>)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => callback?.Invoke(res.Item1, res.Item2));
        }
    }

    /// <summary>
    /// Maps every file in the same folder as the given file to the creation time of that file's
    /// last version.
    /// </summary>
    public class LoaderDatesInTheSameFolder : ILoader<(ResultInfo, Dictionary<string, DateTime?>)>
    {
        private string fileId;

        public LoaderDatesInTheSameFolder(string fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// A missing project and an id that does not parse give the same outcome:
        /// CdeFileIdWrongFormat with a null dictionary.
        /// </summary>
        void ILoader<(ResultInfo, Dictionary<string, DateTime?>)>.Load(Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            ralveto.Project project = LoadedProject.Instance;
            if (project != null && long.TryParse(fileId, out long id))
            {
                Procore.RequestFileInfo(project, id, (p, r, d) => HandleFileInfoAnswer(p, r, d, callback));
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.CdeFileIdWrongFormat), null));
            }
        }

        /// <summary>
        /// Reads the loaded project again at answer time instead of using proj; if none is loaded
        /// now, it reports CdeFileIdWrongFormat. A file with no parent_id is looked up in the root
        /// folder.
        /// </summary>
        private void HandleFileInfoAnswer(ralveto.Project proj, ResultInfo result, File fileInfo, Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            ralveto.Project project = LoadedProject.Instance;
            if (project != null)
            {
                if (fileInfo != null)
                {
                    if (fileInfo?.parent_id != null)
                    {
                        Procore.RequestFolderInfo(project, fileInfo.parent_id.Value, (p, r, folder) => HandleFolderContentsAnswer(p, r, folder, callback));
                    }
                    else
                    {
                        Procore.RequestFolderRootInfo(project, (p, r, folder) => HandleFolderContentsAnswer(p, r, folder, callback));
                    }
                }
                else
                {
                    // With no file info, the request's own result is passed on with a null
                    // dictionary.
                    callback?.Invoke((result, null));
                }
            }
            else
            {
                callback?.Invoke((new ResultInfo(Result.CdeFileIdWrongFormat), null));
            }
        }

        /// <summary>
        /// Files with a null id are left out. Keys are the ids as text and values are the last
        /// version's CreatedAt, or null when a file has no last version; files 5 and 7 give the
        /// keys "5" and "7". A missing folder or file list passes on the incoming result with a
        /// null dictionary.
        /// </summary>
        private void HandleFolderContentsAnswer(ralveto.Project proj, ResultInfo result, Folder folderContents, Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
        {
            if (folderContents?.files != null)
            {
                var modifedDates = folderContents.files.Where(item => item.id != null).ConvertToDict(item => item.id.Value.ToString(), item => item.LastVersion?.CreatedAt);
                callback?.Invoke((new ResultInfo(), modifedDates));
            }
            else
            {
                callback?.Invoke((result, null));
            }
        }
    }

    /// <summary>
    /// Turns one Procore FileVersion into a revision row for the revision history.
    /// </summary>
    public class FileRevision : CdeHelper.FileRevision
    {
        private FileVersion fileVersion;

        /// <summary>
        /// fileVersion and its created_by are used directly, so neither may be null. A given
        /// versionLabel is turned into text (3 becomes "3"); without one, the version's id string
        /// is used. The creation time goes through TypeHelperShared's unspecified-to-UTC
        /// conversion.
        /// </summary>
        public FileRevision(FileVersion fileVersion, int? versionLabel = null)
        {
            this.fileVersion = fileVersion;
            data = new SheetRowData()
            {
                guid = GetVersionEvvirelGUID(fileVersion),
                author = fileVersion.created_by.name,
                cdeLink = ProcoreHelper.GetCde().nn,
                dateTimeUtc = aux.TypeHelperShared.ConvertUnspecifiedUtc_To_Utc(fileVersion.CreatedAt),
                versionLabel = versionLabel != null ? versionLabel.Value.ToString() : GetVersionId(fileVersion),
                isEvvirelRevizion = false
            };
        }

        /// <summary>
        /// Each call wraps a new ProcoreRevisionItem made from the stored version and sheetRev.
        /// </summary>
        public override NN<IRevisionItem> GetRevisionItem()
        {
            return GeneralHelper.CreateNN<IRevisionItem>(new RevisionStory.ProcoreRevisionItem(fileVersion, sheetRev)).Value;
        }
    }

    /// <summary>
    /// Loads a file's revision list one time and reports through OnChanged when it is ready.
    /// </summary>
    public class RevisionsHolder : IRevisionsHolder
    {
        private List<IRevision> revisions;
        private bool loadStarted = false;
        private long fileId;

        public event Action<bool> OnChanged;

        public RevisionsHolder(long fileId)
        {
            this.fileId = fileId;
        }

        /// <summary>
        /// loadStarted is set before the request goes out, so a second call is refused even while
        /// the first request is still running; it only logs an error.
        /// </summary>
        public void LoadOnce()
        {
            if (loadStarted == false)
            {
                loadStarted = true;
                ILoader<File> loader = new ProcoreHelper.FileInfoLoader(fileId);
                loader.Load(AnswerCallBack);
            }
            else
            {
                Debug.LogError("Exception: load should be used only once");
            }
        }

        /// <summary>
        /// Labels count down from the number of versions to 1 in list order, so the first entry in
        /// file_versions gets the highest label: three versions get 3, 2 and 1. A null file gives
        /// an empty list, and OnChanged(true) still fires.
        /// </summary>
        private void AnswerCallBack(File fileInfo)
        {
            var versions = fileInfo?.file_versions ?? new List<FileVersion>();
            int count = versions.Count;
            revisions = new List<IRevision>();
            for (int i = 0; i < count; i++)
            {
                revisions.Add(new ProcoreHelper.FileRevision(versions[i], count - i));
            }

            OnChanged?.Invoke(true);
        }

        /// <summary>
        /// Until the answer arrives, each call returns a new empty list, so the result is never
        /// null.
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
    /// A Procore file in the CDE layer, identified by its file id and an optional version id. With
    /// no version id, CreateVersionIsLastChecker treats the file as the last version.
    /// </summary>
    public class CdeFile : CdeHelper.FileBase
    {
        private long fileId;
        private long? versionId;

        /// <summary>
        /// Private, so instances come only from the TryCreate overloads. The base class gets a CDE
        /// link built from fileId, and the version id goes to the base through SetVersionID before
        /// Init runs.
        /// </summary>
        private CdeFile(string name, long fileId, ICdeFileLoaderCreator loaderCreator, long? versionId = null) : base(name, ProcoreHelper.CreateCdeLink(fileId), loaderCreator)
        {
            this.fileId = fileId;
            this.versionId = versionId;
            RefreshProcoreHistoryId(this.versionId);
            Init();
        }

        /// <summary>
        /// Sets the MAO state for this one file only; the folder list argument is null.
        /// </summary>
        protected override void RequestMaoStateChange(bool mao)
        {
            Procore.SetMAO(LoadedProject.Instance, null, new List<long?>() { fileId }, mao);
        }

        protected override bool GetMaoState()
        {
            return Procore.IsFileMAO(LoadedProject.Instance, fileId);
        }

        /// <summary>
        /// A null version clears the base version id; version 42 sets it to "42".
        /// </summary>
        private void RefreshProcoreHistoryId(long? version)
        {
            string strVersion = null;
            if (version.HasValue)
            {
                strVersion = version.Value.ToString();
            }
            SetVersionID(strVersion);
        }

        /// <summary>
        /// Copies state from the CdeFile that the revision item creates. If that file is of another
        /// type or no wrapper results, it returns false and leaves this file unchanged.
        /// </summary>
        protected override bool InnerSelectVersion(IRevisionItem revisionItem)
        {
            var otherFile = revisionItem.TryCreateCdeFile() as CdeFile;
            var otherFileNN = GeneralHelper.CreateNN(otherFile);
            if (otherFileNN != null)
            {
                LoadValuesFrom(otherFileNN.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new latest-version file with the same name and id and copies from it, which
        /// resets versionId to null.
        /// </summary>
        protected override void InnerSelectLastVersion()
        {
            var file = TryCreate(name, fileId);
            var fileNN = GeneralHelper.CreateNN(file);
            if (fileNN != null)
            {
                LoadValuesFrom(fileNN.Value);
            }
        }

        /// <summary>
        /// First calls the other LoadValuesFrom overload, then takes the other file's version id
        /// and pushes it to the base as text.
        /// </summary>
        private void LoadValuesFrom(NN<CdeFile> otherFile)
        {
            LoadValuesFrom(otherFile.nn);
            versionId = otherFile.nn.versionId;
            RefreshProcoreHistoryId(versionId);
        }

        /// <summary>
        /// With a version id, the check asks the server. Without one, it returns IsLastVersion_TRUE
        /// and makes no request.
        /// </summary>
        public override ICheckerIsVersionLast CreateVersionIsLastChecker()
        {
            if (versionId != null)
            {
                return new CheckerIsVersionLast(fileId, versionId.Value);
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
        /// Shows the platform's waiting UI while the file's folder loads, then continues in
        /// HandleFileFolderLoaded.
        /// </summary>
        public override void InnerShowInCdeGallery()
        {
            var loader = new FolderByFileIdLoader(fileId);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDE_ShowSimpleWaitingUI<Folder>(loader, HandleFileFolderLoaded, null);
        }

        /// <summary>
        /// If loading gives no folder, it uses the cached folder for the file id. If that is also
        /// null, nothing is shown.
        /// </summary>
        private void HandleFileFolderLoaded(Folder folder)
        {
            if (folder == null)
            {
                folder = Procore.GetCachedFolderByFileId(LoadedProject.Instance, fileId);
            }

            if (folder != null)
            {
                ShowInCdeGalleryWithFolder(folder);
            }
        }

        private void ShowInCdeGalleryWithFolder(Folder folder)
        {
            // Opens the main gallery at the folder, with this file's id given as the item to
            // target.
            var openData = cde.maingallery.ProcoreOpenData.GetForFolder(folder,
                new cde.maingallery.ProcoreItemId(fileId), null, null, false);
            aux.SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(openData);
        }

        /// <summary>
        /// Needs the version, its file_id and its id. The name comes from the Name extension, and
        /// the loader creator downloads exactly this version.
        /// </summary>
        public static ProcoreHelper.CdeFile TryCreate(FileVersion fileVersion)
        {
            if (fileVersion != null && fileVersion.file_id != null && fileVersion.id != null)
            {
                return new CdeFile(Name(fileVersion), fileVersion.file_id.Value, new FileLoaderCreator(fileVersion), fileVersion.id.Value);
            }
            return null;
        }

        /// <summary>
        /// A null fileId gives no CDE link and so returns null, which means fileId.Value is read
        /// only when fileId has a value. The loader fetches the latest version.
        /// </summary>
        public static CdeFile TryCreate(string name, long? fileId)
        {
            if (name != null)
            {
                var cdeLink = ProcoreHelper.CreateCdeLink(fileId);
                if (cdeLink.HasValue)
                {
                    return new CdeFile(name, fileId.Value, new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value));
                }
            }
            return null;
        }

        /// <summary>
        /// The version id is optional. A VersionId that does not parse leaves it null, so FileId
        /// "12" with VersionId "x" gives file 12 with no version id. A FileId that does not parse
        /// returns null.
        /// </summary>
        public static ICdeFile TryCreate(string name, vim.Marker.CDELink vimCdeLink)
        {
            if (name != null && vimCdeLink != null && long.TryParse(vimCdeLink.FileId, out long fileId))
            {
                var loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
                long? versionId = null;
                if (long.TryParse(vimCdeLink.VersionId, out long tempId))
                {
                    versionId = tempId;
                }
                return new CdeFile(name, fileId, loaderCreator, versionId);
            }
            return null;
        }
    }

    public static string Name(this FileVersion version)
    {
        // Returns an empty string when the version, its stored file or its filename is missing, so
        // the result is never null.
        return version?.prostore_file?.filename ?? "";
    }

    public static bool IsProcore(this vim.Marker marker)
    {
        return marker.procore != null;
    }

    public static bool IsProcoreRFI(this vim.Marker marker)
    {
        // A Procore marker counts as an RFI when its type is "rfi", null or empty.
        return marker.IsProcore() && (marker.procore.type == "rfi" || string.IsNullOrEmpty(marker.procore.type));
    }

    public static bool IsDraftRFI(this vim.Marker marker)
    {
        return marker.IsProcoreRFI() && marker.procore.RFIDraft;
    }

    public static string GetRFIUrl(this vim.Marker marker)
    {
        // Non-RFI markers give an empty string; an RFI's link is returned as stored and may be
        // null.
        if (!marker.IsProcoreRFI())
        {
            return string.Empty;
        }

        return marker.procore.RFILink;
    }

    public static ProcoreStatus GetProcoreStatus(this vim.Marker marker)
    {
        return ProcoreStatus.TryCreate(marker.procore);
    }

    public static string GetRFITitle(this vim.Marker marker)
    {
        if (!marker.IsProcoreRFI())
        {
            return string.Empty;
        }

        // A draft, or an RFI with no number, uses the Draft format with only the subject. Number
        // "7" with subject "Beam clash" fills the Numbered format with both values.
        if (marker.IsDraftRFI() || string.IsNullOrEmpty(marker.procore.RFINumber))
        {
            return "IssueTracker.Info.RfiTitle.Draft".LocalizeString().FormatString(marker.procore.RFISubject);
        }

        return "IssueTracker.Info.RfiTitle.Numbered".LocalizeString().FormatString(marker.procore.RFINumber, marker.procore.RFISubject);
    }

    public static bool HasRightsToAttachIssueToProcore(this vim.Marker marker)
    {
        return MarkersHelperShared.IsEnabled(vim.Marker.OP.AttachToProcore, marker);
    }

    public static bool HasRightsToDetachIssueFromProcore(this vim.Marker marker)
    {
        return MarkersHelperShared.IsEnabled(vim.Marker.OP.DetachFromProcore, marker);
    }

    public static string ProcoreOrganizationTitle
    {
        get
        {
            // Reads the runtime flag's Value directly. When the flag is off the result is empty;
            // when no project is loaded, the ?. makes it null.
            if (!RuntimePropertiesShared.Instance.IsProcoreIntegrationActive.Value)
            {
                return string.Empty;
            }

            return LoadedProject.Instance?.Params.ExternalLinks.procore.externalCompanyName;
        }
    }

    public static string ProcoreProjectTitle
    {
        get
        {
            if (!RuntimePropertiesShared.Instance.IsProcoreIntegrationActive.Value)
            {
                return string.Empty;
            }

            return LoadedProject.Instance?.Params.ExternalLinks.procore.externalProjectName;
        }
    }

    /// <summary>
    /// Needs both a CDE link from the file id and a file name; if either is missing it logs an
    /// error and returns default, which is null for this nullable type. The last version's URL may
    /// be null.
    /// </summary>
    public static VimCdeLinkData? CreateMarkerCDELink(File file)
    {
        var cdeLink = CreateCdeLink(file?.id);
        if (cdeLink.HasValue && file?.name != null)
        {
            return new VimCdeLinkData(file.name, cdeLink.Value, file?.LastVersion?.url);
        }

        Debug.LogError("Exception: could not create procore marker cde link");
        return default;
    }

    public static CdeFileLink? CreateCdeLink(FileVersion version)
    {
        return CreateCdeLink(version?.file_id);
    }

    public static CdeFileLink? CreateCdeLink(long? fileId)
    {
        if (fileId != null)
        {
            return CreateCdeLink(fileId.Value);
        }
        return null;
    }

    /// <summary>
    /// The non-nullable overload. It builds the link from the shared Cde and the id written as
    /// decimal text, and takes the Value of CdeHelper's result.
    /// </summary>
    public static CdeFileLink CreateCdeLink(long fileId)
    {
        return CdeHelper.CreateCdeLink(GetCde(), fileId.ToString()).Value;
    }

    /// <summary>
    /// Returns null when the version or its file_id is missing. Otherwise it combines the file's
    /// link with the version id string, which is null if the version has no id.
    /// </summary>
    public static string GetVersionEvvirelGUID(FileVersion fileVersion)
    {
        var cdeLink = CreateCdeLink(fileVersion);
        if (cdeLink != null)
        {
            return CdeHelper.GetVersionEvvirelGUID(cdeLink.Value, GetVersionId(fileVersion));
        }

        return null;
    }

    /// <summary>
    /// Uses the version's own id, not file_id; the result is null when either the version or its id
    /// is missing.
    /// </summary>
    public static string GetVersionId(FileVersion version)
    {
        if (version != null)
        {
            if (version.id != null)
            {
                return version.id.Value.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the version's sequence number rather than its id; for example, number 4 gives "4".
    /// </summary>
    public static string GetVersionLabel(FileVersion version)
    {
        if (version == null)
        {
            return null;
        }

        var number = version.number;
        if (number == null)
        {
            return null;
        }

        return number.Value.ToString();
    }

    public static CDEItemFlags GetFolderFlags(Folder folder)
    {
        // folder must not be null, because its id is read directly.
        if (!Procore.IsFolderMAO(LoadedProject.Instance, folder.id))
        {
            return CDEItemFlags.NONE;
        }

        return CDEItemFlags.AvailableOffline;
    }

    public static CDEItemFlags GetFileFlags(File file)
    {
        ralveto.Project project = LoadedProject.Instance;

        CDEItemFlags flags = CDEItemFlags.NONE;

        // file must not be null. A missing last version or file_id leaves the sheet flag unset.
        if (Procore.IsFileMAO(project, file.id))
        {
            flags |= CDEItemFlags.AvailableOffline;
        }

        var version = file.LastVersion;
        var cdeLink = CreateCdeLink(version);
        // The sheet flag depends on the last version's file_id having a CDE link that SheetsHelper
        // reports as connected to a sheet.
        if (cdeLink.HasValue && SheetsHelper.IsConnectedToSheet(cdeLink.Value))
        {
            flags |= CDEItemFlags.Has2DSheet;
        }

        return flags;
    }

    /// <summary>
    /// The two module choices become one connection value. If neither is chosen, the callback gets
    /// AttachAttemptWithoutConnections and no request is sent.
    /// </summary>
    public static void RequestAttachProject(Company company, Project project, bool issueIntegration, bool cdeIntegration, Action<ResultInfo> callback)
    {
        var connectionsEnum = GetConnectionsEnum(issueIntegration, cdeIntegration);

        if (connectionsEnum.HasValue)
        {
            Procore.RequestAttachCurrentProjectToProcore(company, project, connectionsEnum.Value, callback);
        }
        else
        {
            callback?.Invoke(new ResultInfo(Result.AttachAttemptWithoutConnections, "At least one Procore module must be selected", null));
        }
    }

    public static void RequestChangeIntegrations(bool issueIntegration, bool cdeIntegration, Action<ResultInfo> callback)
    {
        var connectionsEnum = GetConnectionsEnum(issueIntegration, cdeIntegration);

        // Unlike attaching, clearing both modules here detaches the project instead of reporting
        // an error.
        if (connectionsEnum.HasValue)
        {
            Procore.RequestChangeCurrentProjectToProcore(connectionsEnum.Value, callback);
        }
        else
        {
            RequestDetachProject(callback);
        }
    }

    public static void RequestRootFolder(Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        Procore.RequestFolderRootInfo(LoadedProject.Instance, callback);
    }

    public static void RequestFolder(long? folderId, Action<ralveto.Project, ResultInfo, Folder> callback)
    {
        Procore.RequestFolderInfo(LoadedProject.Instance, folderId, callback);
    }

    public static void SetCDEItemsAvailableOffline(List<long?> folderIds, List<long?> fileIds, bool isAvailableOffline)
    {
        Procore.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
    }

    /// <summary>
    /// Both modules map to CoordinationIssuesAndDocuments, one module maps to its own value, and
    /// none maps to null.
    /// </summary>
    private static EnableConnectionsEnum? GetConnectionsEnum(bool issueIntegration, bool cdeIntegration)
    {
        if (issueIntegration && cdeIntegration)
        {
            return EnableConnectionsEnum.CoordinationIssuesAndDocuments;
        }
        else if (issueIntegration)
        {
            return EnableConnectionsEnum.CoordinationIssues;
        }
        else if (cdeIntegration)
        {
            return EnableConnectionsEnum.Documents;
        }
        else
        {
            return null;
        }
    }

    public static void RequestDetachProject(Action<ResultInfo> callback)
    {
        Procore.RequestDetachCurrentProjectToProcore(callback);
    }

    public static void RequestOrganizations(Action<ResultInfo, List<Company>> callback)
    {
        Procore.RequestCompanies(callback);
    }

    /// <summary>
    /// Being async void, it cannot be awaited; the result comes only through the callback. It
    /// fetches 100 per page starting at page 1 and stops at the first failure or the first short
    /// page. For 250 projects that is pages of 100, 100 and 50, with 250 results; for exactly 200,
    /// a third request returns 0 and ends the loop. After a failure, projects from earlier pages
    /// are still passed along with the failing result.
    /// </summary>
    public static async void RequestProjects(Company organization, Action<ResultInfo, List<Project>> callback)
    {
        List<Project> resultProjects = new List<Project>();
        ResultInfo resultInfo = ResultInfo.Ok;
        int elementsPerPage = 100;
        int currentPage = 1;

        while (true)
        {
            (ResultInfo pageResultInfo, List<Project> projects) = await RequestProjectsAsync(organization, currentPage, elementsPerPage);
            if (!pageResultInfo.IsOk)
            {
                resultInfo = pageResultInfo;
                break;
            }

            resultProjects.AddRange(projects);
            currentPage++;

            if (projects.Count < elementsPerPage)
            {
                break;
            }
        }

        callback?.Invoke(resultInfo, resultProjects);
    }

    /// <summary>
    /// Turns the callback API into a task. The callback completes the task, and an exception thrown
    /// synchronously by Procore.RequestProjects faults the task instead of escaping.
    /// </summary>
    private static Task<(ResultInfo, List<Project>)> RequestProjectsAsync(Company organization, int page, int elementsPerPage)
    {
        var completionSource = new TaskCompletionSource<(ResultInfo, List<Project>)>();

        try
        {
            Procore.RequestProjects(organization, (resultInfo, projects) => completionSource.SetResult((resultInfo, projects)), page, elementsPerPage);
        }
        catch (Exception exc)
        {
            completionSource.SetException(exc);
        }

        return completionSource.Task;
    }

    public static bool IsRFIIntegrationActive
    {
        get
        {
            // Reads the enable flag only after ProcoreNotNull has confirmed the project,
            // ExternalLinks and the procore entry exist.
            return ProcoreNotNull && LoadedProject.Instance.Params.ExternalLinks.procore.EnableCoordinationIssues;
        }
    }

    public static bool IsCDEIntegrationActive
    {
        get
        {
            return ProcoreNotNull && LoadedProject.Instance.Params.ExternalLinks.procore.EnableDocuments;
        }
    }

    /// <summary>
    /// Checks the chain from the loaded project through ExternalLinks to its procore entry; Params
    /// itself is read without a null check.
    /// </summary>
    private static bool ProcoreNotNull
    {
        get
        {
            return LoadedProject.Instance != null && LoadedProject.Instance.Params.ExternalLinks != null && LoadedProject.Instance.Params.ExternalLinks.procore != null;
        }
    }
}
