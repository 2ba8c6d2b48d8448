/*
 * Provides the user-visible text for search-set problems, clash detection, the clash test list and
 * the clash results panel, each as a read-only static string property. Every property is
 * expression-bodied, so each read calls the localization lookup again instead of keeping a stored
 * value. Most entries pass English text as the lookup argument. Some pass dotted keys such as
 * "CD.OnHold" or named key constants, and two use the LocalizeString extension instead. Entries
 * containing {0}, {1} and so on are .NET composite format templates whose placeholders take
 * arguments in index order.
 */
using UnityEngine;

namespace aux
{
    public static partial class UserText
    {
        /// <summary>
        /// {0} takes the search set's name. The same requirement for clashes is kept as a separate
        /// entry further down, so the Zones and clash wordings can be translated independently.
        /// </summary>
        public static string ZonesSsetIsNotShared => GetLocalizedString("It is only possible to use shared search sets for Zones. Share the root folder of a search set {0} or put it into already shared folder.");
        /// <summary>
        /// This is the short form of the search-set error and names no settings section. The CD
        /// variant below adds that the run cannot start and points to the "Selection" settings. The
        /// quotes are escaped, so the displayed text keeps literal double quotes.
        /// </summary>
        public static string ClashingSearchsetsProblem => GetLocalizedString("There is a problem with the search sets used for clashing.");
        public static string ClashingSearchsetsProblemCD => GetLocalizedString("Can't run the clash detection. There is a problem with the search sets used for clashing. Please refer to the \"Selection\" section of the clash test settings.");
        public static string ObjectsFoundBySearchset => GetLocalizedString("Objects found by search set {0}");
        public static string SomeProblemWithASearchSet => GetLocalizedString("There is a problem with a search set {0}");
        /// <summary>
        /// {0} is the menu name. If the template is shown without formatting, the braces appear
        /// literally. If it is passed to string.Format with no argument, a FormatException is
        /// thrown.
        /// </summary>
        public static string CouldBeEditedByAdmin => GetLocalizedString("This can be configured by a project administrator in {0} menu.");
        
        /// <summary>
        /// The single form takes one name as {0}. The plural form takes a count as {0} and a list
        /// as {1}. For example, with the English text, 2 and "Walls, Doors" give "2 search sets are
        /// not found in the project: Walls, Doors."
        /// </summary>
        public static string SearchSetIsMissing => GetLocalizedString("Search set {0} is not found in the project.");
        public static string XSearchSetIsMissing => GetLocalizedString("{0} search sets are not found in the project: {1}.");
        /// <summary>
        /// This template shortens a list. With the English text, {0} = "Walls" and {1} = 3 give
        /// "Walls and 3 others". Here {1} is a number of remaining items, not their names.
        /// </summary>
        public static string XAndYOthersFormat => GetLocalizedString("{0} and {1} others");
        public static string ClashSsetIsNotShared => GetLocalizedString("It is only possible to use shared search sets for clashes. Share the root folder of a search set {0} or put it into already shared folder.");

        /// <summary>
        /// These two labels separate the issue-or-clash context from the clash-only one, so each
        /// can carry its own translation.
        /// </summary>
        public static string WhenTaggingAnIssue => GetLocalizedString("When tagging an issue/clash");
        public static string WhenTaggingAClash => GetLocalizedString("When tagging a clash");
        /// <summary>
        /// These are follow-up hints that point to a named section of the clash test settings. The
        /// section titles sit inside escaped quotes.
        /// </summary>
        public static string CD_PleaseReferToGrouping => GetLocalizedString("Please refer to the \"Grouping\" section of the clash test settings.");
        public static string CD_PleaseReferToMetadata => GetLocalizedString("Please refer to the \"Metadata\" section of the clash test settings.");

        public static string ClashDetection_CantLoadIssues => GetLocalizedString("Could not load issues");
        public static string ClashDetection_HasntRightsToCreateClashTest => GetLocalizedString("You don't have enough access rights to create clash tests");
        /// <summary>
        /// Check-out and relinquish failures each have a single and a multiple form. The single
        /// form takes the test name as {0}, and the multiple form takes the number of tests as {0}.
        /// Both take a reason as {1}. With the English text, "Pipes" and "Network error" give:
        /// Can't check out the test "Pipes". Network error. Templates ending in "{1}." add a period
        /// after the reason, so a reason that already ends in one shows two.
        /// </summary>
        public static string ClashDetection_CantCheckoutTest => GetLocalizedString("Can't check out the test \"{0}\". {1}.");
        public static string ClashDetection_CantCheckoutTests => GetLocalizedString("Can't check out {0} tests. {1}.");
        public static string ClashDetection_CantRelinquishTest => GetLocalizedString("Can't relinquish the test \"{0}\". {1}.");
        public static string ClashDetection_CantRelinquishTests => GetLocalizedString("Can't relinquish {0} tests. {1}");
        public static string ClashDetection_CantForceRelinquishTest => GetLocalizedString("Can't force relinquish the test \"{0}\". {1}.");
        public static string ClashDetection_CantForceRelinquishTests => GetLocalizedString("Can't force relinquish {0} tests. {1}");
        /// <summary>
        /// These two entries pass dotted keys through the LocalizeString extension instead of
        /// GetLocalizedString. The displayed text therefore comes entirely from what that extension
        /// returns for the key.
        /// </summary>
        public static string ClashDetection_ClashAPINotOpen => "ClashDetection.ClashAPINotOpen".LocalizeString();
            public static string ClashDetection_ClashAPIROMode => "ClashDetection.ClashAPIReadOnlyMode".LocalizeString();
            public static string New => GetLocalizedString("New");


        /// <summary>
        /// These are the texts for the access state of a clash test in the list. "New clash test"
        /// appears here and again in the context menu. They are separate properties, so changing
        /// one leaves the other as it is.
        /// </summary>
        public static string ClashTestPanel_NoPermission => GetLocalizedString("No permission");
        public static string ClashTestPanel_YouEditingNow => GetLocalizedString("You editing now");
        public static string ClashTestPanel_NewClashTest => GetLocalizedString("New clash test");
        /// <summary>
        /// There is one title for each popup mode: creating a new test and editing an existing one.
        /// </summary>
        public static string ClashTestPanel_EditClashTestPopup_CreateModeTitle => GetLocalizedString("Create clash test");
        public static string ClashTestPanel_EditClashTestPopup_EditModeTitle => GetLocalizedString("Edit clash test");
 
        #region Context menu
        /// <summary>
        /// These are the labels for the clash test list's context menu. The last entry is a
        /// confirmation prompt rather than a menu label, and its text has no closing question mark.
        /// </summary>
        public static string ClashTestPanel_ContextMenu_NewClashTest => GetLocalizedString("New clash test");
        public static string ClashTestPanel_ContextMenu_Archive => GetLocalizedString("Archive");
        public static string ClashTestPanel_ContextMenu_Relinquish => GetLocalizedString("Relinquish");
        public static string ClashTestPanel_ContextMenu_RelinquishAll => GetLocalizedString("Relinquish all");
        public static string ClashTestPanel_ContextMenu_RunClashDetection => GetLocalizedString("Run clash detection");
        public static string ClashTestPanel_ContextMenu_SyncWithIT => GetLocalizedString("Sync with issue tracker");
        /// <summary>
        /// This is the combined action label. It joins the run and sync steps with "+" instead of
        /// reusing the two separate labels above it.
        /// </summary>
        public static string ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT => GetLocalizedString("Run clash detection + sync with issue tracker");
        public static string ClashTestPanel_ContextMenu_RegroupClashes => GetLocalizedString("Regroup clashes");
        public static string ClashTestPanel_ContextMenu_ImportSettingsFromAnotherClashTest => GetLocalizedString("Import settings from another clash test");
        public static string ClashTestPanel_ContextMenu_VersionHistory => GetLocalizedString("Version history");
        public static string ClashTestPanel_ContextMenu_ShowArchivedTests => GetLocalizedString("Show archived tests");
        public static string ClashTestPanel_ContextMenu_DiscardLocalChanges => GetLocalizedString("Discard local changes");
        public static string ClashTestPanel_ContextMenu_ForceRelinquish => GetLocalizedString("Force relinquish");
        /// <summary>
        /// The prompt speaks of the selected tests in the plural and takes no count, unlike the
        /// counted archive warnings further down.
        /// </summary>
        public static string ClashTestPanel_ContextMenu_WantToArchiveClashTest => GetLocalizedString("Do you really want to archive the selected clash tests");
        #endregion
        
        #region Headers
        /// <summary>
        /// These are the column headers for default values given to issues created from a clash
        /// test. Each has a matching _Tip entry later in this region that explains it.
        /// </summary>
        public static string ClashTestPanel_Headers_AssigneeDefault => GetLocalizedString("Assignee default");
        public static string ClashTestPanel_Headers_StampDefault => GetLocalizedString("Stamp default");
        public static string ClashTestPanel_Headers_PriorityDefault => GetLocalizedString("Priority default");
        public static string ClashTestPanel_Headers_DeadlineDefault => GetLocalizedString("Deadline default");
            
        /// <summary>
        /// The issue tracker sync column has a header, a general tooltip, and one tooltip for each
        /// cell state (synced and not synced). That makes three tooltip strings for one column.
        /// </summary>
        public static string ClashTestPanel_Headers_IssueTrackerSync => GetLocalizedString("Issue tracker sync");
        public static string ClashTestPanel_Headers_IssueTrackerSync_tip => GetLocalizedString("Issue tracker sync status shows whether the clash test results changed since the last sync with the issue tracker.");
        public static string ClashTestPanel_Headers_IssueTrackerSync_Synced_tip => GetLocalizedString("Clash test results did not change since the last sync with the issue tracker.");
        public static string ClashTestPanel_Headers_IssueTrackerSync_NotSynced_tip => GetLocalizedString("Clash test results changed since the last sync with the issue tracker.");
        
        /// <summary>
        /// The clash detection status column follows the same header, general-tip and per-state-tip
        /// pattern. The not-synced tip names both model changes and settings changes as reasons to
        /// rerun.
        /// </summary>
        public static string ClashTestPanel_Headers_ClashDetectionStatus => GetLocalizedString("Clash detection status");
        public static string ClashTestPanel_Headers_ClashDetectionStatus_Tip => GetLocalizedString("Clash detection status shows whether your clashes are up to date.");
        public static string ClashTestPanel_Headers_ClashDetectionStatus_Synced_Tip => GetLocalizedString("Clashes are up to date.");
        public static string ClashTestPanel_Headers_ClashDetectionStatus_NotSynced_Tip => GetLocalizedString("Clash detection rerun required. Models or clash test settings changed since the last run.");
            
        /// <summary>
        /// These are the date/person header pairs for three tracked events: creation, the last
        /// clash run and the last issue sync. Each has a matching _Tip below.
        /// </summary>
        public static string ClashTestPanel_Headers_CreatedAt => GetLocalizedString("Created date");
        public static string ClashTestPanel_Headers_CreatedBy => GetLocalizedString("Created by");
        public static string ClashTestPanel_Headers_ClashDetectionDate => GetLocalizedString("Last clash run date");
        public static string ClashTestPanel_Headers_DetectedBy => GetLocalizedString("Last clash run by");
        public static string ClashTestPanel_Headers_SyncWithITDate => GetLocalizedString("Last issue sync date");
        public static string ClashTestPanel_Headers_SyncWithITBy => GetLocalizedString("Last issue sync by");
        
        /// <summary>
        /// Unlike its neighbours, this header passes the dotted key "CD.Headers.Resolved", so the
        /// English wording is not written here.
        /// </summary>
        public static string ClashTestPanel_Headers_Resolved => GetLocalizedString("CD.Headers.Resolved");
        public static string ClashTestPanel_Headers_Groups => GetLocalizedString("Groups");
        public static string ClashTestPanel_Headers_Clashes => GetLocalizedString("Clashes");
        
        /// <summary>
        /// The Access tip says the column shows when another user is editing the test or when the
        /// current user lacks rights.
        /// </summary>
        public static string ClashTestPanel_Headers_Access => GetLocalizedString("Access");
        public static string ClashTestPanel_Headers_Access_Tip => GetLocalizedString("Clash test availability for editing. If another user is editing the test or you do not have enough rights, you can see it here.");
        /// <summary>
        /// The Clashes tip counts individual clashes, while the Groups, Clashing, Resolved, New and
        /// Issues tips count clash groups. A test with 2 groups of 3 clashes each would show 2
        /// under Groups and 6 under Clashes.
        /// </summary>
        public static string ClashTestPanel_Headers_Clashes_Tip => GetLocalizedString("Total number of clashes in the test.");
        public static string ClashTestPanel_Headers_Groups_Tip => GetLocalizedString("Total number of clash groups in the test.");
        public static string ClashTestPanel_Headers_Clashing_Tip => GetLocalizedString("Number of clash groups that are actively clashing.");
        public static string ClashTestPanel_Headers_Resolved_Tip => GetLocalizedString("Number of clash groups that are resolved.");
        public static string ClashTestPanel_Headers_New_Tip => GetLocalizedString("Number of clash groups that appeared after the last clash detection run.");
        public static string ClashTestPanel_Headers_Issues_Tip => GetLocalizedString("Number of unresolved clash groups that are synced with the issue tracker.");
        /// <summary>
        /// These tips pair with the four "default" headers at the start of this region. Each
        /// describes a value applied to issues created from the test.
        /// </summary>
        public static string ClashTestPanel_Headers_StampDefault_Tip => GetLocalizedString("Default stamp template for issues created from the clash test.");
        public static string ClashTestPanel_Headers_AssigneeDefault_Tip => GetLocalizedString("Default assignee for issues created from the clash test.");
        public static string ClashTestPanel_Headers_PriorityDefault_Tip => GetLocalizedString("Default priority for issues created from the clash test.");
        public static string ClashTestPanel_Headers_DeadlineDefault_Tip => GetLocalizedString("Default deadline for issues created from the clash test.");
        /// <summary>
        /// These tips pair one to one with the CreatedAt/CreatedBy, ClashDetectionDate/DetectedBy
        /// and SyncWithIT date/person headers above.
        /// </summary>
        public static string ClashTestPanel_Headers_CreatedAt_Tip => GetLocalizedString("Date when the clash test was created.");
        public static string ClashTestPanel_Headers_CreatedBy_Tip => GetLocalizedString("Person who created the clash test.");
        public static string ClashTestPanel_Headers_ClashDetectionAt_Tip => GetLocalizedString("Date of the last clash detection run.");
        public static string ClashTestPanel_Headers_DetectedBy_Tip => GetLocalizedString("Person who started the last clash detection run.");
        public static string ClashTestPanel_Headers_SyncWithITAt_Tip => GetLocalizedString("Date of the last sync with the issue tracker.");
        public static string ClashTestPanel_Headers_SyncWithITBy_Tip => GetLocalizedString("Person who started the last sync with the issue tracker.");
        #endregion
        /// <summary>
        /// The archive confirmations are split by where the tests live. The delete and archive
        /// forms take a count as {0}. The mixed form takes the local count as {0} and the cloud
        /// count as {1}, so 2 and 5 give "delete 2 local tests and archive 5 cloud tests". Only the
        /// archive wording says the tests can be restored.
        /// </summary>
        public static string ClashDetection_ArchiveTests_Warning_Delete => GetLocalizedString("Are you sure you want to delete {0} tests? This action can not be undone.");
        public static string ClashDetection_ArchiveTests_Warning_Archive => GetLocalizedString("Are you sure you want to archive {0} tests? Archived tests can be restored later.");
        public static string ClashDetection_ArchiveTests_Warning_MixCaption => GetLocalizedString("Are you sure you want to delete {0} local tests and archive {1} cloud tests? Deleting tests can not be undone. Archived tests can be restored later.");
        /// <summary>
        /// {0} is the number of tests whose unsynced changes will be dropped.
        /// </summary>
        public static string ClashDetection_DiscardUnsyncedChanges_WarningCaption => GetLocalizedString("Are you sure you want to discard unsynced changes for {0} tests? This action can not be undone.");
        /// <summary>
        /// These are the sync summary templates. The single form takes a label, a clash count and a
        /// test count in that order. The two-label form moves the counts to {2} and {3}. With the
        /// English text, "Reviewed", 4 and 2 give "Reviewed clashes: 4 in 2 tests". The None form
        /// takes only the label.
        /// </summary>
        public static string ClashDetectionSync_ReviewedClashes => GetLocalizedString("{0} clashes: {1} in {2} tests");
        public static string ClashDetectionSync_ReviewedAndNotReviewedClashes => GetLocalizedString("{0} and {1} clashes: {2} in {3} tests");
        public static string ClashDetectionSync_NoneClashes => GetLocalizedString("{0} clashes (None)");
        public static string ClashDetectionSync_NoIssuesWillBeCreated => GetLocalizedString("No new issues will be created");

        /// <summary>
        /// The tooltips for the four review-state counters are looked up by dotted keys only, so
        /// their wording comes from the localization table.
        /// </summary>
        public static string ClashDetection_TestsPanel_ReviewedTip => GetLocalizedString("CD.TestsPanel.ReviewedTip");
        public static string ClashDetection_TestsPanel_OnHoldTip => GetLocalizedString("CD.TestsPanel.OnHoldTip");
        public static string ClashDetection_TestsPanel_NotReviewedTip => GetLocalizedString("CD.TestsPanel.NotReviewedTip");
        public static string ClashDetection_TestsPanel_ApprovedTip => GetLocalizedString("CD.TestsPanel.ApprovedTip");
            
        /// <summary>
        /// {0} sits directly before "only" with no space, so a non-empty value needs its own
        /// trailing space. With {0} empty and {1} = "Pro", the English text reads "Clash automation
        /// is available only on Pro subscription plan." The local-projects variant takes just the
        /// plan name, as {0}.
        /// </summary>
        public static string ClashDetection_NoEvvirelPlusCaption => GetLocalizedString("Clash automation is available {0}only on {1} subscription plan.");
        public static string ClashDetection_NotAvailableOnLocalProjects => GetLocalizedString("Clash automation is available only on cloud or shared location projects on {0} subscription plan.");
        public static string IssueLocationTagging_NoEvvirelPlusCaption => GetLocalizedString("Issue location tagging is available {0}only on {1} subscription plan.");
        public static string SomeFeature_NoEvvirelPlusCaption => GetLocalizedString("This feature is available {0}only on {1} subscription plan.");

        #region Form panel converter
        /// <summary>
        /// The multiple form takes the number of tests as {0}. The single form has no placeholder.
        /// Both warn that unsynced changes of whoever has the test checked out are lost.
        /// </summary>
        public static string ClashDetection_ResultPanel_ForceRelinquish_Multi => GetLocalizedString("Are you sure you want to force relinquish {0} tests? People that have them checked out will lose all unsynced changes. This action cannot be undone.");
        public static string ClashDetection_ResultPanel_ForceRelinquish_Single => GetLocalizedString("Are you sure you want to force relinquish the test? The person who has it checked out will lose all unsynced changes. This action cannot be undone.");
        #endregion
        
        #region Buttons with tip on panel
        /// <summary>
        /// Reviewed and Approved use the constants ReviewedClashKey and ApprovedClashKey as their
        /// lookup argument instead of a literal. Any other entry that uses the same constant
        /// therefore returns the same text.
        /// </summary>
        public static string ClashDetection_ResultPanel_Approve => GetLocalizedString("Approve");
        public static string ClashDetection_ResultPanel_Clear => GetLocalizedString("Clear");
        public static string ClashDetection_ResultPanel_Reviewed => GetLocalizedString(ReviewedClashKey);
        public static string ClashDetection_ResultPanel_NotReviewed => GetLocalizedString("Not reviewed");
        public static string ClashDetection_ResultPanel_Approved => GetLocalizedString(ApprovedClashKey);
        public static string ClashDetection_ResultPanel_Deleted => GetLocalizedString("Deleted");
        /// <summary>
        /// Deleted and On hold each have a plain entry and a "Caps" entry under separate keys, so
        /// the capitalised form can differ per language.
        /// </summary>
        public static string ClashDetection_ResultPanel_Deleted_Caps => GetLocalizedString("Deleted.Clash.Caps");
        public static string ClashDetection_CreateNewIssuesFromClash => GetLocalizedString("Create issues");
        public static string ClashDetection_ResultPanel_OnHold => GetLocalizedString("CD.OnHold");
        public static string ClashDetection_ResultPanel_OnHoldCaps => GetLocalizedString("CD.OnHold.Caps");
        /// <summary>
        /// On hold has two tooltips: one for the panel button and one for the context-menu entry.
        /// </summary>
        public static string ClashDetection_ResultPanel_OnHoldTooltip => GetLocalizedString("CD.OnHold.Tooltip");
        public static string ClashDetection_ResultPanel_OnHold_ContextMenuTooltip => GetLocalizedString("CD.OnHold.ContextMenu.Tooltip");
        
        /// <summary>
        /// These prefixes end with a space, so a following count can be appended without adding a
        /// separator. For example, "Selected " followed by the plural template formatted with 3
        /// gives "Selected 3 clashes".
        /// </summary>
        public static string ClashDetection_ResultPanel_Selected => GetLocalizedString("Selected ");
        public static string ClashDetection_ResultPanel_SelectedInvisible => GetLocalizedString("Selected but not visible ");
        /// <summary>
        /// Singular and plural forms are separate entries, and {0} is the number. With the English
        /// text, 1 in the singular form gives "1 clash" and 5 in the plural gives "5 clashes". The
        /// subclash pair follows the same pattern.
        /// </summary>
        public static string ClashDetection_ResultPanel_XClashFormat => GetLocalizedString("{0} clash");
        public static string ClashDetection_ResultPanel_XClashesFormat => GetLocalizedString("{0} clashes");
        public static string ClashDetection_ResultPanel_XSubClashFormat => GetLocalizedString("{0} subclash");
        public static string ClashDetection_ResultPanel_XSubClashesFormat => GetLocalizedString("{0} subclashes");
        public static string ClashDetection_ResultPanel_Total => GetLocalizedString("Total: ");
        public static string ClashDetection_ResultPanel_Viewing => GetLocalizedString("Viewing: ");
        #endregion

        #region Headers
        /// <summary>
        /// These are the results panel column headers. Level uses Info_ClashLevel as its lookup
        /// argument rather than a literal. Grid through Space each have a _Tip below saying the
        /// cell is filled only when that kind of location is configured.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_ApprovedBy => GetLocalizedString("Approved by");
        public static string ClashDetection_ResultPanel_Headers_Stamp => GetLocalizedString("Stamp");
        public static string ClashDetection_ResultPanel_Headers_Level => GetLocalizedString(Info_ClashLevel);
        public static string ClashDetection_ResultPanel_Headers_Grid => GetLocalizedString("Grid");
        public static string ClashDetection_ResultPanel_Headers_Room => GetLocalizedString("Room");
        public static string ClashDetection_ResultPanel_Headers_Area => GetLocalizedString("Area");
        public static string ClashDetection_ResultPanel_Headers_Zone => GetLocalizedString("Zone");
        public static string ClashDetection_ResultPanel_Headers_Space => GetLocalizedString("Space");
        public static string ClashDetection_ResultPanel_Headers_ApprovedAt => GetLocalizedString("Approved at");
        public static string CLashDetection_ResultPanel_Headers_Count => GetLocalizedString("Count");
        public static string ClashDetection_ResultPanel_Headers_FoundAt => GetLocalizedString("Found at");
        public static string ClashDetection_ResultPanel_Headers_AutoManualGroup => GetLocalizedString("Automatic/manual group");
        public static string ClashDetection_ResultPanel_Headers_Viewpoint => GetLocalizedString("Viewpoint");
        
        /// <summary>
        /// The group column shows a single letter: A marks an automatically created group and M a
        /// manually created one. There is one tip for the column and one for each letter.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Tip => GetLocalizedString("Shows whether the group was created automatically (A) or manually (M).");
        public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Auto_Tip => GetLocalizedString("Automatically created group");
        public static string ClashDetection_ResultPanel_Headers_AutoManualGroup_Manual_Tip => GetLocalizedString("Manually created group.");
        /// <summary>
        /// The viewpoint column tip has group and clash variants, because the same column appears
        /// on both kinds of rows.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Viewpoint_Tip => GetLocalizedString("Shows whether the group or clash has a manually created viewpoint.");
        public static string ClashDetection_ResultPanel_Headers_Viewpoint_Group_Tip => GetLocalizedString("This group has a manually created viewpoint.");
        public static string ClashDetection_ResultPanel_Headers_Viewpoint_Clash_Tip => GetLocalizedString("This clash has a manually created viewpoint.");
        /// <summary>
        /// The ID tip states that groups and clashes share one numbering space within a test.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Number_Tip => GetLocalizedString("Group or clash ID (unique within this clash test; groups and clashes can't have identical IDs).");
        public static string ClashDetection_ResultPanel_Headers_Count_Tip => GetLocalizedString("Total number of clashes in the group.");
        /// <summary>
        /// The Clashing column means a count for groups and a status for single clashes. The group
        /// cell tip takes the active count as {0}. The clash tips cover clashing, approved
        /// (approver as {0}, time as {1}) and resolved.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Clashing_Tip => GetLocalizedString("For groups: total number of active clashes in the group. For clashes: clashing status (clashing, approved, or resolved).");
        public static string ClashDetection_ResultPanel_Headers_Clashing_Group_Tip => GetLocalizedString("{0} active clashes in this group.");
        public static string ClashDetection_ResultPanel_Headers_Clashing_ClashingSubclash_Tip => GetLocalizedString("Clashing.");
        public static string ClashDetection_ResultPanel_Headers_Clashing_ApprovedSubclash_Tip => GetLocalizedString("Approved by {0} at {1}.");
        public static string ClashDetection_ResultPanel_Headers_Clashing_ResolvedSubclash_Tip => GetLocalizedString("Resolved.");
        /// <summary>
        /// The New column also differs by row kind. The group tip takes the number of new clashes
        /// as {0}, and the clash tip has no placeholder.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_New_Tip => GetLocalizedString("For groups: total number of new clashes in the group. For clashes: shows whether this is a new clash (found during the last clash detection run).");
        public static string ClashDetection_ResultPanel_Headers_New_Group_Tip => GetLocalizedString("{0} new clashes in this group.");
        public static string ClashDetection_ResultPanel_Headers_New_Clash_Tip => GetLocalizedString("New clash (found during the last clash detection run).");
        /// <summary>
        /// The status cell tips cover group states: not reviewed, reviewed, approved (approver {0},
        /// time {1}), linked issue (issue ID {0}, issue status {1}) and linked to a deleted issue.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Status_Tip => GetLocalizedString("For groups: review status (if a group is not synced with the issue tracker), or ID and status of the linked issue (if a group is synced with the issue tracker). For clashes: shows whether the clash is approved.");
        public static string ClashDetection_ResultPanel_Headers_Status_NotReviewed_Tip => GetLocalizedString("This clash group is not reviewed yet.");
        public static string ClashDetection_ResultPanel_Headers_Status_Reviewed_Tip => GetLocalizedString("This clash group was reviewed. It will be sent to the issue tracker during the next sync with the issue tracker.");
        public static string ClashDetection_ResultPanel_Headers_Status_Approved_Tip => GetLocalizedString("This clash group was approved by {0} at {1}.");
        public static string ClashDetection_ResultPanel_Headers_Status_Issue_Tip => GetLocalizedString("This clash group is linked to issue ID {0}. The issue status is {1}.");
        public static string ClashDetection_ResultPanel_Headers_Status_DeletedIssue_Tip => GetLocalizedString("This clash group is linked to a deleted issue.");
        /// <summary>
        /// The context-menu tips explain what choosing each status does. The cell tips above
        /// describe the current state. The Approved tip says approved groups are never sent to the
        /// issue tracker.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Status_NotReviewed_ContextMenu_Tip => GetLocalizedString("Use this status for clash groups that are not reviewed yet.");
        public static string ClashDetection_ResultPanel_Headers_Status_Reviewed_ContextMenu_Tip => GetLocalizedString("Use this status for clash groups that will be sent to the issue tracker. Setting this status is not necessary, as you have the option to send unreviewed issues to the issue tracker as well.");
        public static string ClashDetection_ResultPanel_Headers_Status_Approved_ContextMenu_Tip => GetLocalizedString("Use this status to mark clash groups as non-issues. Approved groups are never sent to the issue tracker.");
        /// <summary>
        /// These are the subclash-level status texts. The approved tip takes approver and time like
        /// the group form. Clear and Approved have their own context-menu tips.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_Tip => GetLocalizedString("This clash was approved by {0} at {1}.");
        public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Clear_ContextMenu_Tip => GetLocalizedString("Clear the status of this clash.");
        public static string ClashDetection_ResultPanel_Headers_Status_Subclash_Approved_ContextMenu_Tip => GetLocalizedString("Use this status to mark clashes as unimportant. They won't be treated as active clashes even if they are still clashing.");
        /// <summary>
        /// These tips describe columns copied from the linked issue (stamp and priority). They pair
        /// with the assignee and deadline tips at the end of this region.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Stamp_Tip => GetLocalizedString("Stamp of the linked issue.");
        public static string ClashDetection_ResultPanel_Headers_Priority_Tip => GetLocalizedString("Priority of the linked issue.");
        /// <summary>
        /// The location tips share one pattern: the cell is shown only when that location kind is
        /// configured and the group or clash falls within one.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_Level_Tip => GetLocalizedString("Level of the group or clash. It is displayed if levels are configured and the group or clash is located at a specific level.");
        public static string ClashDetection_ResultPanel_Headers_Grid_Tip => GetLocalizedString("Grid of the group or clash. It is displayed if grids are configured and the group or clash is located near a specific grid intersection.");
        public static string ClashDetection_ResultPanel_Headers_Room_Tip => GetLocalizedString("Room of the group or clash. It is displayed if rooms are configured and the group or clash is located in a specific room.");
        public static string ClashDetection_ResultPanel_Headers_Area_Tip => GetLocalizedString("Area of the group or clash. It is displayed if areas are configured and the group or clash is located in a specific area.");
        public static string ClashDetection_ResultPanel_Headers_Zone_Tip => GetLocalizedString("Zone of the group or clash. It is displayed if zones are configured and the group or clash is located in a specific zone.");
        public static string ClashDetection_ResultPanel_Headers_Space_Tip => GetLocalizedString("Space of the group or clash. It is displayed if spaces are configured and the group or clash is located in a specific space.");
        /// <summary>
        /// Approved-by and approved-at apply to both groups and clashes. Found-at refers to the
        /// date a clash was first found.
        /// </summary>
        public static string ClashDetection_ResultPanel_Headers_ApprovedBy_Tip => GetLocalizedString("Person who approved the group or clash.");
        public static string ClashDetection_ResultPanel_Headers_ApprovedAt_Tip => GetLocalizedString("Date and time when the group or clash was approved.");
        public static string ClashDetection_ResultPanel_Headers_FoundAt_Tip => GetLocalizedString("Date when this clash was first found.");
        public static string ClashDetection_ResultPanel_Headers_Assignee_Tip => GetLocalizedString("Assignee of the linked issue.");
        public static string ClashDetection_ResultPanel_Headers_Deadline_Tip => GetLocalizedString("Deadline of the linked issue.");
        #endregion
        
        /// <summary>
        /// This uses ApprovedClashKey, the same argument as ClashDetection_ResultPanel_Approved, so
        /// both properties return identical text.
        /// </summary>
        public static string ClashDetection_ResultPanel_Ignored => GetLocalizedString(ApprovedClashKey);
        public static string ClashDetection_ResultPanel_Clashing => GetLocalizedString("Clashing");
        
        #region context menu
        /// <summary>
        /// These are the results panel context-menu labels and prompts. The rename and new-group
        /// captions are prompts for entering a name.
        /// </summary>
        public static string ClashDetection_ResultPanel_RenameCaption => GetLocalizedString("Please enter the name of the selected element");
        public static string ClashDetection_ResultPanel_CreateGroup => GetLocalizedString("Create group");
        public static string ClashDetection_ResultPanel_EnterGroupName => GetLocalizedString("Please enter the name of the new group");
        public static string ClashDetection_ResultPanel_NewEmptyGroup => GetLocalizedString("New empty group");
        public static string ClashDetection_ResultPanel_Group => GetLocalizedString("Group");
        public static string ClashDetection_ResultPanel_Ungroup => GetLocalizedString("Ungroup");
        public static string ClashDetection_ResultPanel_ArchiveTest => GetLocalizedString("Archive test");
        public static string ClashDetection_ResultPanel_ResetClashView => GetLocalizedString("Reset clash view");
        public static string ClashDetection_ResultPanel_ExportTest => GetLocalizedString("Export test");
        /// <summary>
        /// Regrouping is worded to affect only non-manual groups, matching the A/M group marker
        /// described above.
        /// </summary>
        public static string ClashDetection_ResultPanel_RegroupNonmanualClashGroups => GetLocalizedString("Regroup non-manual clash groups");
        public static string ClashDetection_ResultPanel_ImportSettingsFromAnotherTest => GetLocalizedString("Import settings from another test");
        public static string ClashDetection_ResultPanel_RelinquishTest => GetLocalizedString("Relinquish test");
        public static string ClashDetection_ResultPanel_DiscardUnsyncedChanges => GetLocalizedString("Discard unsynced changes");
        public static string ClashDetection_ResultPanel_ForceRelinquishTest => GetLocalizedString("Force relinquish test");
        /// <summary>
        /// {0} is the test name, shown inside escaped quotes. The prompt has no closing question
        /// mark.
        /// </summary>
        public static string ClashDetection_ResultPanel_WantToArchiveClashTest => GetLocalizedString("Do you really want to archive the clash tests \"{0}\"");
        /// <summary>
        /// This message refuses changes to clashes that are linked to an issue.
        /// </summary>
        public static string ClashDetection_ResultPanel_CantChangeClashWithIssue => GetLocalizedString("It's not possible to change clashes that are linked to the issue");
        /// <summary>
        /// This question goes with the two answer labels that follow it. "All selected" covers
        /// every selected clash, and "Visible selected" covers only those currently shown.
        /// </summary>
        public static string ClashDetection_ResultPanel_WarningActionWithVisibleOrAllClashes => GetLocalizedString("Do you wish to apply this action only to the selected clashes that are visible or to all selected clashes?");
        public static string ClashDetection_ResultPanel_WarningAnsw_AllSelected => GetLocalizedString("All selected");
        public static string ClashDetection_ResultPanel_WarningAnsw_VisibleSelected => GetLocalizedString("Visible selected");
        #endregion
        /// <summary>
        /// These are a caption for relinquishing tests and a progress text for the relinquish step
        /// in progress.
        /// </summary>
        public static string ClashDetection_RelinquishTests => GetLocalizedString("Clash tests relinquish.");
        public static string ClashDetection_Relinquish => GetLocalizedString("Relinquishing...");

        /// <summary>
        /// These explain check-out state in three cases: a test not yet synced to the cloud, a test
        /// opened in view mode that must be checked out before editing, and a test the user has no
        /// rights to edit.
        /// </summary>
        public static string ClashDetection_ResultsPanel_Checkout_NewClashTest => GetLocalizedString("This is a new clash test and it has not been synced to the cloud yet.");
        public static string ClashDetection_ResultsPanel_Checkout_NotBlockedHasRights => GetLocalizedString("Clash test is opened in a view mode, to edit you have to check out it first.");
        public static string ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights => GetLocalizedString("You don't have enough access rights to edit this clash test.");
    }
}
