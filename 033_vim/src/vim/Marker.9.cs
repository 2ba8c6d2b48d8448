namespace vim {
public partial class Marker {
    public enum OP {
        CreateMarker,
        CreateTag,
        CreateComment,
        DeleteMarker,
        EditReporter,
        EditTitle,
        EditStatus,
        EditAssigned,
        EditWatchers,
        EditIAmWathcher,
        EditVisibility,
        EditTags,
        EditDeadline,
        EditMarkup,
        CloseIssue,
        Edit3d,
        Append3d,
        Edit2d,
        Append2d,
        EditVideotracks,
        EditViewpoints,
        ViewPublicIssue,
        ManageProjectRights,
        RevertProjectToOlderRevision,
        ChangeProjectOwner,
        CreateProject,
        DeleteProject,
        InviteNewLicenseMember,
        ChangeGuest,
        ChangeCollaborator,
        ChangeContentCreator,
        ChangeAdministrate,
        ChangeSuperAdministrate,
        ChangeMetadata,
        ControlSyncVimed,
        ArchiveProject,
        ManageIssueTagsAcrossProject,
        ChangeCamera,
        ChangeSelection,
        ChangeSectioncuts,
        ChangeClash,
        ChangeVisibilitySelection,
        ChangePhaseSelection,
        ChangeColorSelection,
        ChangeSheet,
        EditPriority,
        ManageIssueFilterSet,
        ExportSheetsToPdf,
        ExportProjectToExe,
        ChangeInternalProperties,
        ChangeStampColor,
        ChangeStampAbbr,
        ChangeStampScale,
        ManageIssuePreset,
        AttachProjectToProcore,
        AttachIssueToProcore,
        DetachIssueFromProcore,
        DetachProjectFromProcore,
        ChangePin,
        ChangeProjectConnectionToProcore,
        AttachProjectToBox,
        DetachProjectFromBox,
        ChangeConnectedShortcutsToExternalService,
        AppendCDELink,
        DeleteCDELink,
        AttachProjectToForge,
        DetachProjectFromForge,
        ManageSearchSets,
        ManageFavoriteAttribs,
        ManageObjectProperties,
        AssignObjectProperties,
        ManageAppearanceTemplates,
        AllowClashSync,
        ExportProjectToIfc,
        ClashTestAdmin,
        CreateClashTest,
        ViewPublicClashTest,
        EditIssuePositionProperties,
        AttachProjectToSharePoint,
        DetachProjectFromSharePoint,
        AttachProjectToAsite,
        DetachProjectFromAsite,
        ChangeDefaultSheet,
        EditCustomType,
        AddAlignments,
        AttachProjectToAconex,
        DetachProjectFromAconex,
        EditIssueCustomStatus,
        ManageAlignments,
        ManageSharedEntities,
        ManageIssueWorkflows,
        SIZE, AttachUAFProject, CloudExpertModifyHierarchy, CloudWriteAccess, DEFAULT, DetachUAFProject, OwnIssueCreateAttribute, OwnIssueUpdateAttribute, ProjectChangeRegularIssuesCreationDisabled, SetPublicValuesAttribChanged, SetPublicValuesValueChanged, SetTitle, SheetsEditView, SheetsModifySettings, TracksEditSettings, ViewpointEditSettings, none, ProjectAttachBox, ProjectAttachSharePoint, ProjectDetachBox, ProjectDetachSharePoint, comment_read, CAD /* 042 SceneTab: merging a model into a scene */
        , ExternalGeneralResourcesLinksUse = AttachProjectToProcore, ExternalGeneralResourcesLinksUpdate = ChangeProjectConnectionToProcore, ExternalGeneralResourcesLinksDelete = DetachProjectFromProcore // 015 Procore's names of its link rights
        , DownloadUserAssets = comment_read + 1 // the scene picker's (034) right to download a scene
        , topviews = EditViewpoints // 020's scene access: the viewpoints right
    }

    [System.Flags]
    public enum PermissionRole {
        Author = 1,
        Assigned = 2,
        User = 4,
    };

    public enum PriorityEnum {
        None,
        Trivial,
        Minor,
        Major,
        Critical,
        Blocker
    };

    public enum PropEnum {
        Test,
        SourceFile,
        Category,
        Discipline,
        Level,
        GridLine1,
        GridLine2,
        Room,
        Zone,
        Area,
        Space,
        SIZE
    };

    public enum StatusEnum {
        Open,
        InProgress,
        Solved,
        Closed
    };

    public enum VisibilityEnum {
        All,
        Watchers
    };
}
}
