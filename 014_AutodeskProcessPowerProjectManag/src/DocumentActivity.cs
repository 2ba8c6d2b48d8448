/*
 * Declares mostly read-only views of server-side objects: cloud hubs and projects, doc projects,
 * folders, files, versions, revisions, labels and revision definitions. It also declares activity
 * and variable-operation enums and error delegates. A DocProject is a DocFile and leads to its
 * project folder. A DocFile points to its DocVersion, which points back to a DocFile, and a
 * DocRevision points to a DocVersion.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;


namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Unknown comes first, so an unset DocumentActivityType (0) reads as Unknown.
    /// </summary>
    public enum DocumentActivityType
    {
        Unknown,
        Added,
        Removed,
        Downloaded,
        Conflicted,
        Updated,
        AcquiringLock,
        Custom,
    }

    public delegate void NotifyDocumentActivityProgressEventHandler(object sender, NotifyDocumentActivityProgressEventArgs args);

    public delegate void ProjectErrorEventHandler(Object sender, ProjectErrorOccurredEventArgs e);
    public delegate void GetVariableValueFailedHandler(Object sender, VariableOperationFailedEventArgs e);
    public delegate void SetVariableValueFailedHandler(Object sender, VariableOperationFailedEventArgs e);

    /// <summary>
    /// Success is 0, and every other member names a kind of failure.
    /// </summary>
    public enum VariableOperationStatus
    {
        Success = 0,
        Failed,
        FailedUnassigned,
        FailedUnresolvable,
        FailedReadOnly,
        FailedNoSource,
    }

    /// <summary>
    /// Hidden from IntelliSense and property grids, unlike DocA360Hub below.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.ComponentModel.Browsable(false)]
    public interface DocA360Project
    {
        string Name { get; }
        string Id { get; }
        string A360ProjectId { get;}
        string RootFolderUrn { get; }
        string HubId { get; }
        string HubName { get; }
        string HubEdition { get; }

        List<string> ProjectAdmins { get; }
        string Region { get; } 
        string BimProjectType { get; }
        
    }

    public interface DocA360Hub
    {
        string A360HubId { get; }
        string Edition { get; }
        string Name { get; }
        string Region { get; } 
    }

    /// <summary>
    /// NotCheckOut is 0, so a zero value means no check-out.
    /// </summary>
    public enum CheckOutByStatus
    {
        NotCheckOut=0,
        CheckOutByMe,
        CheckOutByOther,
        CheckOutByMeInOtherMachine,
    }

    /// <summary>
    /// DocFile already extends DocItem, so DocItem members arrive by both routes; DocProject also
    /// declares its own Name, and a DocProject-typed reference binds to it ahead of DocItem.Name.
    /// </summary>
    public interface DocProject : DocFile, DocItem
    {
        DocFolder ProjectFolder { get; }
        string ProjectFolderUrn { get; }
        string ProjectFolderPath { get; }
        string GetProjectProperty(string propertName);
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        string Id { get; }
        string ProjectId { get; }
        string Name { get; }
        string Description { get; }
    }

    public interface DocFolder : DocItem
    {
        string Path { get; }
        string CreateUserName { get; }
        DateTime CreateDate { get; }
    }

    public interface DocItem
    {
        string Name { get; }
        bool IsCloaked { get; }
        bool IsLocked { get; }
        bool StorageDeleted { get; }
    }

    public interface DocFile: DocItem
    {
        bool CheckedOut { get; }
        /// <summary>
        /// CheckedOutTime is nullable, unlike CheckedInTime.
        /// </summary>
        DateTime? CheckedOutTime { get; }
        string CheckOutMachine { get; }
        string CheckOutLocalSpec { get; }
        DateTime CheckedInTime { get; }
        string CheckedInBy { get; }
        string CheckedOutBy { get; }
        string Comments { get; }
        DateTime ModDate { get; }
        DocVersion Version { get; }
        string RevisionName { get; }
        Int64 Size { get; }
    }

    public interface DocVersion
    {
        string Name { get; }
        bool IsCloaked { get; }
        DateTime CreatedTime { get; }
        string CreatedBy { get; }
        string Comments { get; }
        /// <summary>
        /// Refers from a version to a DocFile, the reverse direction of DocFile.Version.
        /// </summary>
        DocFile Document { get; }
    }

    public interface DocRevision
    {
        string Name { get; }
        DocVersion Version { get; }
    }

    public interface DocLabel
    {
        string Name { get; }
    }

    public interface DocRevDef
    {
        string Name { get; }
        string Description { get; }
        /// <summary>
        /// IsDefault is the only settable member among these server-object interfaces.
        /// </summary>
        bool IsDefault { get; set; }
    }
}
