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
        , Stamp_ABR = ChangeStampAbbr, issue_set_stampInfo = ChangeStampAbbr, issue_set_stampColor = ChangeStampColor // the viewer's (047) stamp field: its rights are checked with the abbreviation operation
        // The viewer's (044/047) issue info fields' names of the issue edit rights.
        , OP_ASSIGNED = EditAssigned, change_assignee = EditAssigned, OP_DEADLINE = EditDeadline, change_due = EditDeadline
        , MANAGE_PRIORITY = EditPriority, F_EDIT_PRIORITY = EditPriority, PRIORITY = EditPriority, MANAGE_REPORTER = EditReporter, H_EDIT_REPORTER = EditReporter
        , Stamp_Color = ChangeStampColor, D_EDIT_ACCESS = EditVisibility, B_EDIT_WATCHERS_SET_MYSELF_ONLY = EditIAmWathcher, Issue_IAmWatcher = EditIAmWathcher
        , C_EDIT_WATCHERS_SET_ANY = EditWatchers, Issue_Watchers = EditWatchers, G_EDIT_TAGS = EditTags, EDIT_TAGS = EditTags, change_tags = EditTags
        , A_EDIT_TAGS_SET_ADD_NEW_TAGS = ManageIssueTagsAcrossProject, E_EDIT_TITLE_VALUE = EditTitle, M_EDIT_DEFAULT_SHEET = ChangeDefaultSheet
        , OP_DEFAULT_SHEET = ChangeDefaultSheet, DEFAULT_SHEET = ChangeDefaultSheet, STATUS = EditStatus, change_state = EditStatus, change_type = EditCustomType
        , UPDATE_COMMENTS = CreateComment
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
