namespace PellaTia {
    public partial class Resources {

        public static string ExportToEvvirel {
            get {
                return ResourceManager.GetString("ExportToEvvirel", resourceCulture);
            }
        }
        
        public static string ExportToBeldelin {
            get {
                return ResourceManager.GetString("ExportToBeldelin", resourceCulture);
            }
        }
        
        public static string ExportToBeldelinProject {
            get {
                return ResourceManager.GetString("ExportToBeldelinProject", resourceCulture);
            }
        }
        
        public static string ExportVIAIFC {
            get {
                return ResourceManager.GetString("ExportVIAIFC", resourceCulture);
            }
        }
        
        public static string ExportWholeView {
            get {
                return ResourceManager.GetString("ExportWholeView", resourceCulture);
            }
        }
        
        public static string ExportWithoutPointCloud {
            get {
                return ResourceManager.GetString("ExportWithoutPointCloud", resourceCulture);
            }
        }
        
        public static string ExportWithoutSaving {
            get {
                return ResourceManager.GetString("ExportWithoutSaving", resourceCulture);
            }
        }
        
        public static string Feet {
            get {
                return ResourceManager.GetString("Feet", resourceCulture);
            }
        }
        
        public static string FeetShort {
            get {
                return ResourceManager.GetString("FeetShort", resourceCulture);
            }
        }
        
        public static string File {
            get {
                return ResourceManager.GetString("File", resourceCulture);
            }
        }
        
        public static string Files {
            get {
                return ResourceManager.GetString("Files", resourceCulture);
            }
        }
        
        public static string FileType_AllDocumentFiles {
            get {
                return ResourceManager.GetString("FileType_AllDocumentFiles", resourceCulture);
            }
        }
        
        public static string FileType_AllMarkerFiles {
            get {
                return ResourceManager.GetString("FileType_AllMarkerFiles", resourceCulture);
            }
        }
        
        public static string FileType_BCFFiles {
            get {
                return ResourceManager.GetString("FileType_BCFFiles", resourceCulture);
            }
        }
        
        public static string FileType_MarkerFiles {
            get {
                return ResourceManager.GetString("FileType_MarkerFiles", resourceCulture);
            }
        }
        
        public static string FileType_PDFFiles {
            get {
                return ResourceManager.GetString("FileType_PDFFiles", resourceCulture);
            }
        }
        
        public static string FileType_PictureFilesPng {
            get {
                return ResourceManager.GetString("FileType_PictureFilesPng", resourceCulture);
            }
        }
        
        public static string FileType_PictureFilesPngJpg {
            get {
                return ResourceManager.GetString("FileType_PictureFilesPngJpg", resourceCulture);
            }
        }
        
        public static string Filter_All {
            get {
                return ResourceManager.GetString("Filter_All", resourceCulture);
            }
        }
        
        public static string Filter_AllClashes {
            get {
                return ResourceManager.GetString("Filter_AllClashes", resourceCulture);
            }
        }
        
        public static string Filter_AllSheets {
            get {
                return ResourceManager.GetString("Filter_AllSheets", resourceCulture);
            }
        }
        
        public static string Filter_AllSheetsWithIgnored {
            get {
                return ResourceManager.GetString("Filter_AllSheetsWithIgnored", resourceCulture);
            }
        }
        
        public static string Filter_AllSheetsWithoutIgnored {
            get {
                return ResourceManager.GetString("Filter_AllSheetsWithoutIgnored", resourceCulture);
            }
        }
        
        public static string Filter_ByCategory {
            get {
                return ResourceManager.GetString("Filter_ByCategory", resourceCulture);
            }
        }
        
        public static string Filter_ByDiscipline {
            get {
                return ResourceManager.GetString("Filter_ByDiscipline", resourceCulture);
            }
        }
        
        public static string Filter_ByGridX {
            get {
                return ResourceManager.GetString("Filter_ByGridX", resourceCulture);
            }
        }
        
        public static string Filter_ByGridY {
            get {
                return ResourceManager.GetString("Filter_ByGridY", resourceCulture);
            }
        }
        
        public static string Filter_ByLevel {
            get {
                return ResourceManager.GetString("Filter_ByLevel", resourceCulture);
            }
        }
        
        public static string Filter_BySourceFile {
            get {
                return ResourceManager.GetString("Filter_BySourceFile", resourceCulture);
            }
        }
        
        public static string Filter_ByStatus {
            get {
                return ResourceManager.GetString("Filter_ByStatus", resourceCulture);
            }
        }
        
        public static string Filter_ByTest {
            get {
                return ResourceManager.GetString("Filter_ByTest", resourceCulture);
            }
        }
        
        public static string Filter_Imported {
            get {
                return ResourceManager.GetString("Filter_Imported", resourceCulture);
            }
        }
        
        public static string Filter_NotImported {
            get {
                return ResourceManager.GetString("Filter_NotImported", resourceCulture);
            }
        }
        
        public static string Filter_SheetSets {
            get {
                return ResourceManager.GetString("Filter_SheetSets", resourceCulture);
            }
        }
        
        public static string ForgotPassword {
            get {
                return ResourceManager.GetString("ForgotPassword", resourceCulture);
            }
        }
        
        public static string FreeDiskSpace {
            get {
                return ResourceManager.GetString("FreeDiskSpace", resourceCulture);
            }
        }
        
        public static string GoodQuality {
            get {
                return ResourceManager.GetString("GoodQuality", resourceCulture);
            }
        }
        
        public static string GridLocation {
            get {
                return ResourceManager.GetString("GridLocation", resourceCulture);
            }
        }
        
        public static string Grids {
            get {
                return ResourceManager.GetString("Grids", resourceCulture);
            }
        }
        
        public static string GUID_only {
            get {
                return ResourceManager.GetString("GUID_only", resourceCulture);
            }
        }
        
        public static string GUID_or_name_iConstruct_Clash {
            get {
                return ResourceManager.GetString("GUID_or_name_iConstruct_Clash", resourceCulture);
            }
        }
        
        public static string HighPerformance {
            get {
                return ResourceManager.GetString("HighPerformance", resourceCulture);
            }
        }
        
        public static string HighPerformanceTriangulation {
            get {
                return ResourceManager.GetString("HighPerformanceTriangulation", resourceCulture);
            }
        }
        
        public static string HighQuality {
            get {
                return ResourceManager.GetString("HighQuality", resourceCulture);
            }
        }
        
        public static string HighqualityTriangulation {
            get {
                return ResourceManager.GetString("HighqualityTriangulation", resourceCulture);
            }
        }
        
        public static string HighResolutionTextures {
            get {
                return ResourceManager.GetString("HighResolutionTextures", resourceCulture);
            }
        }
        
        public static string HostApp_Specific_AutoCadArchitecture2025 {
            get {
                return ResourceManager.GetString("HostApp_Specific_AutoCadArchitecture2025", resourceCulture);
            }
        }
        
        public static string HostApp_Specific_AutoCadArchitecture2026 {
            get {
                return ResourceManager.GetString("HostApp_Specific_AutoCadArchitecture2026", resourceCulture);
            }
        }
        
        public static string IDontAccesToGAuth {
            get {
                return ResourceManager.GetString("IDontAccesToGAuth", resourceCulture);
            }
        }
        
        public static string If_clash_changed {
            get {
                return ResourceManager.GetString("If_clash_changed", resourceCulture);
            }
        }
        
        public static string IfcArgumentFromDescription {
            get {
                return ResourceManager.GetString("IfcArgumentFromDescription", resourceCulture);
            }
        }
        
        public static string IfcArgumentToDescription {
            get {
                return ResourceManager.GetString("IfcArgumentToDescription", resourceCulture);
            }
        }
        
        public static string IfcArgumentUserCompanyNameDescription {
            get {
                return ResourceManager.GetString("IfcArgumentUserCompanyNameDescription", resourceCulture);
            }
        }
        
        public static string IfcArgumentUserDepartmentNameDescription {
            get {
                return ResourceManager.GetString("IfcArgumentUserDepartmentNameDescription", resourceCulture);
            }
        }
        
        public static string IfcArgumentUserFirstNameDescription {
            get {
                return ResourceManager.GetString("IfcArgumentUserFirstNameDescription", resourceCulture);
            }
        }
        
        public static string IfcArgumentUserLastNameDescription {
            get {
                return ResourceManager.GetString("IfcArgumentUserLastNameDescription", resourceCulture);
            }
        }
        
        public static string IfcCommandDescription {
            get {
                return ResourceManager.GetString("IfcCommandDescription", resourceCulture);
            }
        }
        
        public static string IfcDocumentVersionDescription {
            get {
                return ResourceManager.GetString("IfcDocumentVersionDescription", resourceCulture);
            }
        }
        
        public static string IfcOptionAssignTypes {
            get {
                return ResourceManager.GetString("IfcOptionAssignTypes", resourceCulture);
            }
        }
        
        public static string IfcOptionAssignTypesTooltip {
            get {
                return ResourceManager.GetString("IfcOptionAssignTypesTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionExportGuids {
            get {
                return ResourceManager.GetString("IfcOptionExportGuids", resourceCulture);
            }
        }
        
        public static string IfcOptionExportGuidsTooltip {
            get {
                return ResourceManager.GetString("IfcOptionExportGuidsTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionExportPointClouds {
            get {
                return ResourceManager.GetString("IfcOptionExportPointClouds", resourceCulture);
            }
        }
        
        public static string IfcOptionExportPointCloudsTooltip {
            get {
                return ResourceManager.GetString("IfcOptionExportPointCloudsTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionFederatedExport {
            get {
                return ResourceManager.GetString("IfcOptionFederatedExport", resourceCulture);
            }
        }
        
        public static string IfcOptionFederatedExportTooltip {
            get {
                return ResourceManager.GetString("IfcOptionFederatedExportTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionHierarchy {
            get {
                return ResourceManager.GetString("IfcOptionHierarchy", resourceCulture);
            }
        }
        
        public static string IfcOptionHierarchyTooltip {
            get {
                return ResourceManager.GetString("IfcOptionHierarchyTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionLocalPlacement {
            get {
                return ResourceManager.GetString("IfcOptionLocalPlacement", resourceCulture);
            }
        }
        
        public static string IfcOptionLocalPlacementTooltip {
            get {
                return ResourceManager.GetString("IfcOptionLocalPlacementTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionParallel {
            get {
                return ResourceManager.GetString("IfcOptionParallel", resourceCulture);
            }
        }
        
        public static string IfcOptionParallelTooltip {
            get {
                return ResourceManager.GetString("IfcOptionParallelTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionRefElevation {
            get {
                return ResourceManager.GetString("IfcOptionRefElevation", resourceCulture);
            }
        }
        
        public static string IfcOptionRefElevationTooltip {
            get {
                return ResourceManager.GetString("IfcOptionRefElevationTooltip", resourceCulture);
            }
        }
        
        public static string IfcOptionSwapLocalPlacements {
            get {
                return ResourceManager.GetString("IfcOptionSwapLocalPlacements", resourceCulture);
            }
        }
        
        public static string IfcOptionSwapLocalPlacementsTooltip {
            get {
                return ResourceManager.GetString("IfcOptionSwapLocalPlacementsTooltip", resourceCulture);
            }
        }
        
        public static string IfcPointCloudImportCaption {
            get {
                return ResourceManager.GetString("IfcPointCloudImportCaption", resourceCulture);
            }
        }
        
        public static string IHaveSignedIn {
            get {
                return ResourceManager.GetString("IHaveSignedIn", resourceCulture);
            }
        }
        
        public static string Import_CantOpenTheProject {
            get {
                return ResourceManager.GetString("Import_CantOpenTheProject", resourceCulture);
            }
        }
        
        public static string Import3D {
            get {
                return ResourceManager.GetString("Import3D", resourceCulture);
            }
        }
        
        public static string ImportedFile {
            get {
                return ResourceManager.GetString("ImportedFile", resourceCulture);
            }
        }
        
        public static string ImportInProgress {
            get {
                return ResourceManager.GetString("ImportInProgress", resourceCulture);
            }
        }
        
        public static string ImportMarkupsForClashGroups {
            get {
                return ResourceManager.GetString("ImportMarkupsForClashGroups", resourceCulture);
            }
        }
        
        public static string ImportOptions {
            get {
                return ResourceManager.GetString("ImportOptions", resourceCulture);
            }
        }
        
        public static string ImportTextures {
            get {
                return ResourceManager.GetString("ImportTextures", resourceCulture);
            }
        }
        
        public static string ImportTo {
            get {
                return ResourceManager.GetString("ImportTo", resourceCulture);
            }
        }
        
        public static string ImportToEvvirel {
            get {
                return ResourceManager.GetString("ImportToEvvirel", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_12D {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_12D", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_12DForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_12DForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_Faro {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_Faro", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_FBX {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_FBX", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_FBXForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_FBXForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_GLTF {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_GLTF", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_GLTFForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_GLTFForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_IFC {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_IFC", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_IFCForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_IFCForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_LAS {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_LAS", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_OBJ {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_OBJ", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_OBJForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_OBJForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_PointCloudFaroAndLasForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_PointCloudFaroAndLasForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_PointCloudForOneType {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_PointCloudForOneType", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_PointCloudForTwoType {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_PointCloudForTwoType", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_PointCloudReCapForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_PointCloudReCapForFileDialog", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_ReCap {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_ReCap", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_RVM {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_RVM", resourceCulture);
            }
        }
        
        public static string ImportType_FileFormat_RVMForFileDialog {
            get {
                return ResourceManager.GetString("ImportType_FileFormat_RVMForFileDialog", resourceCulture);
            }
        }
        
        public static string ImpossibleToMerge {
            get {
                return ResourceManager.GetString("ImpossibleToMerge", resourceCulture);
            }
        }
        
        public static string Inches {
            get {
                return ResourceManager.GetString("Inches", resourceCulture);
            }
        }
        
        public static string InchesShort {
            get {
                return ResourceManager.GetString("InchesShort", resourceCulture);
            }
        }
        
        public static string Info {
            get {
                return ResourceManager.GetString("Info", resourceCulture);
            }
        }
        
        public static string Info_ExportNotEnoughRightsAnything {
            get {
                return ResourceManager.GetString("Info_ExportNotEnoughRightsAnything", resourceCulture);
            }
        }
        
        public static string Info_ExportOutdatedVersion {
            get {
                return ResourceManager.GetString("Info_ExportOutdatedVersion", resourceCulture);
            }
        }
        
        public static string Info_InvalidLogin {
            get {
                return ResourceManager.GetString("Info_InvalidLogin", resourceCulture);
            }
        }
        
        public static string Info_NotEnoughRightsSyncClashes {
            get {
                return ResourceManager.GetString("Info_NotEnoughRightsSyncClashes", resourceCulture);
            }
        }
        
        public static string InfoProjectsNeedAdditionalAuth {
            get {
                return ResourceManager.GetString("InfoProjectsNeedAdditionalAuth", resourceCulture);
            }
        }
        
        public static string Inherited {
            get {
                return ResourceManager.GetString("Inherited", resourceCulture);
            }
        }
        
        public static string Inherited_ {
            get {
                return ResourceManager.GetString("Inherited_", resourceCulture);
            }
        }
        
        public static string InstallNewVersion {
            get {
                return ResourceManager.GetString("InstallNewVersion", resourceCulture);
            }
        }
        
        public static string InsufficientDiskSpace {
            get {
                return ResourceManager.GetString("InsufficientDiskSpace", resourceCulture);
            }
        }
        
        public static string IntersectSearchSetsWindowTitle {
            get {
                return ResourceManager.GetString("IntersectSearchSetsWindowTitle", resourceCulture);
            }
        }
        
        public static string InvalidEmail {
            get {
                return ResourceManager.GetString("InvalidEmail", resourceCulture);
            }
        }
        
        public static string Invite {
            get {
                return ResourceManager.GetString("Invite", resourceCulture);
            }
        }
        
        public static string Invite_CanEdit {
            get {
                return ResourceManager.GetString("Invite_CanEdit", resourceCulture);
            }
        }
        
        public static string Invite_CanView {
            get {
                return ResourceManager.GetString("Invite_CanView", resourceCulture);
            }
        }
        
        public static string Invite_CopyCode {
            get {
                return ResourceManager.GetString("Invite_CopyCode", resourceCulture);
            }
        }
        
        public static string Invite_CopyHTML {
            get {
                return ResourceManager.GetString("Invite_CopyHTML", resourceCulture);
            }
        }
        
        public static string Invite_CopyLink {
            get {
                return ResourceManager.GetString("Invite_CopyLink", resourceCulture);
            }
        }
        
        public static string Invite_EditRights {
            get {
                return ResourceManager.GetString("Invite_EditRights", resourceCulture);
            }
        }
        
        public static string Invite_EnterEmail {
            get {
                return ResourceManager.GetString("Invite_EnterEmail", resourceCulture);
            }
        }
        
        public static string Invite_Member {
            get {
                return ResourceManager.GetString("Invite_Member", resourceCulture);
            }
        }
        
        public static string Invite_Owner {
            get {
                return ResourceManager.GetString("Invite_Owner", resourceCulture);
            }
        }
        
        public static string Invite_Pending {
            get {
                return ResourceManager.GetString("Invite_Pending", resourceCulture);
            }
        }
        
        public static string Invite_PrivateDesc {
            get {
                return ResourceManager.GetString("Invite_PrivateDesc", resourceCulture);
            }
        }
        
        public static string Invite_ProjectTeam {
            get {
                return ResourceManager.GetString("Invite_ProjectTeam", resourceCulture);
            }
        }
        
        public static string Invite_Public {
            get {
                return ResourceManager.GetString("Invite_Public", resourceCulture);
            }
        }
        
        public static string Invite_PublicDesc {
            get {
                return ResourceManager.GetString("Invite_PublicDesc", resourceCulture);
            }
        }
        
        public static string Invite_Rights {
            get {
                return ResourceManager.GetString("Invite_Rights", resourceCulture);
            }
        }
        
        public static string Invite_ToProject {
            get {
                return ResourceManager.GetString("Invite_ToProject", resourceCulture);
            }
        }
        
        public static string Invite_ViewRights {
            get {
                return ResourceManager.GetString("Invite_ViewRights", resourceCulture);
            }
        }
        
        public static string Invite_VisibilityOptions {
            get {
                return ResourceManager.GetString("Invite_VisibilityOptions", resourceCulture);
            }
        }
        
        public static string Invite_WithLink {
            get {
                return ResourceManager.GetString("Invite_WithLink", resourceCulture);
            }
        }
        
        public static string Invite_WithLinkDesc {
            get {
                return ResourceManager.GetString("Invite_WithLinkDesc", resourceCulture);
            }
        }
        
        public static string IpadLink_ConnectCable {
            get {
                return ResourceManager.GetString("IpadLink_ConnectCable", resourceCulture);
            }
        }
        
        public static string IpadLink_DownloadAll {
            get {
                return ResourceManager.GetString("IpadLink_DownloadAll", resourceCulture);
            }
        }
        
        public static string IpadLink_Info {
            get {
                return ResourceManager.GetString("IpadLink_Info", resourceCulture);
            }
        }
        
        public static string IpadLink_nIpadConnected {
            get {
                return ResourceManager.GetString("IpadLink_nIpadConnected", resourceCulture);
            }
        }
        
        public static string IpadLink_niPadReady {
            get {
                return ResourceManager.GetString("IpadLink_niPadReady", resourceCulture);
            }
        }
        
        public static string IpadLink_OpenAnyShared {
            get {
                return ResourceManager.GetString("IpadLink_OpenAnyShared", resourceCulture);
            }
        }
        
        public static string IpadLink_OpenEvvirel {
            get {
                return ResourceManager.GetString("IpadLink_OpenEvvirel", resourceCulture);
            }
        }
        
        public static string IpadLink_ProjectLoaded {
            get {
                return ResourceManager.GetString("IpadLink_ProjectLoaded", resourceCulture);
            }
        }
        
        public static string IpadLink_Title {
            get {
                return ResourceManager.GetString("IpadLink_Title", resourceCulture);
            }
        }
        
        public static string Issue_Assignee {
            get {
                return ResourceManager.GetString("Issue_Assignee", resourceCulture);
            }
        }
        
        public static string Issue_Created {
            get {
                return ResourceManager.GetString("Issue_Created", resourceCulture);
            }
        }
        
        public static string Issue_Deadline {
            get {
                return ResourceManager.GetString("Issue_Deadline", resourceCulture);
            }
        }
        
        public static string Issue_Reporter {
            get {
                return ResourceManager.GetString("Issue_Reporter", resourceCulture);
            }
        }
        
        public static string Issue_Status {
            get {
                return ResourceManager.GetString("Issue_Status", resourceCulture);
            }
        }
        
        public static string Issue_Tags {
            get {
                return ResourceManager.GetString("Issue_Tags", resourceCulture);
            }
        }
        
        public static string Issue_Title {
            get {
                return ResourceManager.GetString("Issue_Title", resourceCulture);
            }
        }
        
        public static string Issue_Visibility {
            get {
                return ResourceManager.GetString("Issue_Visibility", resourceCulture);
            }
        }
        
        public static string Issue_Watchers {
            get {
                return ResourceManager.GetString("Issue_Watchers", resourceCulture);
            }
        }
        
        public static string Issue_WatchingThis {
            get {
                return ResourceManager.GetString("Issue_WatchingThis", resourceCulture);
            }
        }
        
        public static string IssueFilter_ByAssignee {
            get {
                return ResourceManager.GetString("IssueFilter_ByAssignee", resourceCulture);
            }
        }
        
        public static string IssueFilter_ByTag {
            get {
                return ResourceManager.GetString("IssueFilter_ByTag", resourceCulture);
            }
        }
        
        public static string IssueFilter_Closed {
            get {
                return ResourceManager.GetString("IssueFilter_Closed", resourceCulture);
            }
        }
        
        public static string IssueFilter_Current {
            get {
                return ResourceManager.GetString("IssueFilter_Current", resourceCulture);
            }
        }
        
        public static string IssueFilter_Open {
            get {
                return ResourceManager.GetString("IssueFilter_Open", resourceCulture);
            }
        }
        
        public static string IssueFilter_Reported {
            get {
                return ResourceManager.GetString("IssueFilter_Reported", resourceCulture);
            }
        }
        
        public static string IssueFilter_Watched {
            get {
                return ResourceManager.GetString("IssueFilter_Watched", resourceCulture);
            }
        }
        
        public static string Issues {
            get {
                return ResourceManager.GetString("Issues", resourceCulture);
            }
        }
        
        public static string IssueStatus_Closed {
            get {
                return ResourceManager.GetString("IssueStatus_Closed", resourceCulture);
            }
        }
        
        public static string IssueStatus_InProgress {
            get {
                return ResourceManager.GetString("IssueStatus_InProgress", resourceCulture);
            }
        }
        
        public static string IssueStatus_Open {
            get {
                return ResourceManager.GetString("IssueStatus_Open", resourceCulture);
            }
        }
        
        public static string IssueStatus_Solved {
            get {
                return ResourceManager.GetString("IssueStatus_Solved", resourceCulture);
            }
        }
        
        public static string IssueTracker {
            get {
                return ResourceManager.GetString("IssueTracker", resourceCulture);
            }
        }
        
        public static string IssueTracker_Info_RfiTitle_Draft {
            get {
                return ResourceManager.GetString("IssueTracker_Info_RfiTitle_Draft", resourceCulture);
            }
        }
        
        public static string IssueTracker_Info_RfiTitle_Numbered {
            get {
                return ResourceManager.GetString("IssueTracker_Info_RfiTitle_Numbered", resourceCulture);
            }
        }
        
        public static string IssueTracker_LinkedRFI_Draft {
            get {
                return ResourceManager.GetString("IssueTracker_LinkedRFI_Draft", resourceCulture);
            }
        }
        
        public static string IssueTracker_RFIStatus_Accepted {
            get {
                return ResourceManager.GetString("IssueTracker_RFIStatus_Accepted", resourceCulture);
            }
        }
        
        public static string IssueTracker_RFIStatus_Closed {
            get {
                return ResourceManager.GetString("IssueTracker_RFIStatus_Closed", resourceCulture);
            }
        }
        
        public static string IssueTracker_RFIStatus_Draft {
            get {
                return ResourceManager.GetString("IssueTracker_RFIStatus_Draft", resourceCulture);
            }
        }
        
        public static string IssueTracker_RFIStatus_Open {
            get {
                return ResourceManager.GetString("IssueTracker_RFIStatus_Open", resourceCulture);
            }
        }
        
        public static string IssueTracker_Status_Done {
            get {
                return ResourceManager.GetString("IssueTracker_Status_Done", resourceCulture);
            }
        }
        
        public static string IssueTracker_Status_Todo {
            get {
                return ResourceManager.GetString("IssueTracker_Status_Todo", resourceCulture);
            }
        }
        
        public static string IssueTracker_Status_Tracking {
            get {
                return ResourceManager.GetString("IssueTracker_Status_Tracking", resourceCulture);
            }
        }
        
        public static string IssueTrackerTitle {
            get {
                return ResourceManager.GetString("IssueTrackerTitle", resourceCulture);
            }
        }
        
        public static string IssueVisibility_Public {
            get {
                return ResourceManager.GetString("IssueVisibility_Public", resourceCulture);
            }
        }
        
        public static string Item {
            get {
                return ResourceManager.GetString("Item", resourceCulture);
            }
        }
        
        public static string Kilometers {
            get {
                return ResourceManager.GetString("Kilometers", resourceCulture);
            }
        }
        
        public static string LastChangedBy {
            get {
                return ResourceManager.GetString("LastChangedBy", resourceCulture);
            }
        }
        
        public static string LaunchingEvvirelApp {
            get {
                return ResourceManager.GetString("LaunchingEvvirelApp", resourceCulture);
            }
        }
        
        public static string Layer {
            get {
                return ResourceManager.GetString("Layer", resourceCulture);
            }
        }
        
        public static string LcOaNat64AttributeValue {
            get {
                return ResourceManager.GetString("LcOaNat64AttributeValue", resourceCulture);
            }
        }
        
        public static string LcRevitData_Type {
            get {
                return ResourceManager.GetString("LcRevitData_Type", resourceCulture);
            }
        }
        
        public static string Level {
            get {
                return ResourceManager.GetString("Level", resourceCulture);
            }
        }
        
        public static string Levels {
            get {
                return ResourceManager.GetString("Levels", resourceCulture);
            }
        }
        
        public static string Lines {
            get {
                return ResourceManager.GetString("Lines", resourceCulture);
            }
        }
        
        public static string LinesImportSubPopupText {
            get {
                return ResourceManager.GetString("LinesImportSubPopupText", resourceCulture);
            }
        }
        
        public static string LinesOption_CompatibilityMode {
            get {
                return ResourceManager.GetString("LinesOption_CompatibilityMode", resourceCulture);
            }
        }
        
        public static string LinesOption_True2dLines {
            get {
                return ResourceManager.GetString("LinesOption_True2dLines", resourceCulture);
            }
        }
        
        public static string LinesPopupText {
            get {
                return ResourceManager.GetString("LinesPopupText", resourceCulture);
            }
        }
        
        public static string LinesSubPopupText {
            get {
                return ResourceManager.GetString("LinesSubPopupText", resourceCulture);
            }
        }
        
        public static string LinkedScene {
            get {
                return ResourceManager.GetString("LinkedScene", resourceCulture);
            }
        }
        
        public static string LinkedTo {
            get {
                return ResourceManager.GetString("LinkedTo", resourceCulture);
            }
        }
        
        public static string LinkModelTooltip {
            get {
                return ResourceManager.GetString("LinkModelTooltip", resourceCulture);
            }
        }
        
        public static string LinkrdProjectNeedAuth {
            get {
                return ResourceManager.GetString("LinkrdProjectNeedAuth", resourceCulture);
            }
        }
        
        public static string LinkSettings {
            get {
                return ResourceManager.GetString("LinkSettings", resourceCulture);
            }
        }
        
        public static string LinkToExistingProject {
            get {
                return ResourceManager.GetString("LinkToExistingProject", resourceCulture);
            }
        }
        
        public static string LinkToProject {
            get {
                return ResourceManager.GetString("LinkToProject", resourceCulture);
            }
        }
        
        public static string LinkToEvvirelProject {
            get {
                return ResourceManager.GetString("LinkToEvvirelProject", resourceCulture);
            }
        }
        
        public static string LoadingProject {
            get {
                return ResourceManager.GetString("LoadingProject", resourceCulture);
            }
        }
        
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        public static string LoginExpired {
            get {
                return ResourceManager.GetString("LoginExpired", resourceCulture);
            }
        }
        
        public static string Logs {
            get {
                return ResourceManager.GetString("Logs", resourceCulture);
            }
        }
        
        public static string Match_groups_by {
            get {
                return ResourceManager.GetString("Match_groups_by", resourceCulture);
            }
        }
        
        public static string Match_tests_by {
            get {
                return ResourceManager.GetString("Match_tests_by", resourceCulture);
            }
        }
        
        public static string MatchSheetsBy {
            get {
                return ResourceManager.GetString("MatchSheetsBy", resourceCulture);
            }
        }
        
        public static string me_central_1 {
            get {
                return ResourceManager.GetString("me-central-1", resourceCulture);
            }
        }
        
        public static string Menu_About {
            get {
                return ResourceManager.GetString("Menu_About", resourceCulture);
            }
        }
        
        public static string Menu_AutoAssignSettings {
            get {
                return ResourceManager.GetString("Menu_AutoAssignSettings", resourceCulture);
            }
        }
        
        public static string Menu_DeleteIssuesTooltip {
            get {
                return ResourceManager.GetString("Menu_DeleteIssuesTooltip", resourceCulture);
            }
        }
        
        public static string Menu_ExportIssueTooltip {
            get {
                return ResourceManager.GetString("Menu_ExportIssueTooltip", resourceCulture);
            }
        }
    }
}
