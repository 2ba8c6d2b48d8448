/*
 * Defines the contract for a document server that stores a plant project remotely, plus the event
 * delegates and enums its callers use. Callers sign in or obtain a DocLogIn, enable or download a
 * project, then map local PnPProject items to DocFolder and DocFile objects to add, check out,
 * check in, revise and download them. File-level operations take a SyncHandler and return
 * conflicts through an out PnPSyncConflicts, while project-wide and metadata operations take a
 * MetadataSyncHandler. The server object also carries settable region, project and session state.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using Labels = Autodesk.ProcessPower.ProjectManager.PnPProjectAuditionEventArgs.Labels;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Values start at 1, so default(LifeCycleAccessPermission), which is 0, matches no member;
    /// HasLifeCycleStatePermissionTo checks one of these against a DocItem.
    /// </summary>
    public enum LifeCycleAccessPermission
    {
        AllowRead = 1,
        AllowWrite = 2,
        AllowDelete = 3,
    }


    /// <summary>
    /// Extends IDisposable, so holders should dispose the server when they are done with it.
    /// </summary>
    public interface DocumentServer: IDisposable
    {
        string Name { get; }
        StringCollection ConnectionParameters { get; }
        object GetParameter(string parname);
        bool IsWorkingFolderEnforced { get; }
        bool IsProductVersionOk(string productName, string productVersion);
        string RequiredWorkingFolder { get; }

        bool ReadyForUse { get;}

        /// <summary>
        /// These four properties are settable, so this state lives on the server object and can
        /// change between calls; DocA360Project exposes Region and BimProjectType under matching
        /// names.
        /// </summary>
        string Region { get; set; }
        string ProjectId { get; set; }
        string A360BimProjectType { get; set; }
        string SessionId { get; set; }

        bool HasPermissionTo(AccessPermission perm);
        bool HasLifeCycleStatePermissionTo(DocItem item, LifeCycleAccessPermission perm);
        /// <summary>
        /// Omitting newPlantProjectId passes null.
        /// </summary>
        void SubscribePubnub(string newPlantProjectId = null);
        void ReleaseClient(string region, string sessionId);
        void Serialize(string fname);
        
        /// <summary>
        /// Unlike the DocLogIn select methods, the token here has no default and must be passed;
        /// assoc keys each project file to its association list, the same shape the batch CheckIn
        /// overload takes.
        /// </summary>
        DocFolder EnableProject(PlantProject project, string mdburl,
                                    string docFolder, object data,
                                    Dictionary<PnPProjectFile, List<ProjectFileAssociation>>
                                assoc, System.Threading.CancellationToken ct);
        
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        void AddSiteMasterDatabaseLink(DocProject project,
                                       string projectpart,
                                       string Server,
                                       string sitemasterdb);
        
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        void RemoveSiteMasterDatabaseLink(DocProject project,
                                          string projectpart,
                                          string Server);

        /// <summary>
        /// Hidden overload that adds bShallow; the visible overload below takes only the project
        /// and the local path.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        PlantProject DownloadProject(DocProject docprj, string localpath, bool bShallow);
        
        PlantProject DownloadProject(DocProject docprj, string localpath);

        string GetProjectStyleFolderURN(string style);

        string DownloadIsoStyles(DocProject docprj, string localpath);

        void DisableProject(PlantProject prj);
        bool ValidateLocalWorkspace();
        DocProject CheckOutProject(PlantProject prj);
        void CheckInProject(PlantProject prj, string comments, MetadataSyncHandler handler);

        /// <summary>
        /// Undo checkout project and its items 
        /// </summary>
        /// <param name="bAdmin">True to undo checkout all without checking whether its the same user who checked out, default to false</param>
        void UndoCheckOutProject(PlantProject prj,  MetadataSyncHandler handler, 
            bool bAdmin = false);

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        void ReconcileProjectDatabase(PlantProject prj);

        void UpdateProjectFiles(PlantProject prj, ChangedFiles files, string comments, MetadataSyncHandler handler);

        bool IsLocalProjectTheSame(PlantProject prj, bool bRefresh = false);
        void LocalProjectModified(PlantProject prj);
        DocProject GetDocProject(PlantProject prj);
        DocProject GetDocProject(string path);
        Int64 GetProjectSize(DocProject prj);
        Tuple<string, string> GetProjectVersion(PlantProject plantProj);
        
        bool ProjectCheckedOutByMe(PlantProject prj);

        /// <summary>
        /// Returns one of four CheckOutByStatus states, so it can tell a check-out by another user
        /// from one by the same user on another machine, where ProjectCheckedOutByMe gives only a
        /// bool.
        /// </summary>
        CheckOutByStatus ProjectCheckedOutByType(PlantProject prj);

        bool IsLocalPlantProjectOutOfSync(PlantProject prj);
        
        ProjectDifferences GetToLocalDiffs(Project prj);
        
        bool IsLocalProjectOutOfSync(Project prj);

        /// <summary>
        /// There are two sign-in paths: SignIn with a URL alone, or SignIn with a DocLogIn such as
        /// the one LogIn returns.
        /// </summary>
        DocLogIn LogIn();
        bool IsLoggedIn();
        void SignIn(string url);
        void SignIn(DocLogIn login, string url);
        void SignOut();
        bool SignedIn { get; }
        string SignInUrl { get; }

        string RootFolderName { get; }
        
        DocProject[] GetDocProjects();
        StringCollection GetChildFolders(string vaultDir);
        bool IsValidDocFolderForPlantProjects(string vaultDir);
        void ManageProject(PlantProject plantProj);
        string ProjectName { get; }

        /// <summary>
        /// SupportCapability takes a Capabilities value, so callers can ask whether check-out,
        /// revisions or labels are supported before using those members.
        /// </summary>
        bool SupportCapability(Capabilities capability);
        DocFolder CreateProjectFolder(string projectName);
        DocFolder CreateFolder(DocFolder parent, string name);
        DocFolder[] FindFolders(DocFolder parent, string name, bool shallow);

        DocFolder GetDocFolder(PnPProjectFolder folder);
        DocFolder GetDocFolder(string folderpath);
        
        DocFolder GetParentDocFolder(DocFolder folder);
        DocFolder GetFileDocFolder(DocFile file);
        DocFolder GetProjectFolder();

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        void InvalidateCache(bool bDeep);
        DocItem[] GetDocItems(DocFolder parent);
        DocFolder[] GetDocFolders(DocFolder parent);
        
        DocFile AddFile(DocFolder folder, string docname, string docpath, string comments);
        void AddNonProjectFile(DocFolder folder, string filename, string comments);

        /// <summary>
        /// Every method with an out PnPSyncConflicts must assign it before returning normally, so
        /// callers can read it right after the call; if the method throws, nothing is returned
        /// through it.
        /// </summary>
        DocItem AddProjectItem(PnPProjectItem projectItem, string comments, bool bKeepCheckedOut,
                               SyncHandler syncHandler, List<ProjectFileAssociation> assoc, out PnPSyncConflicts conflicts);
        
        /// <summary>
        /// Hidden overload that adds bSyncMasterDb; the visible overload above omits it.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        DocItem AddProjectItem(PnPProjectItem projectItem, string comments,
                               bool bKeepCheckedOut, bool bSyncMasterDb,
                               SyncHandler syncHandler, List<ProjectFileAssociation>
                                   assoc, out PnPSyncConflicts conflicts);

        /// <summary>
        /// Takes the target DocFolder explicitly and exposes bSyncMasterDb directly.
        /// </summary>
        DocItem AddProjectFileToFolder(PnPProjectDrawing dwg, string comments, DocFolder folder,
                                       bool bSyncMasterDb, SyncHandler syncHandler,
                                       out PnPSyncConflicts conflicts);
        
        void RemoveFile(DocFolder folder, DocFile file);
        void RemoveProjectItem(PnPProjectItem projectItem);
        /// <summary>
        /// The single-argument overload takes no isRecycle flag; RemoveProjectItems applies one
        /// isRecycle choice to the whole array.
        /// </summary>
        void RemoveProjectItem(PnPProjectItem projectItem, bool isRecycle);
        void RemoveProjectItems(PnPProjectItem[] projectItems, bool isRecycle);
        void UpdateProjectItemParent(PnPProjectItem projectItem, PnPProjectFolder newparent, bool bMoveFolderOnDisk);
        void RenameProjectItem(PnPProjectItem projectItem, string name, bool bRenameFolderOnDisk);
        void CheckOut(PnPProjectFile projectFile, string comments, bool downloadFile, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void CheckIn(PnPProjectItem projectItem, string comments, bool bKeepCheckedOut, SyncHandler syncHandler, List<ProjectFileAssociation> assoc, out PnPSyncConflicts conflicts);
        /// <summary>
        /// Batch form of CheckIn: per-file associations travel in a dictionary keyed by
        /// PnPProjectFile instead of a single list.
        /// </summary>
        void CheckIn(PnPProjectFile[] projectItems, string comments, bool bKeepCheckedOut, SyncHandler syncHandler, Dictionary<PnPProjectFile, List<ProjectFileAssociation>> assoc, out PnPSyncConflicts conflicts);

        /// <summary>
        /// bForce comes after the out parameter, so it cannot be skipped and callers pass it after
        /// the conflicts variable.
        /// </summary>
        void UndoCheckOut(PnPProjectFile projectItem, SyncHandler syncHandler, out PnPSyncConflicts conflicts, bool bForce);
        void Reconcile(PnPProjectFile projectFile, DocFile docfile);

        bool CheckedOutByMe(PnPProjectFile pfile);
        bool CheckedOutByMe(DocFile docfile);
        void ClearLocalCheckOutStatus(PnPProjectFile file);

        bool IsUnderDocumentControl(PnPProjectFile pfile);
        bool WasAddedToServer(PnPProjectItem pitem);
        bool IsNewDuplicate(PnPProjectFile pfile);
        bool IsOnSite(PnPProjectFile pfile);
        string GetFilePath(PnPProjectFile pitem);
        bool IsCloaked(PnPProjectItem pitem);

        void SetAssociations(PnPProjectFile item, ProjectFileAssociation[] assocs, string comments);
        /// <summary>
        /// The DocVersion argument selects the version whose associations are returned; the second
        /// overload addresses the file by DocFile, part name and guid instead of a PnPProjectFile.
        /// </summary>
        ProjectFileAssociation[] GetAssociations(PnPProjectFile item, DocVersion ver);
        ProjectFileAssociation[] GetAssociations(DocFile docfile, string partname, string guid, DocVersion ver);

        DocFile GetDocFile(PnPProjectFile projectItem);
        
        /// <summary>
        /// GetDocFile resolves a server file in several ways: from a project file, optionally at a
        /// given version; from a relative path, optionally under a folder; or from an absolute
        /// server path.
        /// </summary>
        DocFile GetDocFile(PnPProjectFile projectItem, DocVersion ver);
        
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        DocFile GetDocFile(DocFile dfile, DocVersion ver);
        DocFile GetDocFile(string relpath);
        DocFile GetDocFile(DocFolder folder, string relath);
        DocFile GetDocFileByServerPath(string abspath);
        DocFile[] GetDocFiles(PnPProjectFile[] pitems);
        DocFile[] GetCheckedOutFiles(PnPProjectFolder folder);
        void AttachVisualization(PnPProjectFile pfile, string visualizationFile);
        DocLabel[] FetchLabels();
        DocRevDef[] GetRevisionDefinitions();
        string[] GetNextFileRevisionNumber(PnPProjectFile pfile, DocRevDef revdef);
        string[] GetNextFileRevisionNumber(DocFile docfile, DocRevDef revdef);
        /// <summary>
        /// Takes three arrays whose lengths the signature does not tie together: files, revision
        /// definitions and revision numbers, for which GetRevisionDefinitions and
        /// GetNextFileRevisionNumber return matching types.
        /// </summary>
        void ReviseDocFiles(PnPProjectFile[] pfiles, DocRevDef[] revdefs, string[] revnumbers, string comments);
        void ReviseDocFiles(DocFile[] docfile, DocRevDef[] revdefs, string[] revnumbers, string comments);
        /// <summary>
        /// Revisions and versions can each be listed from a PnPProjectFile or from a DocFile.
        /// </summary>
        DocRevision[] SelectDocumentRevisions(PnPProjectFile item, bool bReleased);
        DocRevision[] SelectDocumentRevisions(DocFile docitem, bool bReleased);
        DocVersion[] SelectDocumentVersions(PnPProjectFile item);
        DocVersion[] SelectDocumentVersions(DocFile docitem);
        DocVersion GetLatestDocumentVersion(PnPProjectFile item);
        DocVersion GetLatestDocumentVersion(DocItem docitem);
        /// <summary>
        /// bSync and bResetTimeStamp come after the out parameter, so every call must pass them;
        /// the DocFile overload below writes to an explicit localpath and takes no handler.
        /// </summary>
        void DownloadDocVersion(PnPProjectFile file, DocVersion ver, SyncHandler syncHandler, out PnPSyncConflicts conflicts, bool bSync, bool bResetTimeStamp);
        void SubmitProjectItems(Project prj, string comments, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void SubmitProjectItems(Project prj, StringCollection guids, string comments, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void DownloadDocVersion(DocFile docfile, DocVersion ver, string localpath);
        /// <summary>
        /// Returns the whole file through an out byte array, so all of its content is held in
        /// memory at once.
        /// </summary>
        void DownloadDocFile(DocFile docfile, out byte[] bytes);

        /// <summary>
        /// IsLocalFileTheSame and HaveHeadRevision come in overloads for a project file, a path,
        /// and a DocFile paired with a local path; IsLocalFileTheSameVersion compares against a
        /// single DocVersion.
        /// </summary>
        bool IsLocalFileTheSame(PnPProjectFile pfile);
        bool IsLocalFileTheSame(PlantProject prj, string fpath);
        bool IsLocalFileTheSame(DocFile file, string fpath);
        bool IsLocalFileTheSameVersion(DocVersion ver, string fpath);
        bool HaveHeadRevision(PnPProjectFile pfile);
        bool HaveHeadRevisionData(PnPProjectFile pfile);
        bool HaveHeadRevision(string fpath);
        bool HaveHeadRevision(DocFile file, string fpath);

        bool IsHeadRevisionDeleted(PnPProjectFile pfile);
        bool IsHeadRevisionDeleted(DocFile docfile);
        bool IsHeadRevisionDeleted(string pfath);

        // Caching synchronization

        void DownloadProjectMetadata(PlantProject prj, MetadataSyncHandler handler);
        /// <summary>
        /// Project metadata moves with a MetadataSyncHandler, while DownloadHeadRevision and Submit
        /// below move items with a SyncHandler and report PnPSyncConflicts.
        /// </summary>
        void SubmitProjectMetadata(PlantProject prj, string comment, MetadataSyncHandler handler);
        /// <summary>
        /// The overloads scope the download to a whole project, a set of guids, one folder, one
        /// guid, or several projects.
        /// </summary>
        void DownloadHeadRevision(Project prj, bool bFoldersOnly, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void DownloadHeadRevision(Project prj, StringCollection guids, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void DownloadHeadRevision(PnPProjectFolder folder, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        void DownloadHeadRevision(Project prj, string guid, bool bCreateFiles, SyncHandler syncHandler, out PnPSyncConflicts conflicts);
        /// <summary>
        /// With several projects, conflicts come back per project in a dictionary keyed by Project.
        /// </summary>
        void DownloadHeadRevision(Project[] prjs, bool bFoldersOnly, bool bCreateFiles, SyncHandler syncHandler, out Dictionary<Project, PnPSyncConflicts> conflicts);
        void Submit(Project prj, string notes, SyncHandler syncHandler, out PnPSyncConflicts conflicts);

        DocLabel CreateLabel(PlantProject prj, string name);
        void GetLabel(PlantProject prj, DocLabel label);

        /// <summary>
        /// Returns Project.CompressAuditError, a type nested in Project and distinct from the
        /// namespace-level CompressAuditError declared beside the audit enums.
        /// </summary>
        Project.CompressAuditError Audit(Project prj, PnPProjectAuditionEventHandler handler);

        void Upgrade(PlantProject plantPrj);
        string LocalResolvedFilePath(PnPProjectFile pfile);
        string LocalResolvedFolderPath(PnPProjectFolder pfile);
        DocFile SelectDocFile(string caption, List<Tuple<string, string>> flts);
        void ProjectFileAdded(PnPProjectFile file);

        /// <summary>
        /// Download remote non-project file into local non-project project folder
        /// return the file path or empty string
        /// </summary>
        string DownloadNonProjectFile(DocFile dfile, PlantProject plantproj);
        Stream GetThumbnail(PnPProjectDrawing dwg);

        string GetProjectFolderUrl(DocFolder dfolder, PlantProject plantPrj);
        DocFolder GetDocRecycleBin();
        string GetDocRecycleBinUri();

        /// <summary>
        /// There are three events, for progress, sign-in failure and file transfer, and each uses a
        /// delegate declared in this namespace.
        /// </summary>
        event NotifyDocumentActivityProgressEventHandler DocProgressEventHandler;
        event UnableToSignInEventHandler UnableToSignIn;
        event FileTransferEventHandler FileTransferHandler;
    }

    public delegate void AddOrRemoveDrawingEventHandler(object sender, AddOrRemoveDrawingEventArgs args);
    public delegate void DrawingBeginAddEventHandler(object sender, DrawingBeginAddEventArgs args);
    public delegate void DrawingEndAddEventHandler(object sender, DrawingEndAddEventArgs args);
    public delegate void DrawingToBeRemovedEventHandler(object sender, DrawingToBeRemovedEventArgs args);
    public delegate void PipeSpecsModifiedEventHandler(object sender, PipeSpecsEventArgs args);
    public delegate void SpecDrivenPnIdProjectTypeChangedEventHandler(object sender, SpecDrivenPnIdProjectTypeEventArgs args);
    public delegate void PnPObjectPropertyEventHandler(object sender, PnPObjectPropertyEventArgs e);
    public delegate void DocFileDownloadingEventHandler(object sender, DocFileDownloadingEventArgs args);
    public delegate void FileTransferEventHandler(object sender, FileTransferEventArgs args);
    /// <summary>
    /// This delegate and UnableToSignInDocumentManagerEventHandler share a signature but are
    /// distinct delegate types, so an instance of one cannot be assigned to the other without
    /// wrapping it.
    /// </summary>
    public delegate void UnableToSignInEventHandler(object sender, UnableToSignInEventArgs args);
    public delegate void UnableToSignInDocumentManagerEventHandler(object sender, UnableToSignInEventArgs args);
    /// <summary>
    /// Starts at 1, so the default value 0 has no name.
    /// </summary>
    public enum PnPObjectPropertyEventType
    {
        GetValue = 1,
        SetValue = 2,
        Validate = 3,
    }


    /// <summary>
    /// Flags: SyncUp | SyncDown gives 3 for both directions, and Unknown (0) means neither.
    /// </summary>
    [Flags]
    public enum CollectChangedSettingFilesSetting { Unknown = 0, SyncUp = 1, SyncDown = 2 };
    /// <summary>
    /// The hide and show handlers share the DownloadProgressEventArgs signature but are distinct
    /// delegate types.
    /// </summary>
    public delegate void HideDownloadProgressEvenHandler(object sender, DownloadProgressEventArgs args);
    public delegate void ShowDownloadProgressEvenHandler(object sender, DownloadProgressEventArgs args);


}
