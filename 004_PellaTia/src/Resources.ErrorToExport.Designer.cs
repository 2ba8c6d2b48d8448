namespace PellaTia {
    public partial class Resources {
        
        public static string Error_RegionMismatch {
            get {
                return ResourceManager.GetString("Error_RegionMismatch", resourceCulture);
            }
        }
        
        public static string Error_RegistrationNotConfirmed {
            get {
                return ResourceManager.GetString("Error_RegistrationNotConfirmed", resourceCulture);
            }
        }
        
        public static string Error_Unexpected {
            get {
                return ResourceManager.GetString("Error_Unexpected", resourceCulture);
            }
        }
        
        public static string ErrorLaunchEditor {
            get {
                return ResourceManager.GetString("ErrorLaunchEditor", resourceCulture);
            }
        }
        
        public static string ErrorWaitBrowserSSO {
            get {
                return ResourceManager.GetString("ErrorWaitBrowserSSO", resourceCulture);
            }
        }
        
        public static string ErrorWhileSavingProject {
            get {
                return ResourceManager.GetString("ErrorWhileSavingProject", resourceCulture);
            }
        }
        
        public static string eu_central_1 {
            get {
                return ResourceManager.GetString("eu_central_1", resourceCulture);
            }
        }
        
        public static string eu_central_2 {
            get {
                return ResourceManager.GetString("eu_central_2", resourceCulture);
            }
        }
        
        public static string eu_south_1 {
            get {
                return ResourceManager.GetString("eu-south-1", resourceCulture);
            }
        }
        
        public static string eu_west_1 {
            get {
                return ResourceManager.GetString("eu_west_1", resourceCulture);
            }
        }
        
        public static string eu_west_2 {
            get {
                return ResourceManager.GetString("eu-west-2", resourceCulture);
            }
        }
        
        public static string eu_west_3 {
            get {
                return ResourceManager.GetString("eu-west-3", resourceCulture);
            }
        }
        
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        public static string Export_AdditionalPropertySetOption {
            get {
                return ResourceManager.GetString("Export_AdditionalPropertySetOption", resourceCulture);
            }
        }
        
        public static string Export_AdditionalPropertySets_None {
            get {
                return ResourceManager.GetString("Export_AdditionalPropertySets_None", resourceCulture);
            }
        }
        
        public static string Export_AppendAsNew {
            get {
                return ResourceManager.GetString("Export_AppendAsNew", resourceCulture);
            }
        }
        
        public static string Export_CadTypeIsDifferent {
            get {
                return ResourceManager.GetString("Export_CadTypeIsDifferent", resourceCulture);
            }
        }
        
        public static string Export_ChooseProject {
            get {
                return ResourceManager.GetString("Export_ChooseProject", resourceCulture);
            }
        }
        
        public static string Export_ChooseWhat {
            get {
                return ResourceManager.GetString("Export_ChooseWhat", resourceCulture);
            }
        }
        
        public static string Export_ChooseWhatDesc {
            get {
                return ResourceManager.GetString("Export_ChooseWhatDesc", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ApprovedAt {
            get {
                return ResourceManager.GetString("Export_ColumnName_ApprovedAt", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ApprovedBy {
            get {
                return ResourceManager.GetString("Export_ColumnName_ApprovedBy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Area {
            get {
                return ResourceManager.GetString("Export_ColumnName_Area", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Assignee {
            get {
                return ResourceManager.GetString("Export_ColumnName_Assignee", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_AssigneeDefault {
            get {
                return ResourceManager.GetString("Export_ColumnName_AssigneeDefault", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Author {
            get {
                return ResourceManager.GetString("Export_ColumnName_Author", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_AuthoringSelection {
            get {
                return ResourceManager.GetString("Export_ColumnName_AuthoringSelection", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_AuthoringToolIds {
            get {
                return ResourceManager.GetString("Export_ColumnName_AuthoringToolIds", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Camera {
            get {
                return ResourceManager.GetString("Export_ColumnName_Camera", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CameraPositionByFeet {
            get {
                return ResourceManager.GetString("Export_ColumnName_CameraPositionByFeet", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CameraPositionByMetre {
            get {
                return ResourceManager.GetString("Export_ColumnName_CameraPositionByMetre", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Category {
            get {
                return ResourceManager.GetString("Export_ColumnName_Category", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CDE {
            get {
                return ResourceManager.GetString("Export_ColumnName_CDE", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CenterCoordinatesByFeet {
            get {
                return ResourceManager.GetString("Export_ColumnName_CenterCoordinatesByFeet", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CenterCoordinatesByMetre {
            get {
                return ResourceManager.GetString("Export_ColumnName_CenterCoordinatesByMetre", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashCount {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashCount", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashDetectionStatus {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashDetectionStatus", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Area {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Area", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Grid {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Grid", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Level {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Level", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_NewTitle {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_NewTitle", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Room {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Room", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Space {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Space", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashes_Zone {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashes_Zone", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Approved {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Approved", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Area {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Area", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Grid {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Grid", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Level {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Level", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_NewTitle {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_NewTitle", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_NotReviewed {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_NotReviewed", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_OnHold {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_OnHold", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Priority {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Priority", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Reviewed {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Reviewed", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Room {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Room", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Space {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Space", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Stamp {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Stamp", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Status {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Status", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGroup_Zone {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGroup_Zone", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashGUID {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashGUID", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Clashing {
            get {
                return ResourceManager.GetString("Export_ColumnName_Clashing", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashingStatus {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashingStatus", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashName {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashTest {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashTest", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClashTest_IssueTypeDefault {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClashTest_IssueTypeDefault", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ClosedDate {
            get {
                return ResourceManager.GetString("Export_ColumnName_ClosedDate", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Comment {
            get {
                return ResourceManager.GetString("Export_ColumnName_Comment", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CommentDate {
            get {
                return ResourceManager.GetString("Export_ColumnName_CommentDate", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CommentReporter {
            get {
                return ResourceManager.GetString("Export_ColumnName_CommentReporter", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CoordinatesByFeet {
            get {
                return ResourceManager.GetString("Export_ColumnName_CoordinatesByFeet", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CoordinatesByMetre {
            get {
                return ResourceManager.GetString("Export_ColumnName_CoordinatesByMetre", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Created {
            get {
                return ResourceManager.GetString("Export_ColumnName_Created", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CreatedBy {
            get {
                return ResourceManager.GetString("Export_ColumnName_CreatedBy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CreatedDate {
            get {
                return ResourceManager.GetString("Export_ColumnName_CreatedDate", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_CreatedFrom {
            get {
                return ResourceManager.GetString("Export_ColumnName_CreatedFrom", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Deadline {
            get {
                return ResourceManager.GetString("Export_ColumnName_Deadline", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_DeadlineDefault {
            get {
                return ResourceManager.GetString("Export_ColumnName_DeadlineDefault", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Discipline {
            get {
                return ResourceManager.GetString("Export_ColumnName_Discipline", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Distance {
            get {
                return ResourceManager.GetString("Export_ColumnName_Distance", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ElementIDs {
            get {
                return ResourceManager.GetString("Export_ColumnName_ElementIDs", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Exported {
            get {
                return ResourceManager.GetString("Export_ColumnName_Exported", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_FoundAt {
            get {
                return ResourceManager.GetString("Export_ColumnName_FoundAt", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_GridLocation {
            get {
                return ResourceManager.GetString("Export_ColumnName_GridLocation", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_GroupName {
            get {
                return ResourceManager.GetString("Export_ColumnName_GroupName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Groups {
            get {
                return ResourceManager.GetString("Export_ColumnName_Groups", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_GUID {
            get {
                return ResourceManager.GetString("Export_ColumnName_GUID", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Hierarchy {
            get {
                return ResourceManager.GetString("Export_ColumnName_Hierarchy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ID {
            get {
                return ResourceManager.GetString("Export_ColumnName_ID", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_InternalId {
            get {
                return ResourceManager.GetString("Export_ColumnName_InternalId", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues_Assignee {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues_Assignee", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues_Author {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues_Author", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues_ClashName {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues_ClashName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues_Deadline {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues_Deadline", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Issues_Tags {
            get {
                return ResourceManager.GetString("Export_ColumnName_Issues_Tags", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_IssueTrackerSyncStatus {
            get {
                return ResourceManager.GetString("Export_ColumnName_IssueTrackerSyncStatus", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastClashRunBy {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastClashRunBy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastClashRunDate {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastClashRunDate", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastClosed {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastClosed", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastComment {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastComment", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastInProgress {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastInProgress", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastIssueSyncBy {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastIssueSyncBy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastIssueSyncDate {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastIssueSyncDate", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastSolved {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastSolved", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastSync {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastSync", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LastUpdated {
            get {
                return ResourceManager.GetString("Export_ColumnName_LastUpdated", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Level {
            get {
                return ResourceManager.GetString("Export_ColumnName_Level", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LineNumber {
            get {
                return ResourceManager.GetString("Export_ColumnName_LineNumber", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LinkedRFI {
            get {
                return ResourceManager.GetString("Export_ColumnName_LinkedRFI", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_LockedBy {
            get {
                return ResourceManager.GetString("Export_ColumnName_LockedBy", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_New {
            get {
                return ResourceManager.GetString("Export_ColumnName_New", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_NumberOfComments {
            get {
                return ResourceManager.GetString("Export_ColumnName_NumberOfComments", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_NumberTitle {
            get {
                return ResourceManager.GetString("Export_ColumnName_NumberTitle", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ParentGroupName {
            get {
                return ResourceManager.GetString("Export_ColumnName_ParentGroupName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ParentGroupNumber {
            get {
                return ResourceManager.GetString("Export_ColumnName_ParentGroupNumber", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ParentGroupStatus {
            get {
                return ResourceManager.GetString("Export_ColumnName_ParentGroupStatus", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Priority {
            get {
                return ResourceManager.GetString("Export_ColumnName_Priority", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_PriorityDefault {
            get {
                return ResourceManager.GetString("Export_ColumnName_PriorityDefault", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_ProcoreLink {
            get {
                return ResourceManager.GetString("Export_ColumnName_ProcoreLink", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Project {
            get {
                return ResourceManager.GetString("Export_ColumnName_Project", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Public {
            get {
                return ResourceManager.GetString("Export_ColumnName_Public", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Reporter {
            get {
                return ResourceManager.GetString("Export_ColumnName_Reporter", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Resolved {
            get {
                return ResourceManager.GetString("Export_ColumnName_Resolved", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Revision {
            get {
                return ResourceManager.GetString("Export_ColumnName_Revision", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_EvvirelExportToExcel {
            get {
                return ResourceManager.GetString("Export_ColumnName_EvvirelExportToExcel", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_EvvirelIds {
            get {
                return ResourceManager.GetString("Export_ColumnName_EvvirelIds", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_RFIStatus {
            get {
                return ResourceManager.GetString("Export_ColumnName_RFIStatus", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Room {
            get {
                return ResourceManager.GetString("Export_ColumnName_Room", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Selection {
            get {
                return ResourceManager.GetString("Export_ColumnName_Selection", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Sheet {
            get {
                return ResourceManager.GetString("Export_ColumnName_Sheet", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_SheetName {
            get {
                return ResourceManager.GetString("Export_ColumnName_SheetName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_SheetNumber {
            get {
                return ResourceManager.GetString("Export_ColumnName_SheetNumber", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Snapshot {
            get {
                return ResourceManager.GetString("Export_ColumnName_Snapshot", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_SourceFile {
            get {
                return ResourceManager.GetString("Export_ColumnName_SourceFile", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_SourceFileName {
            get {
                return ResourceManager.GetString("Export_ColumnName_SourceFileName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Space {
            get {
                return ResourceManager.GetString("Export_ColumnName_Space", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_StampAbbreviation {
            get {
                return ResourceManager.GetString("Export_ColumnName_StampAbbreviation", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_StampCategory {
            get {
                return ResourceManager.GetString("Export_ColumnName_StampCategory", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_StampDefault {
            get {
                return ResourceManager.GetString("Export_ColumnName_StampDefault", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_StampTitle {
            get {
                return ResourceManager.GetString("Export_ColumnName_StampTitle", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Status {
            get {
                return ResourceManager.GetString("Export_ColumnName_Status", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_StatusCategory {
            get {
                return ResourceManager.GetString("Export_ColumnName_StatusCategory", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Tags {
            get {
                return ResourceManager.GetString("Export_ColumnName_Tags", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_TestName {
            get {
                return ResourceManager.GetString("Export_ColumnName_TestName", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Title {
            get {
                return ResourceManager.GetString("Export_ColumnName_Title", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_TotalIssues {
            get {
                return ResourceManager.GetString("Export_ColumnName_TotalIssues", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Type {
            get {
                return ResourceManager.GetString("Export_ColumnName_Type", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Watchers {
            get {
                return ResourceManager.GetString("Export_ColumnName_Watchers", resourceCulture);
            }
        }
        
        public static string Export_ColumnName_Zone {
            get {
                return ResourceManager.GetString("Export_ColumnName_Zone", resourceCulture);
            }
        }
        
        public static string Export_ConfirmOverwrite {
            get {
                return ResourceManager.GetString("Export_ConfirmOverwrite", resourceCulture);
            }
        }
        
        public static string Export_CurrentProject {
            get {
                return ResourceManager.GetString("Export_CurrentProject", resourceCulture);
            }
        }
        
        public static string Export_MergeSimilarSheets {
            get {
                return ResourceManager.GetString("Export_MergeSimilarSheets", resourceCulture);
            }
        }
        
        public static string Export_NewProject {
            get {
                return ResourceManager.GetString("Export_NewProject", resourceCulture);
            }
        }
        
        public static string Export_NoRightsToMergeCad {
            get {
                return ResourceManager.GetString("Export_NoRightsToMergeCad", resourceCulture);
            }
        }
        
        public static string Export_Overwrite {
            get {
                return ResourceManager.GetString("Export_Overwrite", resourceCulture);
            }
        }
        
        public static string Export_OverwriteExisting {
            get {
                return ResourceManager.GetString("Export_OverwriteExisting", resourceCulture);
            }
        }
        
        public static string Export_Progress {
            get {
                return ResourceManager.GetString("Export_Progress", resourceCulture);
            }
        }
        
        public static string Export_Relink {
            get {
                return ResourceManager.GetString("Export_Relink", resourceCulture);
            }
        }
        
        public static string Export_ScheduleTime {
            get {
                return ResourceManager.GetString("Export_ScheduleTime", resourceCulture);
            }
        }
        
        public static string Export_ScheduleWeekdays {
            get {
                return ResourceManager.GetString("Export_ScheduleWeekdays", resourceCulture);
            }
        }
        
        public static string Export_UpdateAppend {
            get {
                return ResourceManager.GetString("Export_UpdateAppend", resourceCulture);
            }
        }
        
        public static string Export_UpdateAppendTooltip {
            get {
                return ResourceManager.GetString("Export_UpdateAppendTooltip", resourceCulture);
            }
        }
        
        public static string Export_UpdateExisting {
            get {
                return ResourceManager.GetString("Export_UpdateExisting", resourceCulture);
            }
        }
        
        public static string Export_UploadToCloud {
            get {
                return ResourceManager.GetString("Export_UploadToCloud", resourceCulture);
            }
        }
        
        public static string Export_via_IFC {
            get {
                return ResourceManager.GetString("Export_via_IFC", resourceCulture);
            }
        }
        
        public static string Export_via_IFC4 {
            get {
                return ResourceManager.GetString("Export_via_IFC4", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_Clashes {
            get {
                return ResourceManager.GetString("Export_WorksheetName_Clashes", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_ClashGroups {
            get {
                return ResourceManager.GetString("Export_WorksheetName_ClashGroups", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_ClashTests {
            get {
                return ResourceManager.GetString("Export_WorksheetName_ClashTests", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_HumanReadable {
            get {
                return ResourceManager.GetString("Export_WorksheetName_HumanReadable", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_Info {
            get {
                return ResourceManager.GetString("Export_WorksheetName_Info", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_RawData {
            get {
                return ResourceManager.GetString("Export_WorksheetName_RawData", resourceCulture);
            }
        }
        
        public static string Export_WorksheetName_Sheets {
            get {
                return ResourceManager.GetString("Export_WorksheetName_Sheets", resourceCulture);
            }
        }
        
        public static string Export3DSceneStarted {
            get {
                return ResourceManager.GetString("Export3DSceneStarted", resourceCulture);
            }
        }
        
        public static string ExportedModel {
            get {
                return ResourceManager.GetString("ExportedModel", resourceCulture);
            }
        }
        
        public static string ExportFailedLostConnection {
            get {
                return ResourceManager.GetString("ExportFailedLostConnection", resourceCulture);
            }
        }
        
        public static string ExportFinished {
            get {
                return ResourceManager.GetString("ExportFinished", resourceCulture);
            }
        }
        
        public static string ExportInProgress {
            get {
                return ResourceManager.GetString("ExportInProgress", resourceCulture);
            }
        }
        
        public static string ExportMaterials {
            get {
                return ResourceManager.GetString("ExportMaterials", resourceCulture);
            }
        }
        
        public static string ExportModel {
            get {
                return ResourceManager.GetString("ExportModel", resourceCulture);
            }
        }
        
        public static string ExportModel3DView {
            get {
                return ResourceManager.GetString("ExportModel3DView", resourceCulture);
            }
        }
        
        public static string ExportModels {
            get {
                return ResourceManager.GetString("ExportModels", resourceCulture);
            }
        }
        
        public static string ExportModelType {
            get {
                return ResourceManager.GetString("ExportModelType", resourceCulture);
            }
        }
        
        public static string ExportOptions {
            get {
                return ResourceManager.GetString("ExportOptions", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_BestPerformance {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_BestPerformance", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_BestQuality {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_BestQuality", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_GoodQuality {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_GoodQuality", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_HighPerformance {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_HighPerformance", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_HighQuality {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_HighQuality", resourceCulture);
            }
        }
        
        public static string ExportOptions_PointCloudQuality_Normal {
            get {
                return ResourceManager.GetString("ExportOptions_PointCloudQuality_Normal", resourceCulture);
            }
        }
        
        public static string ExportRegionMismatch1 {
            get {
                return ResourceManager.GetString("ExportRegionMismatch1", resourceCulture);
            }
        }
        
        public static string ExportRegionMismatch2 {
            get {
                return ResourceManager.GetString("ExportRegionMismatch2", resourceCulture);
            }
        }
        
        public static string ExportScheduleDesc {
            get {
                return ResourceManager.GetString("ExportScheduleDesc", resourceCulture);
            }
        }
        
        public static string ExportScheduler {
            get {
                return ResourceManager.GetString("ExportScheduler", resourceCulture);
            }
        }
        
        public static string ExportSelection {
            get {
                return ResourceManager.GetString("ExportSelection", resourceCulture);
            }
        }
        
        public static string ExportSheetCoordinatesOnly {
            get {
                return ResourceManager.GetString("ExportSheetCoordinatesOnly", resourceCulture);
            }
        }
        
        public static string ExportSheets {
            get {
                return ResourceManager.GetString("ExportSheets", resourceCulture);
            }
        }
        
        public static string ExportSheetsTo {
            get {
                return ResourceManager.GetString("ExportSheetsTo", resourceCulture);
            }
        }
        
        public static string ExportStarted {
            get {
                return ResourceManager.GetString("ExportStarted", resourceCulture);
            }
        }
        
        public static string ExportToProjectDesc {
            get {
                return ResourceManager.GetString("ExportToProjectDesc", resourceCulture);
            }
        }
    }
}
