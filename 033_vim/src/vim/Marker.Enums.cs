/*
 * Declares, inside the partial Marker class, the enumerations for operations and rights,
 * permission roles, priorities, properties, statuses and visibility. OP numbers each operation in
 * declaration order and then adds alias names that reuse those values, so several names can stand
 * for one right. PermissionRole is a bit-flag set whose members can be combined. The other enums
 * are plain ordered lists whose zero member is the default value.
 */
namespace vim {
public partial class Marker {
    /// <summary>
    /// Members get consecutive integers from CreateMarker = 0, so ManageIssueWorkflows is 90 and
    /// SIZE is 91. Inserting or reordering a member before the aliases shifts every later value and
    /// every alias built from it, including those written as comment_read + 1 or DownloadUserAssets
    /// + 1. An alias is the same value as its target, so Create == CreateMarker. Two aliased names
    /// cannot both be case labels in one switch, and ToString on a shared value may return either
    /// name.
    /// </summary>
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
        /// <summary>
        /// SIZE counts only the 91 members above it. The names after it keep counting:
        /// AttachUAFProject is 92 and comment_read is 112, which is the base for the computed
        /// values below.
        /// </summary>
        SIZE, AttachUAFProject, CloudExpertModifyHierarchy, CloudWriteAccess, DEFAULT, DetachUAFProject, OwnIssueCreateAttribute, OwnIssueUpdateAttribute, ProjectChangeRegularIssuesCreationDisabled, SetPublicValuesAttribChanged, SetPublicValuesValueChanged, SetTitle, SheetsEditView, SheetsModifySettings, TracksEditSettings, ViewpointEditSettings, none, ProjectAttachBox, ProjectAttachSharePoint, ProjectDetachBox, ProjectDetachSharePoint, comment_read, CAD /* 042 SceneTab: merging a model into a scene */
        , ExternalGeneralResourcesLinksUse = AttachProjectToProcore, ExternalGeneralResourcesLinksUpdate = ChangeProjectConnectionToProcore, ExternalGeneralResourcesLinksDelete = DetachProjectFromProcore // 015 Procore's names of its link rights
        , DownloadUserAssets = comment_read + 1 // the scene picker's (034) right to download a scene
        , topviews = EditViewpoints // 020's scene access: the viewpoints right
        , Edit = DownloadUserAssets + 1, IndexFTS, READ_SCHEDULE, PROJECT_GRIDS, export, change_milestone_or_points, OPR_EDIT_SETTINGS, ExportToCAD, ManageLighting, OP_SUBMIT_MODEL, MapGridLinkInitialize, PROJECT_TRANSFORM, REVIT, Zones // the viewer's (047) own rights
        , OP_165_CLASH_DETECTION_ADMIN = ClashTestAdmin, TEST_EDIT = ClashTestAdmin, Clash_admin = ClashTestAdmin, e_cntrl_clsh = ClashTestAdmin, OP_197_CLASH_DETECTION_DELETE_UNLOCK = ClashTestAdmin, OP_198_CLASH_DETECTION_CREATE = CreateClashTest, OP_203_CLASH_DETECTION_WRITE_VISIBLE = ViewPublicClashTest, eClashAddMetadata = ChangeClash // the viewer's clash rights
        , AttachToProcore = AttachIssueToProcore, DetachFromProcore = DetachIssueFromProcore, VIM_MARKER_PROPERTY_PRESET_SHARE = ManageIssuePreset, Share = ManageIssuePreset, Create = CreateMarker, UPDATE = EditMarkup, DELETE = DeleteMarker, TAG = ManageIssueTagsAcrossProject, Issue_ManageRegularIssuesState = ProjectChangeRegularIssuesCreationDisabled // the viewer's issue rights
        , Create_Viewpoint = EditViewpoints, CREATE_MODEL_VIEWPOINTS = EditViewpoints, AddViewpoints = EditViewpoints, UpdateViewpoint = EditViewpoints, SetHomeViewpoint = EditViewpoints, PrjTrackAdd = EditVideotracks, SECTIONS = ChangeSectioncuts // the viewer's view rights
        , RENAME = ChangeMetadata, READ_SHARED_PROJECT_INFO = ChangeMetadata, PROJECT_EDIT = ChangeMetadata, SEND = ChangeProjectOwner, VIEW_OPEN_PROJECT = RevertProjectToOlderRevision // the viewer's project rights
        , OPR_MANAGE_ATTRIBS = ManageFavoriteAttribs, SHARE = ManageObjectProperties, pojWizardUpdateAll = ManageSearchSets, UPDATE_SHARED_SEARCH_SET = ManageSearchSets, MODIFY_SEARCH_SET = ManageSearchSets, shared_search_set_editing = ManageSearchSets // the viewer's properties and search set rights
    }

    /// <summary>
    /// Each role holds its own bit, so roles combine with |. For example, Author | User is 5, and
    /// HasFlag(User) is true for it.
    /// </summary>
    [System.Flags]
    public enum PermissionRole {
        /// <summary>
        /// No member is 0, so default(PermissionRole) matches none of the named roles.
        /// </summary>
        Author = 1,
        Assigned = 2,
        User = 4,
        /// <summary>
        /// editProject is the same bit as User, so testing either name gives the same result.
        /// </summary>
        editProject = User, // project rights are checked for the user role (Project.IsEnable)
    };

    /// <summary>
    /// Values rise from None = 0 to Blocker = 5 in declaration order, so &lt; and &gt; compare
    /// priorities by that order. A default PriorityEnum is None.
    /// </summary>
    public enum PriorityEnum {
        None,
        Trivial,
        Minor,
        Major,
        Critical,
        Blocker
    };

    /// <summary>
    /// Test is 0 and Space is 10, so SIZE is 11, the number of fixed properties before it.
    /// </summary>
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
        /// <summary>
        /// CUSTOM through CUSTOM4 follow SIZE as 12 to 16. Inserting a fixed property above SIZE
        /// moves SIZE and all five custom values up by one.
        /// </summary>
        SIZE,
        CUSTOM, CUSTOM1, CUSTOM2, CUSTOM3, CUSTOM4 // the viewer's (047) five custom properties
    };

    /// <summary>
    /// Open = 0 is the default status, and the states run to Closed = 3.
    /// </summary>
    public enum StatusEnum {
        /// <summary>
        /// In_Progress and CHECKED are aliases for 1 and 2. Enum.Parse of "CHECKED" therefore
        /// yields Solved, and formatting either shared value may print either of its names.
        /// </summary>
        Open,
        InProgress,
        Solved,
        Closed
        , In_Progress = InProgress, CHECKED = Solved // the viewer's (047) names
    };

    /// <summary>
    /// All is 0, so an unset VisibilityEnum means All. Watchers is 1.
    /// </summary>
    public enum VisibilityEnum {
        All,
        Watchers
    };
}
}
