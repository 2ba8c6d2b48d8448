/*
 * Declares shared vocabulary for document servers: capability and sync-type enums, two handler
 * delegates for sync calls, a factory that creates or loads DocumentServer instances, an internal
 * start and stop service contract, and the ErrorCode list. SyncHandler pairs a SyncType with file
 * conflict resolutions and MetadataSyncHandler with metadata conflict resolutions. DocumentServer
 * takes the first in file-level operations and the second in project-wide and metadata operations.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Labels = Autodesk.ProcessPower.ProjectManager.PnPProjectAuditionEventArgs.Labels;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Queried through DocumentServer.SupportCapability; Authentication is 0, so an unset
    /// Capabilities value reads as Authentication.
    /// </summary>
    public enum Capabilities
    {
        Authentication = 0,
        CheckOutCheckIn,
        Revisions,
        Labels,
    }

    public enum SyncType
    {
        CheckInDrawing = 0,
        CheckInDrawings,
        AddDrawing,
        CheckOut,
        CheckOutMetadata,
        CheckInMetadata,
    }

    public delegate void SyncHandler(SyncType type, SyncConflictsResolution args);
    public delegate void MetadataSyncHandler(SyncType type, SyncMetadataConflictsResolution args);

    public interface PnPDocumentServerFactory
    {
        /// <summary>
        /// Load takes a file name, as DocumentServer.Serialize does.
        /// </summary>
        DocumentServer CreateInstance();
        DocumentServer CreateInstance(string projectId);
        DocumentServer Load(string fname);
    }

    /// <summary>
    /// Internal, so only this assembly can implement or call it; both methods report their outcome
    /// as a bool.
    /// </summary>
    internal interface IService
    {
        bool Initialize();
        bool Terminate();
    }
    
    /// <summary>
    /// NoError is 0, so a default or zero-initialized ErrorCode means success; the rest number
    /// upward from Failed = 1 in declaration order, so inserting a member shifts every later value.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        Failed,
        InvalidLogin,
        NotSupported,
        FailedToSignIn,
        LicensingError,
        RelativePathMustBeSpecified,
        FileAlreadyExists,
        FolderAlreadyExists,
        LocalFileDoesNotExist,
        AlreadySignedIn,
        WrongProjectFolder,
        FolderDoesNotExist,
        NotLoggedIn,
        FailedToGetFolder,
        FailedToGetFile,
        FileNotCheckedOut,
        FailedToSynchronizeDrawingData,
        NoReferenceToServerFile,
        VersionIrrelevant,
        FileInUse,
        LocalDirectoryAlreadyExists,
        FileAlreadyCheckedOut,
        MasterProjectItemDoesNotExist,
        FailedToCreateFolder,
        FailedToConnectToMasterDatabase,
        ProjectAlreadyExists,
        SyncCanceled,
        FailedToCheckOut,
        FailedToCheckIn,
        NotCheckedOut,
        PermissionDenied,
        CheckOutLocally,
        FailedToMoveFile,
        LogiInDataDoesNotMatch,
        ConnectionLost,
        ServiceUnavailable,
        FailedToDownloadProject,
        FailedToCreateMasterDatabase,
        FailedToCreateFileRevision,
        OperationFailedFileIsCheckedOut,
        ProjectFolderIsNotEmpty,
        TimeoutExpired,
        AddFolderLibraryRelationshipInvalid,
        FolderNameInvalid,
        WorkgroupDoesNotHaveAdminOwnership,
        WorkgroupDoesNotHaveObjectOwnership,
        NotProjectDrawing,
        ProjectDrawingSequenceMismatch,
        ProjectItemIsNotOnSite,
        ProjectMetadataIsNotOnSite,
        ProjectIsLocked,
        FailedToDownloadFile,
        FailedToDeleteFile,
        FailedToDeleteFolder,
        FailedToRenameFile,
        FailedToRecycleFile,
        EntitlementDenied,
        ProductVersionDenied,
        LocalFileAlreadyExists,
    }
}
