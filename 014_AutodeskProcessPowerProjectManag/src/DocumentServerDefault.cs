/*
 * Supplies a fallback document server for when no real document-management back end is in use. It
 * names itself "Default" and reports that it is not ready, not signed in, holds no permissions and
 * supports no capability. Operations that would need a server throw DocumentServiceException with
 * ErrorCode.NotSupported, so callers get a clear "unavailable" signal rather than a partial
 * result. These include enabling or downloading a project, check-in and check-out, folder and file
 * lookups, revisions, labels, audits and metadata sync. Status queries instead return fixed
 * answers, mostly saying that local files are current, nothing is under document control and
 * nothing needs syncing. The class has no state of its own apart from four settable strings that
 * no member here reads and three events fired only through their Raise methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.ProjectManager;

public class DocumentServerDefault : DocumentServer, IDisposable
{
    /// <summary>
    /// There are no fields to set up, so a new instance is usable straight away.
    /// </summary>
    public DocumentServerDefault() { }

    /// <summary>
    /// Nothing is held open, so Dispose has nothing to release and repeated calls are harmless.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Fixed name, the same for every instance.
    /// </summary>
    public string Name => "Default";
    /// <summary>
    /// A fresh empty collection is built on every read, so anything a caller adds is lost and the
    /// next read is empty again.
    /// </summary>
    public StringCollection ConnectionParameters => new StringCollection();
    /// <summary>
    /// Returns null for any parameter name, including null or empty names.
    /// </summary>
    public object GetParameter(string parname) { return null; }
    /// <summary>
    /// No working folder is imposed, which matches the empty RequiredWorkingFolder on the next
    /// line.
    /// </summary>
    public bool IsWorkingFolderEnforced => false;
    public string RequiredWorkingFolder => String.Empty;
    /// <summary>
    /// Reports the server as unusable; callers that check this first avoid the NotSupported
    /// exceptions thrown by the operations below.
    /// </summary>
    public bool ReadyForUse => false;
    /// <summary>
    /// Denies every access permission, and the next method denies every life-cycle permission
    /// whatever the item, null included.
    /// </summary>
    public bool HasPermissionTo(AccessPermission perm) { return false; }
    public bool HasLifeCycleStatePermissionTo(DocItem item, LifeCycleAccessPermission perm) { return false; }

    /// <summary>
    /// Region, ProjectId, A360BimProjectType and SessionId are plain auto-properties. Each starts
    /// as null and returns whatever was last set, and no member of this class reads them.
    /// </summary>
    public string Region { get; set; }
    public string ProjectId { get; set; }
    public string A360BimProjectType { get; set; }
    public string SessionId { get; set; }

    /// <summary>
    /// The file name is ignored and no file is written.
    /// </summary>
    public void Serialize(string fname) { }
    /// <summary>
    /// Does nothing for any project id, including the default null.
    /// </summary>
    public void SubscribePubnub(string newPlantProjectId = null) { }

    /// <summary>
    /// Enabling a project needs a server, so this method and the project-level operations that
    /// follow throw NotSupported without looking at any argument. The cancellation token is never
    /// observed.
    /// </summary>
    public DocFolder EnableProject(PlantProject project, string mdburl, string docFolder, object data, Dictionary<PnPProjectFile, List<ProjectFileAssociation>> assoc, CancellationToken ct)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void AddSiteMasterDatabaseLink(DocProject project, string projectpart, string Server, string sitemasterdb)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RemoveSiteMasterDatabaseLink(DocProject project, string projectpart, string Server)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Neither DownloadProject overload forwards to the other; both throw on their own.
    /// </summary>
    public PlantProject DownloadProject(DocProject docprj, string localpath, bool bShallow)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public PlantProject DownloadProject(DocProject docprj, string localpath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public string GetProjectStyleFolderURN(string style)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public string DownloadIsoStyles(DocProject docprj, string localpath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void DisableProject(PlantProject prj)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Declares the local workspace valid without inspecting anything, so a workspace check never
    /// fails under this server.
    /// </summary>
    public bool ValidateLocalWorkspace()
    {
        return true;
    }

    public DocProject CheckOutProject(PlantProject prj)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void CheckInProject(PlantProject prj, string comments, MetadataSyncHandler handler)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void UndoCheckOutProject(PlantProject prj, MetadataSyncHandler handler, bool bAdmin = false)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void ReconcileProjectDatabase(PlantProject prj)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void UpdateProjectFiles(PlantProject prj, ChangedFiles files, string comments, MetadataSyncHandler handler)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// This project-level comparison throws NotSupported. By contrast, the file-level
    /// IsLocalFileTheSame overloads further down simply answer true.
    /// </summary>
    public bool IsLocalProjectTheSame(PlantProject prj, bool bRefresh = false)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// The modification notice is accepted and dropped; nothing is recorded.
    /// </summary>
    public void LocalProjectModified(PlantProject prj) { }

    public DocProject GetDocProject(PlantProject prj)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocProject GetDocProject(string path)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Reports 0 bytes for any project, including null.
    /// </summary>
    public long GetProjectSize(DocProject prj)
    {
        return 0;
    }

    /// <summary>
    /// Both tuple items are empty strings, not null, so callers can compare or display them
    /// directly.
    /// </summary>
    public Tuple<string, string> GetProjectVersion(PlantProject plantProj)
    {
        return Tuple.Create(String.Empty, String.Empty);
    }

    /// <summary>
    /// Answers true for any project. Note that ProjectCheckedOutByType reports NotCheckOut and the
    /// file-level CheckedOutByMe overloads answer false, so each answer has to be read on its own
    /// terms.
    /// </summary>
    public bool ProjectCheckedOutByMe(PlantProject prj)
    {
        return true;
    }

    public CheckOutByStatus ProjectCheckedOutByType(PlantProject prj)
    {
        return CheckOutByStatus.NotCheckOut;
    }

    /// <summary>
    /// Never reports the local project as out of sync.
    /// </summary>
    public bool IsLocalPlantProjectOutOfSync(PlantProject prj)
    {
        return false;
    }

    /// <summary>
    /// A new, empty ProjectDifferences is built on each call, in line with IsLocalProjectOutOfSync
    /// answering false.
    /// </summary>
    public ProjectDifferences GetToLocalDiffs(Project prj)
    {
        return new ProjectDifferences();
    }

    public bool IsLocalProjectOutOfSync(Project prj)
    {
        return false;
    }

    /// <summary>
    /// This single-argument overload throws just as the three-argument CheckInProject above does.
    /// </summary>
    public void CheckInProject(PlantProject prj)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocLogIn LogIn()
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Asking IsLoggedIn throws NotSupported, whereas the SignedIn property answers false without
    /// throwing.
    /// </summary>
    public bool IsLoggedIn()
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void SignIn(string url)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void SignIn(DocLogIn login, string url)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Signing out is a no-op, so it can be called even though the SignIn overloads above always
    /// throw.
    /// </summary>
    public void SignOut() { }

    public bool SignedIn => false;

    /// <summary>
    /// The sign-in address and the root folder name are both empty strings, never null.
    /// </summary>
    public string SignInUrl => string.Empty;

    public string RootFolderName => string.Empty;

    /// <summary>
    /// A new zero-length array is returned, so callers can enumerate the result without a null
    /// check.
    /// </summary>
    public DocProject[] GetDocProjects()
    {
        return new DocProject[] { };
    }

    /// <summary>
    /// Returns an empty collection for any path; the vaultDir argument is not read.
    /// </summary>
    public StringCollection GetChildFolders(string vaultDir)
    {
        return new StringCollection();
    }

    /// <summary>
    /// No folder qualifies for plant projects, which agrees with GetChildFolders returning none.
    /// </summary>
    public bool IsValidDocFolderForPlantProjects(string vaultDir)
    {
        return false;
    }

    /// <summary>
    /// Returns without touching the project.
    /// </summary>
    public void ManageProject(PlantProject plantProj) { }

    public string ProjectName => string.Empty;

    /// <summary>
    /// Answers false for every Capabilities value, so any feature gated on a capability stays off.
    /// </summary>
    public bool SupportCapability(Capabilities capability)
    {
        return false;
    }

    /// <summary>
    /// From here to GetDocFolders, every folder creation, search, lookup and listing throws
    /// NotSupported, except InvalidateCache.
    /// </summary>
    public DocFolder CreateProjectFolder(string name)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder CreateFolder(DocFolder parent, string name)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder[] FindFolders(DocFolder parent, string name, bool shallow)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder GetDocFolder(PnPProjectFolder folder)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder GetDocFolder(string folderpath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder GetParentDocFolder(DocFolder folder)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder GetFileDocFolder(DocFile file)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder GetProjectFolder()
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// There is no cache, so invalidation at either depth does nothing.
    /// </summary>
    public void InvalidateCache(bool bDeep) { }

    public DocItem[] GetDocItems(DocFolder parent)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFolder[] GetDocFolders(DocFolder parent)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Adding, removing, moving, renaming, checking in, checking out and reconciling all throw
    /// NotSupported, up to Reconcile. Out parameters such as conflicts stay unassigned, which C#
    /// allows because these methods never return normally.
    /// </summary>
    public DocFile AddFile(DocFolder folder, string docname, string docpath, string comments)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void AddNonProjectFile(DocFolder folder, string filename, string comments)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocItem AddProjectItem(PnPProjectItem projeItem, string comments, bool bKeepCheckedOut, SyncHandler syncHandler, List<ProjectFileAssociation> assoc, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocItem AddProjectItem(PnPProjectItem projeItem, string comments, bool bKeepCheckedOut, bool bSyncMasterDb, SyncHandler syncHandler, List<ProjectFileAssociation> assoc, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocItem AddProjectFileToFolder(PnPProjectDrawing dwg, string comments, DocFolder folder, bool bSyncMasterDb, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RemoveFile(DocFolder folder, DocFile file)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RemoveProjectItem(PnPProjectItem projectItem)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RemoveProjectItem(PnPProjectItem projectItem, bool isRecycle)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RemoveProjectItems(PnPProjectItem[] projectItems, bool isRecycle)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void UpdateProjectItemParent(PnPProjectItem projectItem, PnPProjectFolder newparent, bool bMoveFolderOnDisk)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void RenameProjectItem(PnPProjectItem projectItem, string name, bool bRenameFolderOnDisk)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void CheckOut(PnPProjectFile projectFile, string comments, bool bDownloadFile, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void CheckIn(PnPProjectItem projectFile, string comments, bool bKeepCheckedOut, SyncHandler syncHandler, List<ProjectFileAssociation> assoc, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void CheckIn(PnPProjectFile[] projectItems, string comments, bool bKeepCheckedOut, SyncHandler syncHandler, Dictionary<PnPProjectFile, List<ProjectFileAssociation>> assoc, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void UndoCheckOut(PnPProjectFile projectFile, SyncHandler syncHandler, out PnPSyncConflicts conflicts, bool bForce)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void Reconcile(PnPProjectFile projectFile, DocFile docfile)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Both CheckedOutByMe overloads answer false for any file, including null.
    /// </summary>
    public bool CheckedOutByMe(PnPProjectFile pfile)
    {
        return false;
    }

    public bool CheckedOutByMe(DocFile docfile)
    {
        return false;
    }

    /// <summary>
    /// There is no local check-out status to clear, so this returns at once.
    /// </summary>
    public void ClearLocalCheckOutStatus(PnPProjectFile file) { }

    /// <summary>
    /// No file is reported as under document control, added to the server, a new duplicate or
    /// cloaked; IsOnSite, by contrast, answers true.
    /// </summary>
    public bool IsUnderDocumentControl(PnPProjectFile pfile)
    {
        return false;
    }

    public bool WasAddedToServer(PnPProjectItem pitem)
    {
        return false;
    }

    public bool IsNewDuplicate(PnPProjectFile pfile)
    {
        return false;
    }

    /// <summary>
    /// Every file, including null, counts as present on site.
    /// </summary>
    public bool IsOnSite(PnPProjectFile pfile)
    {
        return true;
    }

    public bool IsCloaked(PnPProjectItem pitem)
    {
        return false;
    }

    /// <summary>
    /// Returns an empty string for any file; a local path is available from LocalResolvedFilePath
    /// further down.
    /// </summary>
    public string GetFilePath(PnPProjectFile pitem)
    {
        return String.Empty;
    }

    /// <summary>
    /// Associations can be neither stored nor read, so all three association methods throw.
    /// </summary>
    public void SetAssociations(PnPProjectFile file, ProjectFileAssociation[] assocs, string comments)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public ProjectFileAssociation[] GetAssociations(PnPProjectFile file, DocVersion ver)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public ProjectFileAssociation[] GetAssociations(DocFile file, string partname, string guid, DocVersion ver)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Every GetDocFile overload, GetDocFileByServerPath, GetDocFiles and GetCheckedOutFiles
    /// throws, so none of them yields a DocFile.
    /// </summary>
    public DocFile GetDocFile(PnPProjectFile projectFile)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile GetDocFile(PnPProjectFile projectItem, DocVersion ver)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile GetDocFile(string relpath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile GetDocFile(DocFolder folder, string relath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile GetDocFileByServerPath(string abspath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile GetDocFile(DocFile dfile, DocVersion ver)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile[] GetDocFiles(PnPProjectFile[] pitems)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocFile[] GetCheckedOutFiles(PnPProjectFolder folder)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void AttachVisualization(PnPProjectFile pfile, string visPath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Labels cannot be listed; the exception is the only outcome.
    /// </summary>
    public DocLabel[] FetchLabels()
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Returns null rather than throwing or giving an empty array, so callers get no array at all.
    /// The revision-number, revise, revision-list and version-list methods that follow all throw.
    /// </summary>
    public DocRevDef[] GetRevisionDefinitions()
    {
        return null;
    }

    public string[] GetNextFileRevisionNumber(PnPProjectFile pfile, DocRevDef revdef)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public string[] GetNextFileRevisionNumber(DocFile docfile, DocRevDef revdef)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void ReviseDocFiles(PnPProjectFile[] pfiles, DocRevDef[] revdefs, string[] revnumbers, string comments)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void ReviseDocFiles(DocFile[] docfile, DocRevDef[] revdefs, string[] revnumbers, string comments)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocRevision[] SelectDocumentRevisions(PnPProjectFile item, bool bReleased)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocRevision[] SelectDocumentRevisions(DocFile docitem, bool bReleased)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocVersion[] SelectDocumentVersions(PnPProjectFile item)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocVersion[] SelectDocumentVersions(DocFile docitem)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocVersion GetLatestDocumentVersion(PnPProjectFile item)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocVersion GetLatestDocumentVersion(DocItem docitem)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Downloading any version throws, and conflicts is never assigned because the method never
    /// returns normally.
    /// </summary>
    public void DownloadDocVersion(PnPProjectFile item, DocVersion ver, SyncHandler syncHandler, out PnPSyncConflicts conflicts, bool bSync,
        bool bResetTimeStamp)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void DownloadDocVersion(DocFile docfile, DocVersion ver, string localpath)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// The out byte array is never filled; the exception is the only outcome.
    /// </summary>
    public void DownloadDocFile(DocFile docfile, out byte[] bytes)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Both SubmitProjectItems overloads throw before reading the project or the guid list.
    /// </summary>
    public void SubmitProjectItems(Project prj, string comments, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void SubmitProjectItems(Project prj, StringCollection guids, string comments, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// All four local-file comparisons report the local copy as identical to the server copy, for
    /// any file or path.
    /// </summary>
    public bool IsLocalFileTheSame(PnPProjectFile pfile)
    {
        return true;
    }

    public bool IsLocalFileTheSame(PlantProject prj, string fpath)
    {
        return true;
    }

    public bool IsLocalFileTheSame(DocFile file, string fpath)
    {
        return true;
    }

    public bool IsLocalFileTheSameVersion(DocVersion ver, string fpath)
    {
        return true;
    }

    /// <summary>
    /// Every head-revision check reports that the local copy holds the head revision and its data.
    /// </summary>
    public bool HaveHeadRevision(PnPProjectFile pfile)
    {
        return true;
    }

    public bool HaveHeadRevisionData(PnPProjectFile pfile)
    {
        return true;
    }

    public bool HaveHeadRevision(string fpath)
    {
        return true;
    }

    public bool HaveHeadRevision(DocFile file, string fpath)
    {
        return true;
    }

    /// <summary>
    /// No head revision is reported deleted, whether the question comes by project file, DocFile or
    /// path.
    /// </summary>
    public bool IsHeadRevisionDeleted(PnPProjectFile pfile)
    {
        return false;
    }

    public bool IsHeadRevisionDeleted(DocFile docfile)
    {
        return false;
    }

    public bool IsHeadRevisionDeleted(string pfath)
    {
        return false;
    }

    /// <summary>
    /// Metadata transfer in either direction throws NotSupported.
    /// </summary>
    public void DownloadProjectMetadata(PlantProject prj, MetadataSyncHandler handler)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void SubmitProjectMetadata(PlantProject prj, string comments, MetadataSyncHandler handler)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Every DownloadHeadRevision overload throws, including the multi-project one at the end of
    /// the class.
    /// </summary>
    public void DownloadHeadRevision(Project prj, bool bFoldersOnly, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void DownloadHeadRevision(Project prj, StringCollection guids, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void DownloadHeadRevision(PnPProjectFolder folder, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void DownloadHeadRevision(Project prj, string guid, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Submitting, creating or fetching labels, and auditing all throw; Audit never produces a
    /// CompressAuditError value.
    /// </summary>
    public void Submit(Project prj, string notes, SyncHandler syncHandler, out PnPSyncConflicts conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public DocLabel CreateLabel(PlantProject prj, string name)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public void GetLabel(PlantProject prj, DocLabel label)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    public Project.CompressAuditError Audit(Project prj, PnPProjectAuditionEventHandler handler)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Upgrading does nothing for any project.
    /// </summary>
    public void Upgrade(PlantProject plantPrj) { }

    /// <summary>
    /// Reads the path straight from the project file and gives an empty string for null instead of
    /// throwing. This method and LocalResolvedFolderPath are the only members here that read their
    /// argument.
    /// </summary>
    public string LocalResolvedFilePath(PnPProjectFile pfile)
    {
        return pfile != null ? pfile.ResolvedFilePath : string.Empty;
    }

    /// <summary>
    /// Uses the same null handling for folders: ResolvedFolderPath when a folder is given, an empty
    /// string otherwise.
    /// </summary>
    public string LocalResolvedFolderPath(PnPProjectFolder pfolder)
    {
        return pfolder != null ? pfolder.ResolvedFolderPath : string.Empty;
    }

    /// <summary>
    /// Notices of added files are ignored.
    /// </summary>
    public void ProjectFileAdded(PnPProjectFile file) { }

    /// <summary>
    /// Choosing a server file by caption and filters throws NotSupported.
    /// </summary>
    public DocFile SelectDocFile(string caption, List<Tuple<string, string>> flts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }

    /// <summary>
    /// Nothing is downloaded, and the empty path means no local file is produced.
    /// </summary>
    public string DownloadNonProjectFile(DocFile dfile, PlantProject plantproj)
    {
        return String.Empty;
    }

    /// <summary>
    /// No thumbnail exists, so callers receive a null stream and must check for it before reading.
    /// </summary>
    public System.IO.Stream GetThumbnail(PnPProjectDrawing dwg)
    {
        return null;
    }

    /// <summary>
    /// Returns an empty string for any folder, since no address can be formed.
    /// </summary>
    public string GetProjectFolderUrl(DocFolder dfolder, PlantProject plantPrj)
    {
        return String.Empty;
    }

    /// <summary>
    /// Both recycle-bin lookups return null rather than throwing.
    /// </summary>
    public DocFolder GetDocRecycleBin()
    {
        return null;
    }

    public string GetDocRecycleBinUri()
    {
        return null;
    }

    /// <summary>
    /// Three events follow, each with a Raise method. Each Raise method fires its event with this
    /// server as sender and null event arguments, so handlers cannot rely on the arguments.
    /// </summary>
    public event NotifyDocumentActivityProgressEventHandler DocProgressEventHandler;
    public void RaiseDocProgressEvent()
    {
        // The null check skips the call when nobody has subscribed; otherwise every subscriber
        // runs on the calling thread before the method returns.
        if (DocProgressEventHandler != null)
        {
            DocProgressEventHandler(this, null);
        }
    }

    public event UnableToSignInEventHandler UnableToSignIn;
    public void RaiseUnableToSignInEvent()
    {
        // Uses the same pattern as RaiseDocProgressEvent: nothing happens without subscribers, and
        // the arguments are null.
        if (UnableToSignIn != null)
        {
            UnableToSignIn(this, null);
        }
    }

    public event FileTransferEventHandler FileTransferHandler;
    public void RaiseFileTransferEvent()
    {
        // Uses the same pattern again, for file-transfer notifications.
        if (FileTransferHandler != null)
        {
            FileTransferHandler(this, null);
        }
    }

    /// <summary>
    /// Accepts any product name and version, including null or empty ones, so this check never
    /// rejects.
    /// </summary>
    public bool IsProductVersionOk(string productName, string productVersion)
    {
        return true;
    }

    /// <summary>
    /// No client is held, so releasing one for any region or session does nothing.
    /// </summary>
    public void ReleaseClient(string region, string sessionId) { }

    /// <summary>
    /// The multi-project download throws before the per-project conflicts dictionary is assigned.
    /// </summary>
    public void DownloadHeadRevision(Project[] prjs, bool bFoldersOnly, bool bCreateFiles, SyncHandler syncHandler,
        out Dictionary<Project, PnPSyncConflicts> conflicts)
    {
        throw new DocumentServiceException(ErrorCode.NotSupported);
    }
}
