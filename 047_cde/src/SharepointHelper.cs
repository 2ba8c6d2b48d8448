/*
 * Helpers that connect the SharePoint document service to the app's generic
 * common-data-environment layer. Static methods forward requests to the shared SharePoint instance
 * for the currently loaded project, and filter or reshape the answers: libraries are narrowed to
 * the project's shortcuts, and search ids are normalised. Nested loader classes chain asynchronous
 * callbacks, for example from file info to parent folder to folder info, and hand the last result
 * to a single handler. A lazily created Cde adapter implements ICde so shared code can open,
 * download and version SharePoint files. CdeFile and FileRevision wrap files and their versions
 * for the gallery and revision-history views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using aux;
using amazon.lib;
using amazon.lib.CDE;
using cde.maingallery;
using cde.homefolder;
using cde.util;
using loader;
using RevisionStory;
using integration.sharepoint;
using CDEBase = amazon.lib.CDE.CDEBase;
using SharePoint = amazon.lib.CDE.SharePoint;
using vim;
using ralveto;

public static class SharepointHelper
{
  /// <summary>
  /// Lazily created by GetCde and kept for the process lifetime, so every caller shares one adapter
  /// and its non-null wrapper.
  /// </summary>
  private static ICde cdeObj;
  private static NN<ICde> cdeObjNN;
  public const string ItemTypeFolder = "SP.Folder";
  private static SharePoint sharePoint => SharePoint.Instance;
  /// <summary>
  /// The adapter and its wrapper are created together on the first call, so later calls return the
  /// same wrapper without checking it again.
  /// </summary>
  public static NN<ICde> GetCde()
  {
    if (cdeObj == null)
    {
      cdeObj = new Cde();
      cdeObjNN = GeneralHelper.CreateNN<ICde>(cdeObj).Value;
    }
    return cdeObjNN;
  }

  public static string NotLoggedInText => CdeHelper.GetNotLoggedInText(SharepointHelper.GetCde());

  public static IEnterSharepointURLScreen enterUrlScreen => SingletonShared<IEnterSharepointURLScreen>.Instance;
  public static IConnectSharepointLibrariesScreen connectLibrariesScreen => SingletonShared<IConnectSharepointLibrariesScreen>.Instance;

  /// <summary>
  /// A folder is recognised only by an exact match of the item's metadata type with ItemTypeFolder;
  /// any other type counts as a file.
  /// </summary>
  public static System.Boolean CheckIsFolder(SharePoint.Item item) => item.__metadata.type == ItemTypeFolder;

  /// <summary>
  /// Builds the badge flags for a browser item; the offline check and the sheet check add their
  /// bits independently.
  /// </summary>
  public static CDEItemFlags GetItemFlags(SharePoint.Item item)
  {
    Project currentProject = LoadedProject.Instance;
    bool isFolder = CheckIsFolder(item);
    CDEItemFlags result = CDEItemFlags.NONE;
    // && binds tighter than ||, so folders are checked with the folder offline test and files with
    // the file offline test, never both.
    if (isFolder && sharePoint.IsFolderMAO(currentProject, item.id) || !isFolder && sharePoint.IsFileMAO(currentProject, item.id))
    {
      result |= CDEItemFlags.AvailableOffline;
    }

    // Only files can carry a 2D sheet. The link is dereferenced with .Value, so a file whose link
    // cannot be created does not reach the sheet lookup.
    if (!isFolder)
    {
      if (SheetsHelper.IsConnectedToSheet(CreateCdeLink(item).Value))
      {
        result |= CDEItemFlags.Has2DSheet;
      }
    }

    return result;
  }

  /// <summary>
  /// Wraps an item in marker link data, using the item name as the label; returns null and logs an
  /// error when no link can be built.
  /// </summary>
  public static issue.VimCdeLinkData? CreateMarkerCdeLink(SharePoint.Item item)
  {
    CdeFileLink? cdeLink = CreateCdeLink(item);
    if (cdeLink != null)
    {
      return new issue.VimCdeLinkData(item.Name, cdeLink.Value, null);
    }

    Debug.LogError("Exception: could not create marker box cde link: ");
    return null;
  }

  /// <summary>
  /// Unwraps the folder answer to its folder, passing null to the callback when the answer itself
  /// is null, while the result info is still forwarded.
  /// </summary>
  public static void RequestFolder(string folderId, Action<Project, ResultInfo, SharePoint.SPFolder> callback, bool expandParentFolder = true)
  {
    sharePoint.RequestFolderInfo(LoadedProject.Instance, folderId, (p, r, a) => callback?.Invoke(p, r, a != null ? a.folder : null), true, false, expandParentFolder);
  }

  public static void RequestFolder(string folderId, Action<Project, ResultInfo, SharePoint.AnswerFolderInfo> callback, bool expandParentFolder = true)
  {
    sharePoint.RequestFolderInfo(LoadedProject.Instance, folderId, callback, true, false, expandParentFolder);
  }

  public static void RequestSearchInSubfolders(SharePoint.SPFolder folder, string searchValue, Action<Project, ResultInfo, IReadOnlyCollection<SharePoint.SPFolder>, IReadOnlyCollection<SharePoint.SPFile>> callback)
  {
    sharePoint.RequestSearch(LoadedProject.Instance, folder, searchValue, callback, false, true);
  }

  /// <summary>
  /// Lists the root libraries that this project has shortcuts for; libraries without a matching
  /// shortcut are dropped.
  /// </summary>
  public static void RequestRootFolders(Action<Project, ResultInfo, List<SharePoint.SPLibrary>> callback)
  {
    void OnLibrariesAnswer(ResultInfo res, SharePoint.AnswerLibraries answer)
    {
      Handle(LoadedProject.Instance, res, answer);
    }

    // The local Handle below is declared after this call but is a local function, so it is
    // callable from OnLibrariesAnswer.
    sharePoint.RequestLibraries(LoadedProject.Instance, OnLibrariesAnswer, true, false);
    // Always invokes the callback, even on failure, with a null list when the project does not
    // match or the answer has no libraries.
    void Handle(Project project, ResultInfo res, SharePoint.AnswerLibraries answer)
    {
      List<SharePoint.SPLibrary> libraries = null;
      if (LoadedProject.Instance == project)
      {
        if (answer?.Libraries != null)
        {
          libraries = new List<SharePoint.SPLibrary>();
          // Reads the shortcuts once before the loop so each library is matched against the same
          // snapshot.
          List<ProjectExternalLinks.Shortcut> shortcuts = GetShortcuts();
          foreach (amazon.lib.CDE.SharePoint.SPLibrary library in answer.Libraries)
          {
            // A library is kept when its root folder id equals some shortcut's path_id.
            if (TryGetShortcut(shortcuts, library.RootFolder, out _))
            {
              libraries.Add(library);
            }
          }
        }
      }
      callback?.Invoke(project, res, libraries);
    }
  }

  public static System.Threading.Tasks.Task<(ResultInfo, SharePoint.AnswerLibraries)> RequestLibrariesAsync(string hostName)
  {
    return sharePoint.RequestLibrariesAsync(hostName);
  }

  public static void SetCDEItemsAvailableOffline(List<string> folderIds, List<string> fileIds, bool isAvailableOffline)
  {
    sharePoint.SetMAO(LoadedProject.Instance, folderIds, fileIds, isAvailableOffline);
  }

  /// <summary>
  /// A null item yields a null id, which is then handed on to CdeHelper.
  /// </summary>
  public static CdeFileLink? CreateCdeLink(SharePoint.Item fileInfo)
  {
    return CreateCdeLink(fileInfo?.id);
  }

  public static CdeFileLink? CreateCdeLink(string fileID)
  {
    return CdeHelper.CreateCdeLink(GetCde(), fileID);
  }

  /// <summary>
  /// Prefers the display Title; falls back to Name only when Title is null or empty.
  /// </summary>
  public static System.String GetFolderName(this SharePoint.SPFolder folder)
  {
    if (!string.IsNullOrEmpty(folder.Title))
    {
      return folder.Title;
    }
    return folder.Name;
  }

  public static System.Boolean TryGetShortcut(this System.Collections.Generic.List<vim.ProjectExternalLinks.Shortcut> shortcuts, SharePoint.SPFolder folder, out vim.ProjectExternalLinks.Shortcut shortcut)
  {
    return shortcuts.TryGetShortcut(folder.id, out shortcut);
  }

  /// <summary>
  /// Linear search returning the first shortcut whose path_id equals the id; on no match the out
  /// value is null and the result is false.
  /// </summary>
  private static System.Boolean TryGetShortcut(this System.Collections.Generic.List<vim.ProjectExternalLinks.Shortcut> shortcuts, System.String id, out vim.ProjectExternalLinks.Shortcut shortcut)
  {
    foreach (ProjectExternalLinks.Shortcut candidat in shortcuts)
    {
      if (id == candidat.path_id)
      {
        shortcut = candidat;
        return true;
      }
    }
    shortcut = null;
    return false;
  }

  /// <summary>
  /// Returns a fresh list each call (ToList copies), so callers may modify it; it is empty when the
  /// integration is inactive or no shortcuts are stored.
  /// </summary>
  public static System.Collections.Generic.List<ProjectExternalLinks.Shortcut> GetShortcuts()
  {
    if (!RuntimePropertiesShared.Instance.IsSharepointIntegrationActive.Value)
    {
      return new List<ProjectExternalLinks.Shortcut>();
    }
    return LoadedProject.Instance.Params.ExternalLinks.sharepoint.shortcuts?.ToList() ?? new List<ProjectExternalLinks.Shortcut>();
  }

  /// <summary>
  /// Returns null when no link can be built for the file; a null version number is passed on as a
  /// null version string.
  /// </summary>
  static string GetVersionEvvirelGUID(string fileID, int? versionID)
  {
    CdeFileLink? cdeLink = CreateCdeLink(fileID);
    if (cdeLink != null)
    {
      return CdeHelper.GetVersionEvvirelGUID(cdeLink.Value, GetVersionID(versionID));
    }
    return null;
  }

  #region integration

  /// <summary>
  /// The three integration properties return an empty string while inactive; when active with no
  /// loaded project, the null-conditional chain yields null instead.
  /// </summary>
  public static string SharepointOrganizationTitle
  {
    get
    {
      if (!IsIntegrationActive)
      {
        return string.Empty;
      }
      return LoadedProject.Instance?.Params.ExternalLinks.sharepoint.externalCompanyName;
    }
  }
  public static string SharepointSiteTitle
  {
    get
    {
      if (!IsIntegrationActive)
      {
        return string.Empty;
      }
      return LoadedProject.Instance?.Params.ExternalLinks.sharepoint.externalSiteName;
    }
  }
  public static string SharepointHostName
  {
    get
    {
      if (!IsIntegrationActive)
      {
        return string.Empty;
      }
      return LoadedProject.Instance?.Params.ExternalLinks.sharepoint.externalCompanyIdString;
    }
  }
  public static bool IsIntegrationActive => RuntimePropertiesShared.Instance.IsSharepointIntegrationActive.Value;
  public static void RequestSites(string hostName, Action<ResultInfo, SharePoint.AnswerSites> callback)
  {
    sharePoint.RequestSites(hostName, callback);
  }

  public static System.Threading.Tasks.Task<ResultInfo> RequestAttachProjectAsync(string hostName, System.Collections.Generic.ICollection<SharePoint.SPLibrary> libraries)
  {
    return sharePoint.RequestAttachCurrentProjectAsync(hostName, libraries);
  }

  public static System.Threading.Tasks.Task<ResultInfo> RequestAddShortcutCurrentProjectAsync(System.Collections.Generic.ICollection<SharePoint.SPLibrary> toAdd)
  {
    return sharePoint.RequestAddShortcutCurrentProjectAsync(toAdd);
  }

  public static System.Threading.Tasks.Task<ResultInfo> RequestRemoveShortcutCurrentProject(System.Collections.Generic.ICollection<vim.ProjectExternalLinks.Shortcut> toRemove)
  {
    return sharePoint.RequestRemoveShortcutCurrentProjectAsync(toRemove);
  }

  public static void RequestDetachProject(Action<ResultInfo> callback)
  {
    sharePoint.RequestDetachCurrentProject(callback);
  }

  #endregion

  /// <summary>
  /// Turns an optional version number into its decimal text, for example 7 into "7", or null when
  /// absent.
  /// </summary>
  static string GetVersionID(int? version)
  {
    if (!version.HasValue)
    {
      return null;
    }
    return version.Value.ToString();
  }

  static string GetVersionId(CDEBase.IVersionInfo version)
  {
    if (version == null)
    {
      return null;
    }
    return version.ID.ToString();
  }

  static string GetVersionLabel(CDEBase.IVersionInfo version)
  {
    if (version == null)
    {
      return null;
    }
    return version.VersionLabel;
  }

  /// <summary>
  /// Looks up the loaded project before awaiting the search, and discards the hits if the search
  /// failed or the project changed meanwhile, returning an empty sequence.
  /// </summary>
  public static async System.Threading.Tasks.Task<IEnumerable<string>> GetFilesByContentTextAsync(string text)
  {
    Project currentProject = LoadedProject.Instance;
    var (project, result, files) = await sharePoint.RequestSearchPdfContentAsync(currentProject, text, System.Threading.CancellationToken.None);
    if (result.IsOk && project == currentProject)
    {
      return files.Select(item => NormalizeSearchGuid(item.id));
    }
    return Array.Empty<string>();
  }

  /// <summary>
  /// Lowercases the id and, when it starts with '{', drops its first and last characters, so
  /// "{AB-12}" becomes "ab-12".
  /// </summary>
  internal static string NormalizeSearchGuid(string guidFromSearch)
  {
    guidFromSearch = guidFromSearch.ToLowerInvariant();
    if (guidFromSearch[0] == '{')
    {
      guidFromSearch = guidFromSearch.Substring(1, guidFromSearch.Length - 2);
    }
    return guidFromSearch;
  }

  /// <summary>
  /// Finds the folder that holds a file and maps each file in that folder to its last-modified
  /// time, in two chained requests.
  /// </summary>
  private class LoaderDatesInTheSameFolder : ILoader<(ResultInfo, Dictionary<string, DateTime?>)>
  {
    public LoaderDatesInTheSameFolder(string fileId)
    {
      this.fileId = fileId;
    }

    /// <summary>
    /// Without a loaded project it answers at once with USER_NOT_LOGGED_IN and no dictionary.
    /// </summary>
    void ILoader<(ResultInfo, Dictionary<string, DateTime?>)>.Load(Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
    {
      Project current = LoadedProject.Instance;
      if (current != null)
      {
        SharepointHelper.sharePoint.RequestFileFolderId(current, this.fileId, (p, r, folderId) => HandleFileFolderId(p, r, folderId, callback));
      }
      else
      {
        callback?.Invoke((new ResultInfo(Result.USER_NOT_LOGGED_IN), null));
      }
    }

    /// <summary>
    /// A null folder id ends the chain and forwards the request's own result; the project is
    /// checked again because it may have been unloaded while waiting.
    /// </summary>
    private static void HandleFileFolderId(Project proj, ResultInfo result, string folderId, Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
    {
      if (folderId != null)
      {
        Project current = LoadedProject.Instance;
        if (current != null)
        {
          SharepointHelper.sharePoint.RequestFolderInfo(current, folderId, (p, r, a) => HandleFolderContentsAnswer(p, r, a, callback));
        }
        else
        {
          callback?.Invoke((new ResultInfo(Result.USER_NOT_LOGGED_IN), null));
        }
      }
      else
        callback?.Invoke((result, null));
    }

    private static void HandleFolderContentsAnswer(Project proj, ResultInfo result, SharePoint.AnswerFolderInfo folderContents,
      Action<(ResultInfo, Dictionary<string, DateTime?>)> callback)
    {
      // Success is judged only by the folder having a file list, not by the result info, and is
      // reported as ACCEPTED; files are keyed by id.
      IReadOnlyList<SharePoint.SPFile> items = folderContents?.folder?.ListFiles;
      if (items != null)
      {
        Dictionary<string, DateTime?> dict = items.ConvertToDict(item => item.id, item => (DateTime?)item?.TimeLastModified);
        callback?.Invoke((new ResultInfo(Result.ACCEPTED), dict));
        return;
      }
      callback?.Invoke((result, null));
    }

    string fileId;
  }

  /// <summary>
  /// Loads one folder by id and delivers only the folder, dropping the result info, so failure and
  /// no project both arrive as null.
  /// </summary>
  private class FolderInfoLoader : ILoader<SharePoint.SPFolder>
  {
    string folderID;
    public FolderInfoLoader(string folderID)
    {
      this.folderID = folderID;
    }

    void ILoader<SharePoint.SPFolder>.Load(Action<SharePoint.SPFolder> loadHandler)
    {
      Project current = LoadedProject.Instance;
      if (current != null)
      {
        SharepointHelper.sharePoint.RequestFolderInfo(current, folderID, (p, r, d) =>
        CallBack(d?.folder, loadHandler));
      }
      else
        loadHandler?.Invoke(null);
    }

    static void CallBack(SharePoint.SPFolder folderInfo, Action<SharePoint.SPFolder> loadHandler)
    {
      if (loadHandler != null)
      {
        loadHandler.Invoke(folderInfo);
      }
    }
  }

  /// <summary>
  /// Loads one file's info; like FolderInfoLoader, any failure reaches the handler as null.
  /// </summary>
  private class FileInfoLoader : ILoader<SharePoint.SPFile>
  {
    string fileId;
    public FileInfoLoader(string fileId)
    {
      this.fileId = fileId;
    }

    void ILoader<SharePoint.SPFile>.Load(Action<SharePoint.SPFile> loadHandler)
    {
      Project current = LoadedProject.Instance;
      if (current != null)
      {
        SharepointHelper.sharePoint.RequestFileInfo(current, fileId, (p, r, d) =>
        RequestFileInfoCallBack(d?.file, loadHandler));
      }
      else
        loadHandler?.Invoke(null);
    }

    static void RequestFileInfoCallBack(SharePoint.SPFile fileInfo, Action<SharePoint.SPFile> loadHandler)
    {
      if (loadHandler != null)
      {
        loadHandler.Invoke(fileInfo);
      }
    }
  }
  /// <summary>
  /// Pairs a file's current info with its list of earlier versions; either part may be null.
  /// </summary>
  public struct AllRevisionsData
  {
    public SharePoint.SPFile fileInfo { get; }
    public List<SharePoint.FileVersion> versionCollection { get; }
    public AllRevisionsData(SharePoint.SPFile fileInfo, List<SharePoint.FileVersion> versionCollection)
    {
      this.fileInfo = fileInfo;
      this.versionCollection = versionCollection;
    }
  }
  /// <summary>
  /// Holds the revision list for one file and fills it from a single asynchronous load, raising
  /// OnChanged when done.
  /// </summary>
  public class RevisionsHolder : IRevisionsHolder
  {
    public event Action<bool> OnChanged;
    private ILoader<AllRevisionsData> loader;
    private bool loadStarted;

    public IEnumerable<RevisionStory.IRevision> GetRevisions()
    {
      // revisions starts as an empty list and AnswerHandler replaces it, so callers see an empty
      // list before loading.
      return revisions ?? new List<RevisionStory.IRevision>();
    }

    private List<RevisionStory.IRevision> revisions = new List<RevisionStory.IRevision>();
    string fileId;

    public RevisionsHolder(string fileId)
    {
      this.fileId = fileId;
    }

    /// <summary>
    /// Only the first call starts loading; later calls log an error and do nothing, so the loader
    /// is never restarted.
    /// </summary>
    public void LoadOnce()
    {
      if (!loadStarted)
      {
        loadStarted = true;
        loader = new AllRevisionsLoader(fileId);
        loader.Load(AnswerHandler);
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
    /// The current file is added first, then its older versions in the order received. With no file
    /// info the list stays empty, but OnChanged is still raised with true.
    /// </summary>
    private void AnswerHandler(AllRevisionsData data)
    {
      revisions = new List<IRevision>();

      if (data.fileInfo != null)
      {
        revisions.Add(new FileRevision(data.fileInfo));
        List<SharePoint.FileVersion> versions = data.versionCollection ?? new List<SharePoint.FileVersion>();
        revisions.AddRange(versions.ConvertAll((version) => new FileRevision(data.fileInfo, version)));
      }

      OnChanged?.Invoke(true);
    }
  }

  /// <summary>
  /// Requests file info and then the version list one after the other, combining both into one
  /// AllRevisionsData; the versions are requested even when file info is null.
  /// </summary>
  public class AllRevisionsLoader : ILoader<AllRevisionsData>
  {
    string fileId;
    public AllRevisionsLoader(string fileId)
    {
      this.fileId = fileId;
    }

    void ILoader<AllRevisionsData>.Load(Action<AllRevisionsData> loadHandler)
    {
      ((ILoader<SharePoint.SPFile>)new FileInfoLoader(fileId)).Load(fileInfo => HandleLastRevisionAnswer(fileInfo, loadHandler));
    }

    private void HandleLastRevisionAnswer(SharePoint.SPFile fileInfo, Action<AllRevisionsData> loadHandler)
    {
      ((ILoader<SharePoint.AnswerItemVersions>)new OldRevisionsLoader(fileId)).Load(versions => HandleOldVersionsAnswer(fileInfo, versions, loadHandler));
    }

    private static void HandleOldVersionsAnswer(SharePoint.SPFile fileInfo, SharePoint.AnswerItemVersions versions, Action<AllRevisionsData> loadHandler)
    {
      if (loadHandler != null)
      {
        loadHandler.Invoke(new AllRevisionsData(fileInfo, versions?.versions));
      }
    }
  }

  /// <summary>
  /// Asks for a file's version list, passing the answer, possibly null, straight on and ignoring
  /// the result info.
  /// </summary>
  public class OldRevisionsLoader : ILoader<SharePoint.AnswerItemVersions>
  {
    private string fileId;
    public OldRevisionsLoader(string fileId)
    {
      this.fileId = fileId;
    }

    void ILoader<SharePoint.AnswerItemVersions>.Load(Action<SharePoint.AnswerItemVersions> loadHandler)
    {
      Project current = LoadedProject.Instance;
      if (current != null)
      {
        SharepointHelper.sharePoint.RequestFileVersions(current, fileId, true, (p, r, versions) =>
        RequestFileVersionsCallBack(versions, loadHandler));
      }
      else
        loadHandler?.Invoke(null);
    }

    private static void RequestFileVersionsCallBack(SharePoint.AnswerItemVersions versions, Action<SharePoint.AnswerItemVersions> loadHandler)
    {
      if (loadHandler != null)
      {
        loadHandler.Invoke(versions);
      }
    }
  }

  /// <summary>
  /// Decides whether a given version number is the file's current one by reloading the file's info.
  /// </summary>
  public class CheckerIsVersionLast : ICheckerIsVersionLast
  {
    private string fileid;
    private int versionId;
    public CheckerIsVersionLast(string fileid, int versionId)
    {
      this.fileid = fileid;
      this.versionId = versionId;
    }

    void ICheckerIsVersionLast.Check(Action<System.Boolean?> callback)
    {
      ((ILoader<SharePoint.SPFile>)new FileInfoLoader(fileid)).Load(fileInfo => HandleAnswer(fileInfo, callback));
    }

    /// <summary>
    /// Reports null when the file info or its UIVersion is missing; otherwise true only on an exact
    /// match, for example versionId 3 against UIVersion 3.
    /// </summary>
    private void HandleAnswer(SharePoint.SPFile fileInfo, Action<bool?> callback)
    {
      bool? isLast = null;
      int? fileVersion = fileInfo?.UIVersion;
      if (fileVersion != null)
      {
        isLast = versionId == fileVersion;
      }

      if (callback != null)
      {
        callback.Invoke(isLast);
      }
    }
  }

  /// <summary>
  /// Identifies a file and optionally one version of it; a null versionsId is passed on as-is to
  /// the download request.
  /// </summary>
  public readonly struct VersionDataForLoadFile
  {
    public string fileId { get; }
    public int? versionsId { get; }

    public VersionDataForLoadFile(string fileId, int? versionsId)
    {
      this.fileId = fileId;
      this.versionsId = versionsId;
    }

    bool CheckIfValid()
    {
      return fileId != null && !String.IsNullOrEmpty(fileId);
    }
  }

  /// <summary>
  /// Produces a FileLoader bound to the same file and version data each time Create is called.
  /// </summary>
  public class FileLoaderCreator : ICdeFileLoaderCreator
  {
    private VersionDataForLoadFile data;
    public FileLoaderCreator(VersionDataForLoadFile data)
    {
      this.data = data;
    }

    ILoader<ICdeFileWithVersionResult> ICdeFileLoaderCreator.Create() => new FileLoader(data);
  }

  public class FileLoader : ILoader<ICdeFileWithVersionResult>
  {
    private VersionDataForLoadFile data;
    public FileLoader(VersionDataForLoadFile data)
    {
      this.data = data;
    }
    /// <summary>
    /// Adapts the three-part download answer into the shared CdeWithVersionPathResult type.
    /// </summary>
    void ILoader<ICdeFileWithVersionResult>.Load(Action<ICdeFileWithVersionResult> loadHandler)
    {
      Load((res, ver, verNum) => loadHandler?.Invoke(new CdeHelper.CdeWithVersionPathResult(res.Convert2CdeResult(), ver, verNum)));
    }
    /// <summary>
    /// Downloads the chosen version, reporting the local path, a sync date taken from the cache
    /// entry, and the version id and label as strings.
    /// </summary>
    void Load(Action<AmazonFileResult, string, string> loadHandler)
    {
      
      Project current = LoadedProject.Instance;
      if (current != null)
      {
        SharepointHelper.sharePoint.RequestFileDownload(current,
          //target file
          this.data.fileId,
          
          //the version of the file
          this.data.versionsId,

          //callback
          (resPrj, resInfo, resPath, fileID, versionShort, fileExt) =>
          {
            DateTime? date = CdeHelper.GetSyncDate(fileExt);
            loadHandler?.Invoke(new AmazonFileResult(resInfo, resPath, date), 
              SharepointHelper.GetVersionId(versionShort), SharepointHelper.GetVersionLabel(versionShort));
          });
      }
      else
      {
        // With no loaded project it reports an unexpected error with null version id and label.
        loadHandler?.Invoke(AmazonFileResult.CreateUnexpectedError(), null, null);
      }
    }
  }

  /// <summary>
  /// ICde adapter for SharePoint: it forwards login, download and file creation to this helper and
  /// supplies SharePoint's labels and icons.
  /// </summary>
  private class Cde : ICde
  {
    string ICde.FailedToDisconnectFormat => StringExtensions.LocalizeString("Integrations.Sharepoint.Disconnect.ErrorWithReasonLabelFormat");

    IRevisionsHolder ICde.TryCreateRevisionsHolder(string fileId)
    {
      return new RevisionsHolder(fileId);
    }

    void ICde.Login(Action<bool> onLoginDone, bool forceReLogin)
    {
      SingletonShared<IIntegrationLoginUI>.Instance.LoginToSharepointWithCurrentProjectUrl(onLoginDone, forceReLogin);
    }

    /// <summary>
    /// Logs in with the company id string stored in the given project's SharePoint links; a null
    /// project gives a null value here.
    /// </summary>
    void ICde.Login(Project prj, Action<bool> onLoginDone, bool forceReLogin)
    {
      string companyName = prj?.Params.ExternalLinks.sharepoint.externalCompanyIdString;
      SingletonShared<IIntegrationLoginUI>.Instance.LoginToSharepointWithCustomUrl(companyName, onLoginDone, forceReLogin);
    }

    bool ICde.IsIntegrationActive()
    {
      return IsIntegrationActive;
    }

    string ICde.ProviderReadable()
    {
      return UserText.SharepointTitle;
    }

    string ICde.Provider()
    {
      return "sharepoint";
    }

    string ICde.DescriptionReadable()
    {
      return UserText.SharepointDescription;
    }

    /// <summary>
    /// Always requests the file with a null version and returns true straight away, before the
    /// download finishes.
    /// </summary>
    bool ICde.RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, String, String, Project.CDEsCache.FileExt> callback)
    {
      sharePoint.RequestFileDownload(proj, fileId, null, (resProj, resInfo, resPath, file, version, fileExt) =>
      {
        callback?.Invoke(resInfo, resPath, GetVersionId(version), GetVersionLabel(version), fileExt);
      });
      return true;
    }

    /// <summary>
    /// Calls through the CDEBase view of the instance, then converts the version info to id and
    /// label strings as RequestFileDownload does.
    /// </summary>
    void ICde.RequestLinkDownload(Project proj, vim.Marker.CDELink vimCdeLink, Action<ResultInfo, string, String, String, Project.CDEsCache.FileExt> callback)
    {
      CDEBase cde = sharePoint;
      cde.RequestLinkDownload(proj, vimCdeLink, (resProj, resInfo, resPath, file, version, fileExt) =>
      {
        callback?.Invoke(resInfo, resPath, GetVersionId(version), GetVersionLabel(version), fileExt);
      });
    }

    ICdeFile ICde.TryCreateFile(vim.Marker.CDELink vimCdeLink)
    {
      return CdeFile.TryCreate(vimCdeLink.Name, vimCdeLink);
    }

    ICdeFile ICde.TryCreateFile(string name, string fileId)
    {
      return CdeFile.TryCreate(name, fileId);
    }

    Texture2D ICde.GetTexture16()
    {
      return Singleton<SerializedDataHolder>.Instance.sharepointIcon16;
    }

    Sprite ICde.GetSprite24()
    {
      return Singleton<SerializedDataHolder>.Instance.sharepointSprite24;
    }

    Sprite ICde.GetSprite30()
    {
      return Singleton<SerializedDataHolder>.Instance.sharepointSprite30;
    }

    Texture2D ICde.GetSheetTexture60()
    {
      return Singleton<SerializedDataHolder>.Instance.sheetSharepointIcon60;
    }

    Sprite ICde.GetGallery2DSprite()
    {
      return Singleton<SerializedDataHolder>.Instance.Gallery2DSharepointIcon32;
    }

    Sprite ICde.GetGallery2DSprite24()
    {
      return Singleton<SerializedDataHolder>.Instance.Gallery2DSharepointIcon24;
    }

    /// <summary>
    /// Takes the id of a file and reports modification dates for every file in that file's folder,
    /// splitting the tuple into two arguments.
    /// </summary>
    public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback)
    {
      ((ILoader<(ResultInfo, Dictionary<string, DateTime?>)>)new LoaderDatesInTheSameFolder(getFolderByFileIdInside)).Load(res => callback?.Invoke(res.Item1, res.Item2));
    }

    /// <summary>
    /// Both gallery hooks add an entry only while the integration is active, leaving the target
    /// unchanged otherwise.
    /// </summary>
    void ICde.GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target)
    {
      if (IsIntegrationActive)
      {
        target.Add(SharepointOpenData.GetForShortcut());
      }
    }

    void ICde.GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target)
    {
      if (IsIntegrationActive)
      {
        target.Add(new HomeFolderSharepointItemModel(SharepointSiteTitle));
      }
    }
  }
  
  /// <summary>
  /// One revision row. With no version it describes the file's current state; with a version it
  /// describes that older state.
  /// </summary>
  public class FileRevision : CdeHelper.FileRevision
  {
    private SharePoint.SPFile file;
    private SharePoint.FileVersion version;
    public FileRevision([NotNull]SharePoint.SPFile file, SharePoint.FileVersion version = null)
    {
      this.file = file;
      this.version = version;
      // Version fields win when a version is given, otherwise file fields are used; the author
      // falls back to "-" when no name is found, and times are converted to UTC.
      data = new SheetRowData
      {
        guid = GetVersionEvvirelGUID(file.id, version?.ID),
        author = version?.CreatedBy.Title ?? (file.ModifiedBy.Title ?? "-"),
        cdeLink = GetCde().nn,
        dateTimeUtc = (version?.Created ?? file.TimeLastModified).ConvertUnspecifiedUtc_To_Utc(),
        versionLabel = version?.VersionLabel ?? file.UIVersionLabel,
        isEvvirelRevizion = false
      };
    }

    /// <summary>
    /// The revision item remembers the version id, so a null version loads the file's current
    /// state.
    /// </summary>
    public override NN<IRevisionItem> GetRevisionItem()
    {
      return GeneralHelper.CreateNN<IRevisionItem>(new SharepointRevisionItem(file.name, new VersionDataForLoadFile(file.id, version?.ID), sheetRev)).Value;
    }
  }

  /// <summary>
  /// A SharePoint file as shown in the app, tracking which version is selected and its
  /// offline-availability state.
  /// </summary>
  public class CdeFile : CdeHelper.FileBase
  {
    string fileId;
    int? versionId;
    /// <summary>
    /// The version id is stored and sent to the base class before Init runs.
    /// </summary>
    CdeFile(string name, CdeFileLink cdeLink, ICdeFileLoaderCreator loaderCreator, int? versionId = null) : base(name, cdeLink, loaderCreator)
    {
      fileId = cdeLink.fileId;
      this.versionId = versionId;
      RefreshSharepointHistoryId(this.versionId);
      Init();
    }

    protected override void RequestMaoStateChange(bool mao)
    {
      sharePoint.SetMAO(LoadedProject.Instance, null, new List<string>() { fileId }, mao);
    }

    protected override bool GetMaoState()
    {
      return sharePoint.IsFileMAO(LoadedProject.Instance, fileId);
    }

    /// <summary>
    /// Switching version builds a new CdeFile from the revision item and copies its values in;
    /// anything else is rejected with false.
    /// </summary>
    protected override bool InnerSelectVersion(IRevisionItem revisionItem)
    {
      CdeFile otherFile = revisionItem.TryCreateCdeFile() as CdeFile;
      if (otherFile != null)
      {
        LoadValuesFrom(otherFile);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Rebuilds the file through the latest-version factory, which leaves the version id null.
    /// </summary>
    protected override void InnerSelectLastVersion()
    {
      if (TryCreate(name, fileId) is CdeFile otherFile)
      {
        LoadValuesFrom(otherFile);
      }
    }
    /// <summary>
    /// Copies the base state first, then the version id, and republishes the version id so the base
    /// class sees the change.
    /// </summary>
    private void LoadValuesFrom(CdeFile otherFile)
    {
      LoadValuesFrom((CdeHelper.FileBase)otherFile);
      versionId = otherFile.versionId;
      RefreshSharepointHistoryId(versionId);
    }

    private void RefreshSharepointHistoryId(int? version)
    {
      string ver = null;
      if (version.HasValue)
      {
        ver = version.Value.ToString();
      }
      SetVersionID(ver);
    }

    /// <summary>
    /// A file with no fixed version is taken to be the latest without asking the server.
    /// </summary>
    public override ICheckerIsVersionLast CreateVersionIsLastChecker()
    {
      if (versionId.HasValue)
      {
        return new CheckerIsVersionLast(fileId, versionId.Value);
      }
      return new IsLastVersion_TRUE();
    }
    
    public override IRevisionsHolder CreateNewRevisionsHolder()
    {
      return new RevisionsHolder(fileId);
    }


    /// <summary>
    /// Latest-version factory: no version id is stored. Returns null when name or id is null or no
    /// link can be built.
    /// </summary>
    public static CdeFile TryCreate(string name, string fileId)
    {
      if (name != null && fileId != null)
      {
        CdeFileLink? cdeLink = CreateCdeLink(fileId);
        if (cdeLink != null)
        {
          ICdeFileLoaderCreator loaderCreator = new CdeHelper.LastVersionFileLoaderCreator(cdeLink.Value);
          return new CdeFile(name, cdeLink.Value, loaderCreator);
        }
      }
      return null;
    }

    /// <summary>
    /// Fixed-version factory: the loader downloads exactly versionId, and a null versionId is
    /// allowed.
    /// </summary>
    public static CdeFile TryCreate(string name, string fileId, int? versionId)
    {
      if (name != null && fileId != null)
      {
        CdeFileLink? cdeLink = CdeHelper.CreateCdeLink(SharepointHelper.GetCde(), fileId);
        if (cdeLink != null)
        {
          ICdeFileLoaderCreator loaderCreator = new FileLoaderCreator(new VersionDataForLoadFile(fileId, versionId));
          return new CdeFile(name, cdeLink.Value, loaderCreator, versionId);
        }
      }
      return null;
    }
    /// <summary>
    /// Builds from a marker link. A version id that does not parse as an integer leaves the version
    /// unset, so the file then counts as latest.
    /// </summary>
    public static ICdeFile TryCreate(string name, vim.Marker.CDELink vimCdeLink)
    {
      if (name != null && vimCdeLink != null)
      {
        CdeFileLink? cdeLink = CreateCdeLink(vimCdeLink.FileId);

        if (cdeLink != null)
        {
          ICdeFileLoaderCreator loaderCreator = new CdeHelper.MarkerAttachFileLoaderCreator(vimCdeLink);
          int? versionNumber = null;
          int ver;
          if (Int32.TryParse(vimCdeLink.VersionId, out ver))
          {
            versionNumber = ver;
          }
          return new CdeFile(name, cdeLink.Value, loaderCreator, versionNumber);
        }
      }
      return null;
    }

    /// <summary>
    /// Uses the cached parent folder when the lookup succeeded and the folder has an id; otherwise
    /// loads it behind a waiting screen.
    /// </summary>
    public override void InnerShowInCdeGallery()
    {
      var (folder, showInCdeResult) = sharePoint.GetCachedFolderByFileId(LoadedProject.Instance, fileId);

      if (!showInCdeResult.IsOk || folder is not { id: not null })
      {
        FolderByFileIdLoader loader = new FolderByFileIdLoader(fileId);
        SingletonShared<IPlatformSpecific>.Instance
          .CDE_ShowSimpleWaitingUI(loader, HandleFolderLoaded);
      }
      else
      {
        HandleFolderLoaded(folder);
      }
    }
    /// <summary>
    /// A failed load yields null, and then the gallery is simply not opened.
    /// </summary>
    private void HandleFolderLoaded(SharePoint.SPFolder folder)
    {
      if (folder != null)
      {
        ShowInCdeGalleryWithFolder(folder);
      }
    }

    /// <summary>
    /// Opens the main gallery in the parent folder with this file selected.
    /// </summary>
    private void ShowInCdeGalleryWithFolder(SharePoint.SPFolder folder)
    {
      SharepointOpenData data = SharepointOpenData.GetForFolder(folder, new SharepointItemId(fileId));
      SingletonShared<IPlatformSpecific>.Instance.CDEGallery_ShowMainGallery(data);
    }
  }

  /// <summary>
  /// Finds a file's parent folder: loads the file info, then the folder named by its
  /// ParentFolderId.
  /// </summary>
  private class FolderByFileIdLoader : ILoader<SharePoint.SPFolder>
  {
    string fileId;
    public FolderByFileIdLoader(string fileId)
    {
      this.fileId = fileId;
    }

    void ILoader<SharePoint.SPFolder>.Load(Action<SharePoint.SPFolder> loadHandler)
    {
      ((ILoader<SharePoint.SPFile>)new FileInfoLoader(fileId)).Load(file => FileInfoHandler(file, loadHandler));
    }

    private static void FileInfoHandler(SharePoint.SPFile file, Action<SharePoint.SPFolder> loadHandler)
    {
      // A missing file or an empty parent id ends the chain with null rather than making a folder
      // request.
      if (file != null && !String.IsNullOrEmpty(file.ParentFolderId))
      {
        ((ILoader<SharePoint.SPFolder>)new FolderInfoLoader(file.ParentFolderId)).Load((folder) =>
          FileFolderHandler(folder, loadHandler));
      }
      else
      {
        loadHandler?.Invoke(null);
      }
    }

    private static void FileFolderHandler(SharePoint.SPFolder folder, Action<SharePoint.SPFolder> loadHandler)
    {
      if (loadHandler != null)
      {
        loadHandler.Invoke(folder);
      }
    }
  }
}
