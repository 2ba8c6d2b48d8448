/*
 * Central table of user-facing text for clash tests, ignore-clash rules, measurements, filters,
 * issue tools, markup inspectors, deep links and cache handling. Most text entries are
 * expression-bodied properties that call GetLocalizedString with a lookup key on every read, so no
 * translation is stored here. A property read before a localization instance exists returns its
 * key unchanged. Keys are either English phrases or dotted identifiers, and in both cases the key
 * itself is the fallback text. A separate group of plain static fields holds raw keys and English
 * text that skip the lookup, next to two version-parsing regexes and an English settings
 * dictionary.
 */
using System;
using System.Text.RegularExpressions;

namespace aux
{
    public static partial class UserText
    {
        /// <summary>
        /// Composite format with one placeholder, {0}, for the number of clash tests. The key
        /// carries the placeholder, so a translation has to keep {0} or the number is not inserted
        /// when the text is formatted.
        /// </summary>
        public static string ClashTestsRevisions_ClashTestsWereArchivedAndSycned =>
            GetLocalizedString("{0} clashtests were archived and synced.");

        /// <summary>
        /// Labels for the three ignore-clash rule options. Each read calls GetLocalizedString
        /// again, so none of these properties holds on to an earlier translation.
        /// </summary>
        public static string IgnoreClashes_Rule_SamePropertiesMenuOption =>
            GetLocalizedString("Both objects have the same property value");

        public static string IgnoreClashes_Rule_SameSearchSetsMenuOption =>
            GetLocalizedString("Both objects are in the same search set");
        
        public static string IgnoreClashes_Rule_SpecifiedSearchSetsMenuOption =>
            GetLocalizedString("Object A and object B each is in the specified search set");
        
        /// <summary>
        /// Singular form: {0} takes one search set name. The plural form below uses {0} for the
        /// count and {1} for the list of names, so the two formats need different arguments and
        /// cannot be swapped.
        /// </summary>
        public static string IgnoreClashes_NotSharedSearchsetFormat =>
            GetLocalizedString("It is only possible to use shared search sets for ignore clashes. Share the root folder of a search set {0} or put it into an already shared folder.");
        
        public static string IgnoreClashes_XNotSharedSearchsetsFormat =>
            GetLocalizedString("It is only possible to use shared search sets for ignore clashes. Share the root folder(s) of the following {0} search sets: {1}; or put them into an already shared folder.");
        
        /// <summary>
        /// The ReferToPicker variants repeat the base sentence and add a pointer to the picker.
        /// Each pair needs the same arguments: one name for the singular form, and count plus name
        /// list for the plural form.
        /// </summary>
        public static string IgnoreClashes_ProblematicSearchsetFormat => 
            GetLocalizedString("There is a problem with search set {0}.");
        
        public static string IgnoreClashes_ProblematicSearchsetReferToPickerFormat =>
            GetLocalizedString("There is a problem with search set {0}. Refer to the search set picker for details.");

        /// <summary>
        /// Argument order matters: {0} is the number of search sets and {1} is the joined list. For
        /// example, 3 and "A, B, C" produce "There are some problems with 3 search sets: A, B, C.".
        /// </summary>
        public static string IgnoreClashes_XProblematicSearchsetsFormat =>
            GetLocalizedString("There are some problems with {0} search sets: {1}.");

        public static string IgnoreClashes_XProblematicSearchsetsReferToPickerFormat =>
            GetLocalizedString("There are some problems with {0} search sets: {1}. Refer to the search set picker for details.");

        /// <summary>
        /// Caption text with no placeholders. It can be shown without formatting.
        /// </summary>
        public static string IgnoreClashes_CantRunClashDetectionCaption => GetLocalizedString("Can't run the clash detection.");

        /// <summary>
        /// The escaped quotes put the search set name in quotation marks within the popup text. The
        /// key has to match character for character, including those quotes.
        /// </summary>
        public static string ClashDetection_EvvirelZonePopup_PossibleToUseSharedSS => GetLocalizedString("It is only possible to use shared search sets. Share the root folder of a search set \"{0}\" or put it into already shared folder.");
        /// <summary>
        /// Same pattern: {0} is the quoted search set name, and the key includes the escaped
        /// quotes.
        /// </summary>
        public static string ClashDetection_EvvirelZonePopup_PrevSearchSetCouldNotBeFound => GetLocalizedString("Previously specified search set \"{0}\" could not be found in the project");


        /// <summary>
        /// Measurement tool names. Each one is looked up by its plain English label.
        /// </summary>
        public static string Measurements_Polyline => GetLocalizedString("Polyline");
        public static string Measurements_Ruler => GetLocalizedString("Ruler");
        /// <summary>
        /// The polygon tool is labeled through the key "Area". Filters_Area uses the same key, so
        /// both always show the same text in any language.
        /// </summary>
        public static string Measurements_Polygon => GetLocalizedString("Area");
        public static string Measurements_Angle => GetLocalizedString("Angle");
        /// <summary>
        /// Unit names for angle measurements. They are independent keys, so each unit can be
        /// translated separately.
        /// </summary>
        public static string Measurements_Anglular_Degrees => GetLocalizedString("Degrees");
        public static string Measurements_Anglular_Radians => GetLocalizedString("Radians");
        /// <summary>
        /// Dotted identifier key. Without a localization instance this identifier appears to the
        /// user exactly as written, not as readable English.
        /// </summary>
        public static string Measurements_CtrlTipCaption => GetLocalizedString("SheetMeasurement.LastMeasurementModeTip");

        /// <summary>
        /// Two-part sorting tooltip: a short heading here, and the full explanation in the next
        /// property.
        /// </summary>
        public static string ReorderTooltip1 => GetLocalizedString("Sheet sorting");
        public static string ReorderTooltip2 => GetLocalizedString("You can sort the sheets by sheet parameters.The sorting will be saved in the project and applied for all project team members.");
        /// <summary>
        /// Name for the viewport that covers the whole page, looked up through the key "Page".
        /// </summary>
        public static string CustomViewports_WholePageViewportName => GetLocalizedString("Page");
        
        /// <summary>
        /// The question at the end of this text is also the whole key of the next property. The two
        /// are separate keys, so their translations can drift apart.
        /// </summary>
        public static string Measurements_NoAnyViewportsOnSheet => GetLocalizedString("This sheet doesn't have any calibrated viewports. Do you wish to set the scale for the entire sheet or for a specific region?");
        public static string Measurements_CreateEntireSheetOrSpecificRegionViewport => GetLocalizedString("Do you wish to set the scale for the entire sheet or for a specific region?");
        /// <summary>
        /// {0} is the number of sheets that will receive the viewports.
        /// </summary>
        public static string Measurements_ChooseSheetsPopup_ApplyViewportsToEditableSheets => GetLocalizedString("Viewport(s) will be applied to {0} selected sheets. This operation can be undone only be reverting the project to the older version. Do you wish to proceed?");
        /// <summary>
        /// Two counts: {0} for sheets that will receive viewports and {1} for sheets skipped for
        /// lack of rights. Passing them in the wrong order swaps the meaning without any error.
        /// </summary>
        public static string Measurements_ChooseSheetsPopup_ApplyViewportsToEditableAndUneditableSheets => GetLocalizedString("Viewport(s) will be applied to {0} selected sheets (and won't be applied to {1} sheets because of the lack of rights). This operation can be undone only be reverting the project to the older version. Do you wish to proceed?");
        /// <summary>
        /// {0} is the sheet count shown on the apply button.
        /// </summary>
        public static string Measurements_ChooseSheetsPopup_ApplyToNSheets => GetLocalizedString("Apply to {0} sheets");
        /// <summary>
        /// Title and prompt for the rename dialog of a custom viewport.
        /// </summary>
        public static string Measurements_CustomViewport_RenameCustomViewport => GetLocalizedString("Rename custom viewport");
        public static string Measurements_CustomViewport_EnterNameOfTheViewport => GetLocalizedString("Enter name of the viewport");
        /// <summary>
        /// The two choices offered when setting scale: the entire sheet or a specific region.
        /// </summary>
        public static string Measurements_CustomViewport_EntireSheet => GetLocalizedString("Entire sheet");
        public static string Measurements_CustomViewport_SpecificRegion => GetLocalizedString("Specific region");
        
        /// <summary>
        /// Match-mode labels for filters.
        /// </summary>
        public static string Filters_Including => GetLocalizedString("Including");
        public static string Filters_AllOf => GetLocalizedString("All of");
        public static string Filters_AnyOf => GetLocalizedString("Any of");
        /// <summary>
        /// Takes its key from the FilterModeNoneOfLocKey member instead of a literal, so a change
        /// to that member's value changes this label as well.
        /// </summary>
        public static string Filters_NoneOf => GetLocalizedString(FilterModeNoneOfLocKey);

        // CLASH TESTS FILTERS
        public static string Filters_ClashResult_ApplyTo => GetLocalizedString("Apply to");
        /// <summary>
        /// Targets a clash-result filter can apply to.
        /// </summary>
        public static string Filters_ClashResult_Groups => GetLocalizedString("Groups");
        public static string Filters_ClashResult_Subclashes => GetLocalizedString("Subclashes");
        public static string Filters_ClashResult_Matches => GetLocalizedString("Matches");
        /// <summary>
        /// Match options for clash objects: both, any, or none.
        /// </summary>
        public static string Filters_ClashResult_Match_BothObjects => GetLocalizedString("Both");
        /// <summary>
        /// The keys for "any" and "none" come from other members of the class, so those labels
        /// follow any change to those members.
        /// </summary>
        public static string Filters_ClashResult_Match_AnyObject => GetLocalizedString(FilterModeAnyLocKey);
        public static string Filters_ClashResult_Match_NoneObjects => GetLocalizedString(NoneLocaleKey);

        /// <summary>
        /// Dotted identifier key. Without localization the raw identifier is shown.
        /// </summary>
        public static string Filters_Clashing => GetLocalizedString("ClashTestFilter.ClashingStatus");
        public static string Filters_IsNew => GetLocalizedString("New");
        /// <summary>
        /// {0} is inserted after the word "New".
        /// </summary>
        public static string Filters_XIsNewFormat => GetLocalizedString("New {0}");
        
        /// <summary>
        /// Each filter label below usually comes with a "not" form for the negated version of the
        /// same filter.
        /// </summary>
        public static string Filters_Status => GetLocalizedString("Status");
        public static string Filters_StatusNot => GetLocalizedString("Status not");
        
        /// <summary>
        /// Clash review states. Reviewed and Approved take their keys from named members, and Not
        /// Reviewed uses a literal.
        /// </summary>
        public static string Filters_Status_NotReviewed => GetLocalizedString("Not Reviewed");
        public static string Filters_Status_Reviewed => GetLocalizedString(ReviewedClashKey);
        public static string Filters_Status_Approved => GetLocalizedString(ApprovedClashKey);

        /// <summary>
        /// Issue status labels. In Progress and Solved take their keys from named members, and the
        /// others use literal English keys.
        /// </summary>
        public static string Filters_Status_Open => GetLocalizedString("Open");
        public static string Filters_Status_InProgress => GetLocalizedString(StatusInProgressLocaleKey);
        public static string Filters_Status_Solved => GetLocalizedString(StatusSolvedLocaleKey);
        public static string Filters_Status_AutoClosed => GetLocalizedString("Auto Closed");
        public static string Filters_Status_ManualClosed => GetLocalizedString("Manually Closed");
        /// <summary>
        /// Label for an issue whose linked issue has been deleted.
        /// </summary>
        public static string Filters_Status_Deleted => GetLocalizedString("Linked issue is deleted");
        /// <summary>
        /// Temporary label shown while the issue status is being loaded.
        /// </summary>
        public static string Filters_Status_Loading => GetLocalizedString("Loading issue status");
        
        /// <summary>
        /// Grouping filter label and its two values.
        /// </summary>
        public static string Filters_Grouping => GetLocalizedString("Grouping");
        public static string Filters_Grouped => GetLocalizedString("Grouped");
        public static string Filters_Ungrouped => GetLocalizedString("Ungrouped");
        
        /// <summary>
        /// Label for filtering by a link to an issue.
        /// </summary>
        public static string Filters_LinkedToIssue => GetLocalizedString("Linked to issue");
        
        /// <summary>
        /// Priority filter label and its negated form.
        /// </summary>
        public static string Filters_Priority => GetLocalizedString("Priority");
        public static string Filters_PriorityNot => GetLocalizedString("Priority not");
        
        /// <summary>
        /// Assignee filter label and its negated form.
        /// </summary>
        public static string Filters_Assignee => GetLocalizedString("Assignee");
        public static string Filters_AssigneeNot => GetLocalizedString("Assignee not");
        
        /// <summary>
        /// Tags filter label and its negated form.
        /// </summary>
        public static string Filters_Tags => GetLocalizedString("Tags");
        public static string Filters_TagsNot => GetLocalizedString("Tags not");

        /// <summary>
        /// The looked-up key is "Approved by", so this text comes from the same translation as any
        /// other use of that phrase.
        /// </summary>
        public static string Filters_IgnoredBy => GetLocalizedString("Approved by");

        /// <summary>
        /// Stamp filter label and its negated form.
        /// </summary>
        public static string Filters_Stamp => GetLocalizedString("Stamp");
        public static string Filters_StampNot => GetLocalizedString("Stamp not");

        /// <summary>
        /// Deadline filter label and its fixed choices.
        /// </summary>
        public static string Filters_Deadline => GetLocalizedString("Deadline");
        public static string Filters_Deadline_NotSet => GetLocalizedString("Not set");
        public static string Filters_Deadline_NowOverdue => GetLocalizedString("Now overdue");
        public static string Filters_Deadline_DueInNext => GetLocalizedString("Due in next");
        /// <summary>
        /// {0} is a number of days, for example 7 gives "Due in next 7 days".
        /// </summary>
        public static string Filters_Deadline_DueInNextNDaysFormat => GetLocalizedString("Due in next {0} days");
        public static string Filters_Date_MoreThan => GetLocalizedString("More than");
        /// <summary>
        /// {0} is a number of days, for example 30 gives "More than 30 days ago".
        /// </summary>
        public static string Filters_Date_MoreThanNDaysAgoFormat => GetLocalizedString("More than {0} days ago");
        /// <summary>
        /// Date filter modes that use a custom range or a relative period.
        /// </summary>
        public static string Filters_Date_Custom => GetLocalizedString("Custom");
        public static string Filters_Date_WithinTheLast => GetLocalizedString("Within the last");
        /// <summary>
        /// {0} is a number of days, for example 14 gives "Within the last 14 days".
        /// </summary>
        public static string Filters_Date_WithinTheLastNDaysFormat => GetLocalizedString("Within the last {0} days");
        /// <summary>
        /// Exact-date and range modes of the date filter.
        /// </summary>
        public static string Filters_Date_Is => GetLocalizedString("Is");
        public static string Filters_Date_Between => GetLocalizedString("Between");
        /// <summary>
        /// {0} is a single end value placed after "Until".
        /// </summary>
        public static string Filters_Deadline_UntilXFormat => GetLocalizedString("Until {0}");
        /// <summary>
        /// {0} is a single start value placed before "and after".
        /// </summary>
        public static string Filters_Deadline_XAndAfterFormat => GetLocalizedString("{0} and after");
        /// <summary>
        /// Two values joined by a spaced hyphen. Formatting with "a" and "b" gives "a - b". The key
        /// has no words, so a translation can only change the punctuation or the order.
        /// </summary>
        public static string Filters_Deadline_BetweenXYFormat => GetLocalizedString("{0} - {1}");
        
        /// <summary>
        /// Labels for the selection filter and its activation controls.
        /// </summary>
        public static string Filters_BySelection => GetLocalizedString("By selection");
        public static string Filters_BySelection_FilterNotActive => GetLocalizedString("Filter is currently not active");
        public static string Filters_BySelection_UseCurrent => GetLocalizedString("Use current selection");
        public static string Filters_BySelection_Activate => GetLocalizedString("Activate");
        /// <summary>
        /// {0} is the number of selected objects the filter is active for.
        /// </summary>
        public static string Filters_BySelection_CurrentlyActiveForXObjectsFormat => GetLocalizedString("Filter is currently active for selection of {0} objects");
        /// <summary>
        /// Action label that updates the selection filter with the current selection.
        /// </summary>
        public static string Filters_BySelection_UpdateWithCurrent => GetLocalizedString("Update with current selection");

        /// <summary>
        /// Label for filtering by search sets.
        /// </summary>
        public static string Filters_SearchSets => GetLocalizedString("Search sets");

        /// <summary>
        /// Takes its key from the Info_ClashLevel member, so this filter label and any other user
        /// of that member show the same text.
        /// </summary>
        public static string Filters_Level => GetLocalizedString(Info_ClashLevel);
        public static string Filters_LevelNot => GetLocalizedString("Level not");
        
        /// <summary>
        /// Room filter label and its negated form.
        /// </summary>
        public static string Filters_Room => GetLocalizedString("Room");
        public static string Filters_RoomNot => GetLocalizedString("Room not");
        
        /// <summary>
        /// Looked up through the key "Area", the same key the polygon measurement label uses.
        /// </summary>
        public static string Filters_Area => GetLocalizedString("Area");
        public static string Filters_AreaNot => GetLocalizedString("Area not");
        
        /// <summary>
        /// Space filter label and its negated form.
        /// </summary>
        public static string Filters_Space => GetLocalizedString("Space");
        public static string Filters_SpaceNot => GetLocalizedString("Space not");
        
        /// <summary>
        /// Zone filter label and its negated form.
        /// </summary>
        public static string Filters_Zone => GetLocalizedString("Zone");
        public static string Filters_ZoneNot => GetLocalizedString("Zone not");
        
        /// <summary>
        /// Grid filter label and the word "On" used next to it.
        /// </summary>
        public static string Filters_Grid => GetLocalizedString("Grid");
        public static string Filters_On => GetLocalizedString("On");

        /// <summary>
        /// Labels filter label and its negated form.
        /// </summary>
        public static string Filters_Labels => GetLocalizedString("Labels");
        public static string Filters_LabelsNot => GetLocalizedString("Labels not");

        /// <summary>
        /// Advanced automation filter label and its negated form.
        /// </summary>
        public static string Filters_AdvancedAutomation => GetLocalizedString("Advanced automation");
        public static string Filters_AdvancedAutomationNot => GetLocalizedString("Advanced automation not");
        
        /// <summary>
        /// Tooltip for the first run of the automation filter.
        /// </summary>
        public static string Filters_AdvancedAutomation_RunButtonTip_FirstTime => GetLocalizedString("This will run the advanced automation rules in test mode to generate the mapping between the automation conditions and clash groups. This will not create or update any clash issues.");
        /// <summary>
        /// Tooltip for later runs. The escaped quotes around the button name are part of the key.
        /// </summary>
        public static string Filters_AdvancedAutomation_RunButtonTip_AlreadyPressed => GetLocalizedString("If the clash groups or advanced issue automation settings have changed, the filter might provide inaccurate results. To correct this, click \"Initialize filter\". This will run the advanced automation rules in test mode to generate the mapping between the automation conditions and clash groups. This will not create or update any clash issues.");

        // SHARE CAMERA
        public static string CameraShare_Connecting => GetLocalizedString("Connecting");
        /// <summary>
        /// Status texts for camera sharing, including the view-only case where sharing is
        /// unavailable.
        /// </summary>
        public static string CameraShare_RequestingControl => GetLocalizedString("Requesting control");
        public static string CameraShare_ViewOnlyMode => GetLocalizedString("This project opened in view-only mode. Camera share is unavailable.");
        
        // PROGRESS
        public static string ExportingClashesToExcel => GetLocalizedString("Exporting clashes to Excel");
        /// <summary>
        /// {0} is the name or identifier of the clash test being processed.
        /// </summary>
        public static string ProcessingClashTest => GetLocalizedString("Processing {0}");
        public static string WritingDataToFile => GetLocalizedString("Writing data to file...");
        /// <summary>
        /// A plain field, not a property: the English text is assigned once at type initialization,
        /// is never passed through GetLocalizedString, and can be reassigned by any code because it
        /// is not readonly.
        /// </summary>
        public static string KeyOperationMoveImportToViewer = "Processing...";
        
        // ISSUES
        public static string Active => GetLocalizedString("Active");
        /// <summary>
        /// Issue state label looked up on each read.
        /// </summary>
        public static string PendingApproval => GetLocalizedString("Pending approval");
        /// <summary>
        /// Holds a lookup key, not text: reading it returns the key itself, with no localization
        /// step.
        /// </summary>
        public static string TeamInviteLicenseOverflowKey = "TeamInviteLicenseOverflow2";
        
        // BUBBLE MENU
        public static string IssueTracker_Toolbar_MultiEditIssues => GetLocalizedString("Multi-edit issues");
        /// <summary>
        /// Toolbar labels for bulk issue actions.
        /// </summary>
        public static string IssueTracker_Toolbar_UpdateIssuesLocationTags => GetLocalizedString("Update issue location tags");
        /// <summary>
        /// This key is an identifier with no spaces, so without localization the user sees it
        /// joined together as written.
        /// </summary>
        public static string IssueTracker_Toolbar_SelectObjectsInIssues => GetLocalizedString("SelectObjectsStoredInTheIssues");
        public static string IssueTracker_Toolbar_DeleteIssues => GetLocalizedString("Delete issues");
        public static string IssueTracker_Toolbar_ImportIssues => GetLocalizedString("Import issues");
        public static string IssueTracker_Toolbar_ExportIssues => GetLocalizedString("Export issues");
        public static string IssueTracker_Toolbar_UpdateBCF => GetLocalizedString("Update BCF");
        public static string IssueTracker_Toolbar_Reporting => GetLocalizedString("Reporting");
        public static string IssueTracker_Toolbar_ExportSheetToPDF => GetLocalizedString("Export sheet to PDF");
        /// <summary>
        /// Shares its key with QR_Generate_Multiple, so both always give identical text.
        /// </summary>
        public static string IssueTracker_Toolbar_GenerateQrCodes => GetLocalizedString("Qr.GenerateQrCodesMultiple");
        public static string IssueTracker_Toolbar_ManageTags => GetLocalizedString("Manage tags");
        public static string IssueTracker_Toolbar_ManageStamps => GetLocalizedString("Manage stamps");

        // INSPECTOR
        public static string MarkupEditor_PositionIssue => GetLocalizedString("MarkupEditor.PositionIssue");
        /// <summary>
        /// Inspector captions looked up by dotted keys. Without localization the identifiers
        /// themselves are displayed.
        /// </summary>
        public static string MarkupEditor_PositionIssueSettings => GetLocalizedString("MarkupEditor.Inspector.PositionSettings");
        public static string MarkupEditor_StampSettings => GetLocalizedString("MarkupEditor.Inspector.StampSettings");
        public static string MarkupEditor_ShapeSettings => GetLocalizedString("MarkupEditor.Inspector.ShapeSettings");
        public static string MarkupEditor_VisibleOnScreenshot => GetLocalizedString("Visible on screenshot");
        public static string MarkupEditor_Visible => GetLocalizedString("Visible");
        public static string MarkupEditor_DoYouWantToDeleteThisIssue => GetLocalizedString("Do you want to delete this issue?");
        public static string MarkupEditor_EnterTitle => GetLocalizedString("MarkupEditor.EnterTitle");
        /// <summary>
        /// Inspector headings looked up by plain English keys. Each has two spaces before the
        /// arrow, which does not affect the value.
        /// </summary>
        public static string MarkupEditor_PenSettings  => GetLocalizedString("Pen settings");
        public static string MarkupEditor_TextInspectorSettings  => GetLocalizedString("Text Inspector");
        public static string MarkupEditor_LineSettings  => GetLocalizedString("Line settings");
        public static string MarkupEditor_ArrowSettings  => GetLocalizedString("Arrow settings");
        public static string MarkupEditor_RectangleSettings => GetLocalizedString("Rectangle Inspector");
        /// <summary>
        /// Dotted key with no placeholder in the fallback. If the localization instance is missing
        /// and this text is formatted, any arguments are simply not inserted.
        /// </summary>
        public static string MarkupEditor_XSettingsFormat => GetLocalizedString("MarkupEditor.Inspector.XSettingsFormat");
        /// <summary>
        /// Shape names shown in the markup editor.
        /// </summary>
        public static string MarkupEditor_Shape_Ellipse => GetLocalizedString("Ellipse");
        public static string MarkupEditor_Shape_Polygon => GetLocalizedString("Polygon");
        public static string MarkupEditor_Shape_Polyline => GetLocalizedString("Polyline");
        public static string MarkupEditor_Shape_Callout => GetLocalizedString("Callout");

        /// <summary>
        /// Dotted keys for the photo-edit cancel prompt and the line inspector title. The arrow
        /// inspector next to them uses a plain English key.
        /// </summary>
        public static string MarkupEditor_DeleteAttachOnCancel => GetLocalizedString("MarkupEditor.EditPhoto.DeleteAttachOnCancel");
        public static string MarkupEditor_LineInspector_Title => GetLocalizedString("MarkupEditor.LineInspector.Title");
        public static string MarkupEditor_ArrowInspector_Title => GetLocalizedString("Arrow Inspector");

        // DOCUMENT GALLERY
        public static string DocGallery_MoveTo => GetLocalizedString("Move To");
        /// <summary>
        /// Document gallery actions.
        /// </summary>
        public static string DocGallery_Export => GetLocalizedString("Export");
        
        // PROJECT GALLERY
        public static string DocGallery_DetachFromDocs => GetLocalizedString("Detach from docs");
        /// <summary>
        /// Dotted key. Without localization the identifier itself is the message.
        /// </summary>
        public static string ProjectGallery_CantGetProjectData => GetLocalizedString("ProjectGallery.CantGetProjectData");
        
        // CHAT
        public static string IssueTracker_Chat_MessageTooLong => GetLocalizedString("Your message is too long.");

        // BACKDROP PICKER
        public static string BackdropColorPicker_SelectColor => GetLocalizedString("BackdropColorPicker.SelectColor");

        
        // INDEXING 
        public static string NoFtsSheetsCaption => GetLocalizedString("{0} sheets in your project are not indexed because they were imported in the older version of Evvirel. Their content can't be searched unless you index them.");
        /// <summary>
        /// {0} is the number of sheets to index, shown on the button.
        /// </summary>
        public static string IndexSheetsButtonCaption => GetLocalizedString("Index {0} sheets");
        /// <summary>
        /// {0} is the number of sheets being indexed, shown in the progress text.
        /// </summary>
        public static string IndexingSheetsOperationProgress => GetLocalizedString("Indexing {0} sheets");

        // FIND OBJECTS ON NAVIGATION
        public static string FindObjects => GetLocalizedString("Find objects");
        /// <summary>
        /// The key contains a typographic apostrophe. Lookup needs an exact match, so replacing it
        /// with a straight apostrophe changes which translation, if any, is found.
        /// </summary>
        public static string SelectObjects_ModelsNotLoaded => GetLocalizedString("Some of the models are not loaded. The objects included in these models won’t be selected.");
        public static string SelectObjects_GettingObjects => GetLocalizedString("Getting objects from the selected issues...");
        /// <summary>
        /// {0} is the number of objects selected.
        /// </summary>
        public static string SelectObjects_ResultFormat => GetLocalizedString("{0} object(s) are selected in the 3D model.");
        public static string SelectObjects_NothingSelected => GetLocalizedString("No objects are selected in the 3D model.");

        /// <summary>
        /// Single words used as standalone labels.
        /// </summary>
        public static string Old => GetLocalizedString("old");
        public static string IfcSpecification => GetLocalizedString("IFC specification");

        /// <summary>
        /// Dotted key for the export specification label. The next property uses a plain English
        /// key.
        /// </summary>
        public static string BcfSpecification => GetLocalizedString("Issues.Export.BcfSpecification");
        public static string ExportIssues => GetLocalizedString("Export Issues");

        // QUALITY SETTINGS
        public static string Quality => GetLocalizedString("Quality");
        /// <summary>
        /// The two spaces before {0} are part of the key and must stay for the lookup to match.
        /// </summary>
        public static string ApplyQualitySettings => GetLocalizedString("Apply quality settings?  {0}");

        /// <summary>
        /// Fallback labels for unknown values and the current level.
        /// </summary>
        public static string Unknown => GetLocalizedString("Unknown");
        public static string CurrentLevel => GetLocalizedString("Current");

        /// <summary>
        /// {0} is the issue count.
        /// </summary>
        public static string NIssuesFormat => GetLocalizedString("{0} issues");
        /// <summary>
        /// The fallback is a dotted key with no placeholder. If no localization instance exists,
        /// formatting it with a count of 5 returns "NSheets.Caption" and drops the number.
        /// </summary>
        public static string NSheetsFormat => GetLocalizedString("NSheets.Caption");

        /// <summary>
        /// General labels looked up by plain English keys.
        /// </summary>
        public static string GraphicsView => GetLocalizedString("Graphics view");
        public static string ID => GetLocalizedString("ID");


        /// <summary>
        /// Dotted keys for mobile gallery tag editing, photo discard, overlay removal and closing
        /// on issue deletion. Each shows its raw identifier without localization.
        /// </summary>
        public static string MobileGallery2dInfoPanel_EditTags => GetLocalizedString("Gallery2d.InfoPanel.EditTags");

        public static string Discard => GetLocalizedString("MarkupEditor.EditPhoto.Discard");

        public static string CreateSheetPortManager_RemoveAllOverlays => GetLocalizedString("CreateSheetPortManager.RemoveAllOverlays");

        public static string MarkupEditor_CloseOnIssueDeleted => GetLocalizedString("MarkupEditor.CloseOnIssueDeleted");

        /// <summary>
        /// Labels that tell location sheets apart from issue sheets.
        /// </summary>
        public static string LocationSheets => GetLocalizedString("Location sheets");
        public static string IssueSheets => GetLocalizedString("Issue sheets");

        /// <summary>
        /// Named as a format, but the fallback key has no placeholder, so formatting the fallback
        /// inserts nothing.
        /// </summary>
        public static string SelectedDocumentsFormat  => GetLocalizedString("Selected.Documents");

        /// <summary>
        /// Singular and plural labels for creating issues.
        /// </summary>
        public static string CreateIssue => GetLocalizedString("Create issue");
        public static string CreateIssues => GetLocalizedString("Create issues");

        /// <summary>
        /// Dotted key for sending one message to several issues.
        /// </summary>
        public static string IT_InfoPanel_SendMsgToMultipleIssues => GetLocalizedString("IT.Info.SendMsgToMultipleIssues");

        /// <summary>
        /// Dotted keys for axis controls. Without localization the identifiers appear as written.
        /// </summary>
        public static string TestFit_ResetSelected => GetLocalizedString("TestFit.ResetSelected");
        public static string TestFit_SetCustomAxis => GetLocalizedString("TestFit.SetCustomAxis");
        public static string TestFit_SetCustomAxisInfo => GetLocalizedString("TestFit.SetCustomAxisInfo");
        public static string TestFit_ResetCustomAxis => GetLocalizedString("TestFit.ResetCustomAxis");

        /// <summary>
        /// Single and multiple code generation labels. The multiple form shares its key with
        /// IssueTracker_Toolbar_GenerateQrCodes.
        /// </summary>
        public static string QR_Generate_Single => GetLocalizedString("Qr.GenerateQrCode");
        public static string QR_Generate_Multiple => GetLocalizedString("Qr.GenerateQrCodesMultiple");

        /// <summary>
        /// Header and message pairs for deep links that fail. Each uses its own dotted key, so a
        /// header and its message can be translated separately.
        /// </summary>
        public static string DeepLink_ObjectNotFound_Header => GetLocalizedString("Deeplink.ObjectNotFound.Header");
        public static string DeepLink_ObjectNotFound_Message => GetLocalizedString("Deeplink.ObjectNotFound.Message");
        public static string DeepLink_CantOpenProject_Header => GetLocalizedString("Deeplink.CantOpenProject.Header");
        public static string DeepLink_CantOpenProject_Message => GetLocalizedString("Deeplink.CantOpenProject.Message");
        public static string DeepLink_CantFindProject_Message => GetLocalizedString("Deeplink.ProjectNotFound.Message");
        public static string DeepLink_CantOpenIssue_Header => GetLocalizedString("Deeplink.CantFindIssue.Header");
        public static string DeepLink_CantFindIssue_Message => GetLocalizedString("Deeplink.CantFindIssue");


        /// <summary>
        /// The key contains escaped line breaks and a quoted {0} for the project name. Any change
        /// to the spacing or to the line breaks inside the key stops it matching.
        /// </summary>
        public static string ClearCacheMessage => GetLocalizedString("Select what you want to delete from this device for project\n\"{0}\".\n\nAll unsynced changes will be lost. Next time you open this project in Evvirel - model, issues and documents will be re-downloaded on demand. Settings are stored on device only and will be lost forever if deleted.");
        /// <summary>
        /// Cache and project management action labels.
        /// </summary>
        public static string ClearCache => GetLocalizedString("Clear cache");
        public static string DeleteFromDevice => GetLocalizedString("Delete from device");
        public static string Unsubscribe => GetLocalizedString("Unsubscribe");
        public static string ArchiveProject => GetLocalizedString("Archive project");
        
        /// <summary>
        /// Dotted key for the custom property hint, followed by a plain English label.
        /// </summary>
        public static string CustomPropertyHint => GetLocalizedString("Mobile.Properties.AddCustomPropertyHint");
        public static string Preferences => GetLocalizedString("Preferences");

        /// <summary>
        /// Every localized property here goes through this method. If no localization instance
        /// exists it returns the key unchanged, otherwise it returns whatever Localize gives for
        /// that key.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            // The instance is read once into a local, so the null check and the Localize call use
            // the same reference even if the instance changes between them.
            var loc = Localization.LocalizationImpl.Instance;
            // A null instance gives back the key itself. For example, "Ruler" returns "Ruler",
            // while "NSheets.Caption" returns the identifier as the visible text.
            return (loc == null) ? key : loc.Localize(key);
        }

        /// <summary>
        /// Picks one of two keys according to the runtime's standalone flag, then passes the chosen
        /// key to LocalizeString.
        /// </summary>
        public static string GetLocalizedStringByPlatform(string standaloneKey, string nonStandaloneKey)
        {
            // IsStandalone.Value is read on every call, so the choice follows the flag's current
            // value and is not fixed at first use.
            return (RuntimePropertiesShared.IsStandalone.Value ? standaloneKey : nonStandaloneKey).LocalizeString();
        }

        /// <summary>
        /// Raw keys used as filter and sort identifiers. They are public, static and not readonly,
        /// so any code can reassign them. Reading them performs no localization.
        /// </summary>
        public static string SourceFilesFilterKey = "Source file name";
        public static string TagsFilterKey = "Tags";
        public static string LastRevisionFilterKey = "Last Version";
        public static string NoTagFilterKey = "No Tags";
        /// <summary>
        /// Two separate keys for the no-tags filter: an English phrase and a dotted identifier.
        /// </summary>
        public static string NoTagFilterKeyNew = "Issue.Filter.Tags.NoTags";
        public static string OverlayFilterKey="By Overlay";
		public static string HasLocalChangesKey = "Has Local Changes";
        public static string HasIssuesFilterKey = "Has Issues";
        public static string HasOverlayKey = "Has Overlay";
        public static string NoOverlayKey = "No Overlay";
        public static string AscendingSortKey = "Ascending";
        public static string SheetNamingFullFileNameKey = "Name + Page";
        /// <summary>
        /// Sheet-naming keys. The member name is used as it stands.
        /// </summary>
        public static string SheetNamingPageLableKey = "Page label";
        public static string NewSheetNamingParsedFilenameKey = "Parsed Filename";
        public static string DescendingSortKey = "Descending"; 
        public static string NotificationFirstSortKey = "Notification First"; 
        public static string IgnoreNotificationsSortKey = "Ignore Notifications"; 

        /// <summary>
        /// Matches dotted numbers at the start of a string, with ASCII digits only and at least two
        /// parts. For "2.15.3-rc", the versionShort group captures "2.15.3". A string starting with
        /// "v" or with a single number does not match.
        /// </summary>
        private static Regex shortVersionRegex = new Regex(@"^(?<versionShort>[0-9]{1,}\.[0-9]{1,}(\.[0-9]{1,})*)", RegexOptions.CultureInvariant);
        private static Regex versionNumbersRegex = new Regex(@"^(?<major>[0-9]{1,})\.(?<middle>[0-9]{1,})(\.(?<minor>[0-9]{1,}))*", RegexOptions.CultureInvariant);

        /// <summary>
        /// English texts for settings keys, stored directly and not passed through
        /// GetLocalizedString. The collection initializer adds each pair with Add, so a duplicate
        /// key throws during type initialization and makes the whole class unusable.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> dict =  new System.Collections.Generic.Dictionary<string, string>
        {
            { "settings_menu", "Settings" },
            { "settings_revert", "Revert to Default Settings" },

            { "settings_tab_navigation", "Navigation" },
            { "settings_tab_graphics", "Graphics" },
            { "settings_tab_camera", "Camera" },

            { "navigation_mode_game", "Game" },
            { "navigation_mode_revit", "Revit" },
            { "navigation_mode_sketchup", "SketchUp" },
            { "navigation_mode_hybrid", "Hybrid" },
          

            //navigation settings
            { "mouse_inertia", "Mouse inertia" },
            { "mouse_sensivity", "Mouse sensivity" },
            { "keyboard_sensivity", "Keyboard sensivity" },
            { "inverse_mouse", "inverse Mouse" },
        };
    }
}
