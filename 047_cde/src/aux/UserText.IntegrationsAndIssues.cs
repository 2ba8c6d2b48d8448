/*
 * Supplies user-facing text for the Procore, BIM 360, Asite and Sharepoint integrations and for
 * issues, chat, viewpoints, presets and stamps, as read-only static string properties. Each getter
 * passes one argument to GetLocalizedString and returns the result. No field stores that result,
 * so the call runs again on every read. Arguments are of three kinds: English sentences, dotted
 * identifiers such as "Integrations.Procore.Title", and a few named constants. Texts that contain
 * {0}-style placeholders are composite format strings: string.Format must fill them before
 * display, or the braces appear literally.
 */
using System;
using System.Linq;

namespace aux
{
    public static partial class UserText
    {
        public static string ConnectToProcore { get { return GetLocalizedString("Connect to Procore"); } }
        public static string SelectProcoreOrganization { get { return GetLocalizedString("Select organization"); } }
        public static string SelectProcoreProject { get { return GetLocalizedString("Select project"); } }
        /// <summary>
        /// The {0} placeholder receives the account shown after "Procore account". The escaped
        /// quotes write literal double quotes around the dialog name. Any translated text must keep
        /// {0}, or string.Format has nowhere to put the account and it silently disappears from the
        /// message.
        /// </summary>
        public static string NoProcoreOrganizationsWarning { get { return GetLocalizedString("You don't have any valid Procore organization for your Procore account {0}. You can change Procore login details in the \"Account Settings\" dialog of Evvirel."); } } 
        /// <summary>
        /// This warning has no placeholder, unlike the organization warning above it, so it reads
        /// the same whatever account is active.
        /// </summary>
        public static string NoProcoreProjectWarning { get { return GetLocalizedString("You don't have any Procore projects to connect"); } }

        public static string FailedProcoreOrganizationLoading { get { return GetLocalizedString("Failed to load Procore organizations"); } }
        public static string FailedProcoreProjectLoading { get { return GetLocalizedString("Failed to load Procore projects"); } }
        /// <summary>
        /// There is one placeholder for the failure detail. Traced with the English text returned
        /// unchanged, string.Format(text, "timeout") gives "Failed to connect project to Procore:
        /// timeout". Passing no argument throws a FormatException, because {0} has nothing to
        /// index.
        /// </summary>
        public static string FailedToConnectProcoreProjectFormat { get { return GetLocalizedString("Failed to connect project to Procore: {0}"); } }
        public static string FailedToDisconnectProcoreProject { get { return GetLocalizedString("Failed to disconnect project from Procore"); } }
        public static string FailedToEditProcoreModules { get { return GetLocalizedString("Failed to edit Procore modules"); } }
        /// <summary>
        /// These five getters differ only in the identifier segments after "Procore" ("Disconnect"
        /// versus "DisableFeature", then "Full", "Docs" or "RFI"). The identifier does not reveal
        /// the displayed wording or whether it takes placeholders. Choosing the wrong property
        /// shows the confirmation for a different disconnect case.
        /// </summary>
        public static string DisableProcoreIntegrationFullyWarning { get { return GetLocalizedString("Integrations.Procore.Disconnect.Full.Confirmation"); } }
        public static string DisableProcoreCDEOnlyWarning { get { return GetLocalizedString("Integrations.Procore.Disconnect.Docs.Confirmation"); } }
        public static string DisableProcoreRFIOnlyWarning { get { return GetLocalizedString("Integrations.Procore.Disconnect.RFI.Confirmation"); } }
        public static string DisableProcoreCDECheckWarning { get { return GetLocalizedString("Integrations.Procore.DisableFeature.Docs.Confirmation"); } }
        public static string DisableProcoreRFICheckWarning { get { return GetLocalizedString("Integrations.Procore.DisableFeature.RFI.Confirmation"); } }
        /// <summary>
        /// The two module labels are plain English. ProcoreCDEModule returns the documents wording
        /// rather than the letters in its name, so the property name does not match what the user
        /// sees.
        /// </summary>
        public static string ProcoreRFIModule { get { return GetLocalizedString("RFI"); } }
        public static string ProcoreCDEModule { get { return GetLocalizedString("Access to project documents"); } }
        /// <summary>
        /// The argument is a named constant rather than a literal. The constant's value decides
        /// what is looked up, so editing that constant changes this getter's result with no edit on
        /// this line.
        /// </summary>
        public static string DetachFromProcoreWarning { get { return GetLocalizedString(DetachFromProcoreWarningKey); } }
        /// <summary>
        /// This is the multi-issue counterpart, with its own constant, so the single and multiple
        /// warnings can be worded separately.
        /// </summary>
        public static string DetachFromProcoreWarningMultiple { get { return GetLocalizedString(DetachFromProcoreWarningKeyMultiple); } }

        public static string Elevate { get { return GetLocalizedString("Elevate"); } }
        public static string ElevateAllToSingleRFI { get { return GetLocalizedString("Elevate all to a single RFI"); } }
        public static string ElevateIssueToProcoreRFI { get { return GetLocalizedString("Elevate to RFI"); } }
        /// <summary>
        /// The singular and plural detach actions are separate properties with separate English
        /// texts. The caller must choose one by how many issues are involved, because no count is
        /// passed here.
        /// </summary>
        public static string DetachIssueFromProcore { get { return GetLocalizedString("Detach from Procore"); } }
        public static string DetachMultipleIssuesFromProcore { get { return GetLocalizedString("Detach elevated issues from Procore"); } }
        /// <summary>
        /// The cancel labels pair with the Elevate and Detach actions above. Neither takes a
        /// placeholder.
        /// </summary>
        public static string CancelElevate { get { return GetLocalizedString("Cancel elevate"); } }
        public static string CancelDetach { get { return GetLocalizedString("Cancel detach"); } }
        /// <summary>
        /// "Not Elevated" and "Elevated to RFI" are fixed labels with no argument, so no RFI number
        /// or name can be put into them through formatting.
        /// </summary>
        public static string NotElevated { get { return GetLocalizedString("Not Elevated"); } }
        public static string ElevatedToRFI { get { return GetLocalizedString("Elevated to RFI"); } }

        public static string ElevateAll { get { return GetLocalizedString("Elevate all"); } }
        public static string DetachAll { get { return GetLocalizedString("Detach all"); } }
        /// <summary>
        /// The LEGACY_ getters work exactly like the others. Two of these texts end mid-phrase
        /// ("Released by", "Elevated to"), so on their own they read as prefixes to whatever is
        /// shown after them.
        /// </summary>
        public static string LEGACY_ProcoreReadyForReviewStatus { get { return GetLocalizedString("Ready for Review"); } }
        public static string LEGACY_ProcoreReleasedStatus { get { return GetLocalizedString("Released by"); } }
        public static string LEGACY_ProcoreElevatedStatus { get { return GetLocalizedString("Elevated to"); } }
        public static string ProcoreAcceptedStatus { get { return GetLocalizedString("Accepted reply"); } }
        /// <summary>
        /// The description comes from a named constant, as do the Forge and Sharepoint descriptions
        /// further down, so the text depends on that constant's value and not on a literal here.
        /// </summary>
        public static string ProcoreDescription { get { return GetLocalizedString(ProcoreDescriptionKey); } }
        public static string ProcoreDraftRFI { get { return GetLocalizedString("Draft RFI"); } }
        public static string ProcoreTitle { get { return GetLocalizedString("Integrations.Procore.Title"); } }


        /// <summary>
        /// The # is literal and only {0} is replaced. For example, string.Format(text, 12) yields
        /// "Getting info for file #12...".
        /// </summary>
        public static string GettingFileInfoMsg { get { return GetLocalizedString("Getting info for file #{0}..."); } }


        /// <summary>
        /// This takes the project name in {0}, while ConnectToForge on the next line has no
        /// placeholder. With "Tower A", string.Format gives "Connect Tower A to BIM 360".
        /// </summary>
        public static string ConnectProjectToForge { get { return GetLocalizedString("Connect {0} to BIM 360"); } }
        public static string ConnectToForge { get { return GetLocalizedString("Connect to BIM 360"); } }
        public static string SelectForgeHub { get { return GetLocalizedString("Select hub"); } }
        /// <summary>
        /// This passes the same literal, "Select project", as SelectProcoreProject. The two
        /// therefore return identical strings, and changing one literal would make them diverge.
        /// </summary>
        public static string SelectForgeProject { get { return GetLocalizedString("Select project"); } }
        public static string FailedForgeHubLoading { get { return GetLocalizedString("Failed to load BIM 360 hubs"); } }
        public static string FailedForgeProjectLoading { get { return GetLocalizedString("Failed to load BIM 360 projects"); } }
        public static string FailedToConnectForgeProject { get { return GetLocalizedString("Failed to connect project to BIM 360"); } }
        public static string FailedToDisconnectForgeProject { get { return GetLocalizedString("Failed to disconnect project from BIM 360"); } }
        /// <summary>
        /// The structure mirrors the Procore organization warning: {0} takes the account, and
        /// escaped quotes surround the dialog name. A translation must keep {0} for the account to
        /// appear.
        /// </summary>
        public static string NoForgeHubsWarning { get { return GetLocalizedString("You don't have any valid BIM 360 hub for your BIM 360 account {0}. You can change BIM 360 login details in the \"Account Settings\" dialog of Evvirel."); } } 
        public static string NoForgeProjectWarning { get { return GetLocalizedString("You don't have any BIM 360 projects to connect"); } }
        /// <summary>
        /// The description comes from a named constant; the title and disconnect confirmation below
        /// use dotted identifiers. So none of the displayed wording for these three is readable on
        /// these lines.
        /// </summary>
        public static string ForgeDescription { get { return GetLocalizedString(ForgeDescriptionKey); } }
        public static string ForgeTitle { get { return GetLocalizedString("Integrations.BIM360.Title"); } }
        public static string DisconnectForgeIntegrationWarning { get { return GetLocalizedString("Integrations.BIM360.Disconnect.Confirmation"); } }
        /// <summary>
        /// The \n splits the text into two lines when it is rendered as plain text. The second
        /// sentence explains that subfolder search returns files only.
        /// </summary>
        public static string ForgeSearchDescription { get { return GetLocalizedString("The search is performed by a part of a file or folder name.\nThe search in subfolders returns only files but no folders (due to BIM 360 limitations)."); } }
        

        /// <summary>
        /// Every getter in this group passes a dotted identifier, so the visible wording and any
        /// placeholders are decided by the resolved text, not by these lines.
        /// </summary>
        public static string AsiteTitle { get { return GetLocalizedString("Integrations.Asite.Title"); } }
        public static string AsiteDescription { get { return GetLocalizedString("Integrations.Asite.Description"); } }
        public static string AsiteConfirmLogout { get { return GetLocalizedString("Integrations.Asite.ConfirmLogout"); } }
        public static string Asite_FailedToLoadRegions { get { return GetLocalizedString("Integrations.Asite.FailedToLoadRegions"); } }
        public static string Asite_SelectRegion { get { return GetLocalizedString("Integrations.Asite.SelectRegion"); } }
        public static string Asite_DisconnectProjectConfirm { get { return GetLocalizedString("Integrations.Asite.DisconnectProjectConfirm"); } }
        public static string Asite_FailedToDisconnectProject { get { return GetLocalizedString("Integrations.Asite.FailedToDisconnectProject"); } }
        public static string Asite_FailedToLoadProjects { get { return GetLocalizedString("Integrations.Asite.FailedToLoadProjects"); } }
        /// <summary>
        /// The "Format" suffix on this property and on Asite_ConnectProjectFormat below suggests
        /// composite formatting. The identifier itself shows no placeholder count, so check the
        /// resolved text before choosing arguments for string.Format.
        /// </summary>
        public static string Asite_NoProjectsAvailableInFormat { get { return GetLocalizedString("Integrations.Asite.NoProjectsAvailableFormat"); } }
        public static string Asite_SelectProject { get { return GetLocalizedString("Integrations.Asite.SelectProject"); } }
        public static string Asite_FailedToConnectProject { get { return GetLocalizedString("Integrations.Asite.FailedToConnectProject"); } }
        public static string Asite_ConnectProjectFormat { get { return GetLocalizedString("Integrations.Asite.ConnectProjectFormat"); } }

        public static string SharepointDescription { get { return GetLocalizedString(SharepointDescriptionKey); } }
        public static string SharepointTitle { get { return GetLocalizedString("Integrations.Sharepoint.Title"); } }
        /// <summary>
        /// {0} is filled with the site name. With "Projects" the English text reads: Are you sure
        /// you want to log out from Projects site in Sharepoint?
        /// </summary>
        public static string AreYouSureYouWantToLogOutFromSharepointSiteFormat { get { return GetLocalizedString("Are you sure you want to log out from {0} site in Sharepoint?"); } }

        /// <summary>
        /// The text contains no placeholder. If it is passed to string.Format with arguments, they
        /// are ignored and the output stays this fixed sentence.
        /// </summary>
        public static string EnteredValueMustMatchSharepointHostNameFormat { get { return GetLocalizedString("Entered text doesn't match the required format for Sharepoint host name"); } }
        /// <summary>
        /// {0} sits inside escaped quotes, so the host name appears quoted. For example,
        /// "site.example" gives: Failed to log in using provided host name "site.example". Please
        /// check that the host name is correct and try again.
        /// </summary>
        public static string FailedToLogInUsingProvidedHostNameFormat { get { return GetLocalizedString("Failed to log in using provided host name \"{0}\". Please check that the host name is correct and try again"); } }
        public static string AlreadyLoggedInWithHostNameFormat { get { return GetLocalizedString("You are already logged in using provided host name \"{0}\"."); } }

        /// <summary>
        /// This takes the project name in {0}, like the BIM 360 counterpart. ConnectToSharepoint
        /// below returns the generic "Connect project" with no argument.
        /// </summary>
        public static string ConnectProjectToSharepoint { get { return GetLocalizedString("Connect {0} to Sharepoint"); } }
        public static string FailedSharepointSitesLoading { get { return GetLocalizedString("Failed to load Sharepoint sites"); } }
        public static string SharepointSiteName { get { return GetLocalizedString("Site name"); } }
        public static string FailedToDisconnectSharepointProject { get { return GetLocalizedString("Failed to disconnect project from Sharepoint"); } }
        public static string DisconnectSharepointIntegrationWarning { get { return GetLocalizedString("Integrations.Sharepoint.Disconnect.Confirmation"); } }

        /// <summary>
        /// This prompt is a dotted identifier, while its neighbours in this group are English
        /// sentences, so its wording is not visible here.
        /// </summary>
        public static string SelectSharepointLibrariesToConnect { get { return GetLocalizedString("Integrations.Sharepoint.SelectLibrariesToConnect"); } }
        public static string ConnectToSharepoint { get { return GetLocalizedString("Connect project"); } }
        public static string ConnectingProject { get { return GetLocalizedString("Connecting project..."); } }
        public static string ConnectingProjectToSharepointFailed { get { return GetLocalizedString("Failed to connect project to Sharepoint."); } }
        /// <summary>
        /// The texts come in pairs: a progress message ending in "..." and a failure message ending
        /// in a period, first for applying changes and then for loading libraries. None of them
        /// takes arguments.
        /// </summary>
        public static string ApplyingChanges { get { return GetLocalizedString("Applying changes..."); } }
        public static string ApplyingChangesFailed { get { return GetLocalizedString("Failed to apply changes."); } }
        public static string LoadingLibraries { get { return GetLocalizedString("Loading the list of libraries..."); } }
        public static string LoadingLibrariesFailed { get { return GetLocalizedString("Failed to retrieve the list of libraries."); } }

        /// <summary>
        /// The text has two sentences split by \n. Unlike the BIM 360 search text, it says
        /// subfolder search matches by the beginning of a name.
        /// </summary>
        public static string SharepointSearchDescription { get { return GetLocalizedString("The search in the current folder is performed by a part of a file or folder name.\nThe search in subfolders is performed by the beginning of a file or folder name (due to Sharepoint limitations)."); } }

        /// <summary>
        /// {0} receives what is being exported. With "Report.pdf" the English text becomes
        /// "Exporting Report.pdf".
        /// </summary>
        public static string Exporting { get { return GetLocalizedString("Exporting {0}"); } }
        
        /// <summary>
        /// The text is lowercase with a trailing ellipsis, unlike most labels here, so it reads as
        /// a fragment rather than a sentence.
        /// </summary>
        public static string Loading { get { return GetLocalizedString("loading..."); } }
        public static string LoadingViewPoints { get { return GetLocalizedString("Loading Viewpoints. Please wait..."); } }
        public static string YouDontHaveAnyProjects { get { return GetLocalizedString("You don't have any projects"); } }
        public static string YouDontHaveAnyInvitations { get { return GetLocalizedString("You don't have any invitations"); } }
        /// <summary>
        /// Each of these six "doesn't contain any" messages takes the project name in {0}, wrapped
        /// in single quotes. For example, "Tower A" gives: The project 'Tower A' doesn't contain
        /// any sheets.
        /// </summary>
        public static string YouDontHaveAnySheets { get { return GetLocalizedString("The project '{0}' doesn't contain any sheets"); } }
        public static string YouDontHaveAnyScreenshots { get { return GetLocalizedString("The project '{0}' doesn't contain any screenshots"); } }
        public static string YouDontHaveAnyDocuments { get { return GetLocalizedString("The project '{0}' doesn't contain any documents"); } }
        public static string YouDontHaveAnyAttachments { get { return GetLocalizedString("The project '{0}' doesn't contain any attachments"); } }
        public static string YouDontHaveAnyViewPoints { get { return GetLocalizedString("The project '{0}' doesn't contain any viewpoints"); } }
        public static string YouDontHaveAnyRevisions { get { return GetLocalizedString("The project '{0}' doesn't contain any versions"); } }
        
        public static string NoMatchesFound { get { return GetLocalizedString("No matches found"); } }
        /// <summary>
        /// These two empty-result messages take no arguments and describe filters and 3D proximity,
        /// not a project name.
        /// </summary>
        public static string NoMatchesFoundForSheets { get { return GetLocalizedString("There are no sheets that match selected filters."); } }        
        public static string NoSheetsIn3Dproximity { get { return GetLocalizedString("There are no sheets in proximity to your 3D position."); } }
        
        /// <summary>
        /// There are two positional placeholders: {0} is the first number and {1} the second. With
        /// 3 and 10, NumberOf gives "3 of 10" and NumberOfFilteredItems gives "3 of 10 (filtered)".
        /// Swapping the arguments swaps the numbers.
        /// </summary>
        public static string NumberOf { get { return GetLocalizedString("{0} of {1}"); } }
        public static string NumberOfFilteredItems { get { return GetLocalizedString("{0} of {1} (filtered)"); } }
        public static string YouDontSelectAnyScreenshot { get { return GetLocalizedString("You don't select any screenshot"); } }
        public static string YouDontSelectAnyAttachment { get { return GetLocalizedString("You don't select any attachment"); } }
        /// <summary>
        /// {0} takes the count of elements and {1} a result value. With 4 and "Denied" the text
        /// reads: Unable to delete 4 elements! Result: Denied.
        /// </summary>
        public static string ErrorWhileBatchDeleting { get { return GetLocalizedString("Unable to delete {0} elements! Result: {1}"); } }
        public static string NewIssue { get { return GetLocalizedString("New issue"); } }
        public static string NewStamp { get { return GetLocalizedString("New stamp"); } }
        public static string SelectTheModelToUseTheLevelsFrom { get { return GetLocalizedString("Select the model to use the levels from"); } }
        /// <summary>
        /// {0} is the count and {1} the folder name, shown in escaped double quotes. For example, 5
        /// and "Levels" give: 5 viewpoints will be created and put into Viewpoints "Levels" folder.
        /// The replacement warning follows.
        /// </summary>
        public static string ViewpointsWillBeCreated { get { return GetLocalizedString("{0} viewpoints will be created and put into Viewpoints \"{1}\" folder. Existing viewpoints with the same name will be replaced."); } }

        public static string DefaultFolderTitle { get { return GetLocalizedString("Folder"); } }
        public static string DefaultViewpointTitle { get { return GetLocalizedString("Viewpoint"); } }
        /// <summary>
        /// These error texts all start with "ERROR:". The single-viewpoint forms quote a name in
        /// {0}. ErrorWhileDeletingViepoints instead takes a count, which is shown unquoted.
        /// </summary>
        public static string ErrorWhileAddingViepoint { get { return GetLocalizedString("ERROR: Can't add viewpoint '{0}'."); } }
        public static string ErrorWhileDeletingViepoint { get { return GetLocalizedString("ERROR: Can't delete viewpoint '{0}'."); } }
        public static string ErrorWhileDeletingViepoints { get { return GetLocalizedString("ERROR: Can't delete {0} viewpoints."); } }
        public static string ErrorWhileChangingViepoint { get { return GetLocalizedString("ERROR: Can't change viewpoint '{0}'."); } }
        public static string ErrorWhileSettingHomeViepoint { get { return GetLocalizedString("ERROR: Can't set home viewpoint '{0}'."); } }

        public static string ViewPointSaved { get { return GetLocalizedString("Viewpoint saved as \"{0}\""); } }
        
        /// <summary>
        /// These four fragments start lowercase and have no subject, so they read as a predicate
        /// following a participant's name shown before them.
        /// </summary>
        public static string RequestingControl { get { return GetLocalizedString("requesting control"); } }
        public static string IsOnline { get { return GetLocalizedString("is online"); } }
        public static string StartedNewSession { get { return GetLocalizedString("started new session"); } }
        public static string QuitTheSession { get { return GetLocalizedString("quit the session"); } }
    
        public static string PresetName { get { return GetLocalizedString("Preset name"); } }
        public static string SaveFilter { get { return GetLocalizedString("Save filter"); } }
        public static string SaveAsNewPreset { get { return GetLocalizedString("Save as new preset"); } }
        public static string UpdateExistingPreset { get { return GetLocalizedString("Update existing preset"); } }
        /// <summary>
        /// These are property labels with no arguments. LinkToProcore here is a label, separate
        /// from the connect and elevate actions above.
        /// </summary>
        public static string CDEAttachments { get { return GetLocalizedString("CDE attachments"); } }
        public static string PinVisibility { get { return GetLocalizedString("Pin visibility"); } }
        public static string LinkToProcore { get { return GetLocalizedString("Link to Procore"); } }
        public static string StampScale { get { return GetLocalizedString("Stamp scale"); } }
        public static string StampAbbreviation { get { return GetLocalizedString("Stamp abbreviation"); } }
        public static string StampColor { get { return GetLocalizedString("Stamp color"); } }
        public static string InternalProperties { get { return GetLocalizedString("Internal properties"); } }
        public static string Parent3DScene { get { return GetLocalizedString("Parent 3D scene"); } }
        public static string ClashParameters { get { return GetLocalizedString("Clash parameters"); } }

        public static string Sheet { get { return GetLocalizedString("Sheet"); } }
        public static string SectionCut { get { return GetLocalizedString("Section cut"); } }
        public static string SectionBox { get { return GetLocalizedString("Section box"); } }
        public static string NewSectionBox { get { return GetLocalizedString("New section box"); } }
        public static string ObjectSelection { get { return GetLocalizedString("Object selection"); } }
        public static string Snapshot { get { return GetLocalizedString("Snapshot"); } }
        public static string CameraPosition { get { return GetLocalizedString("Camera position"); } }
        public static string Markup { get { return GetLocalizedString("Markup"); } }
        public static string Privacy { get { return GetLocalizedString("Privacy"); } }
        public static string Header { get { return GetLocalizedString("Header"); } }
        public static string Lines { get { return GetLocalizedString("Lines"); } }
        public static string Deadline { get { return GetLocalizedString("Deadline"); } }
        public static string Priority { get { return GetLocalizedString("Priority"); } }
        public static string Status { get { return GetLocalizedString("Status"); } }
        public static string Tags { get { return GetLocalizedString("Tags"); } }
        public static string Visibility { get { return GetLocalizedString("Visibility"); } }
        public static string Assignee { get { return GetLocalizedString("Assignee"); } }
        public static string Reporter { get { return GetLocalizedString("Reporter"); } }
        public static string Watchers { get { return GetLocalizedString("Watchers"); } }
        public static string IAmWatchingThis { get { return GetLocalizedString("I am watching this"); } }
        /// <summary>
        /// The argument is the named constant AbbreviationCapital rather than a literal, so this
        /// label follows that constant's value.
        /// </summary>
        public static string Abbreviation { get { return GetLocalizedString(AbbreviationCapital); } }
        public static string Color { get { return GetLocalizedString("Color"); } }
        /// <summary>
        /// Singular and plural forms are separate properties, each ending in a colon. The caller
        /// picks by count, and the names being listed are appended after the colon rather than
        /// formatted in.
        /// </summary>
        public static string AddedWatcher { get { return GetLocalizedString("Added watcher:"); } }
        public static string AddedWatchers { get { return GetLocalizedString("Added watchers:"); } }
        public static string AddedTag { get { return GetLocalizedString("Added tag:"); } }
        public static string AddedTags { get { return GetLocalizedString("Added tags:"); } }

        public static string RemovedTag { get { return GetLocalizedString("Removed tag:"); } }
        public static string RemovedTags { get { return GetLocalizedString("Removed tags:"); } }
        /// <summary>
        /// {0} is the number of tags. The three \n breaks make three lines: the removal notice, the
        /// effect on issues, and the merge suggestion.
        /// </summary>
        public static string RemoveTagsConfirm { get { return GetLocalizedString("You are about to remove {0} tags from the project.\nThey will also be removed from all issues that reference these tags.\nIf these tags are duplicates of the same tag, you can merge them with that tag instead of removing them."); } }
        /// <summary>
        /// {0} appears twice, and a single argument fills both places. With "urgent", the first and
        /// third lines each mention "urgent".
        /// </summary>
        public static string RemoveTagConfirm { get { return GetLocalizedString("You are about to remove the tag {0} from the project.\nIt will also be removed from all issues that reference this tag.\nIf {0} is a duplicate, you can merge it with any existing tag instead of removing it."); } }
        public static string NoTagsInProject { get { return GetLocalizedString("Currently there are no tags in the project."); } }
        public static string NoTagsInProjectInputToCreate { get { return GetLocalizedString("Currently there are no tags in the project. Type tag name in the search bar to create it."); } }
        /// <summary>
        /// In these "from {0} to {1}" texts, {0} is the old value and {1} the new one. For example,
        /// "Open" and "Closed" give "Changed status from Open to Closed". Reversing the arguments
        /// reverses the reported change.
        /// </summary>
        public static string ChangedStampAbbreviationFromTo { get { return GetLocalizedString("Changed abbreviation from {0} to {1}"); } }
        public static string ChangedStampColorFromTo { get { return GetLocalizedString("Changed color from {0} to {1}"); } }
        public static string ChangedStatusFromTo { get { return GetLocalizedString("Changed status from {0} to {1}"); } }
        public static string ChangedPriorityFromTo { get { return GetLocalizedString("Changed priority from {0} to {1}"); } }
        public static string ChangedTitle { get { return GetLocalizedString("Changed title"); } }
        /// <summary>
        /// The "to {0}" forms take only the new value, so no previous assignee, reporter or
        /// visibility appears in the text.
        /// </summary>
        public static string ChangedAssigneeTo { get { return GetLocalizedString("Changed assignee to {0}"); } }
        public static string ChangedReporterTo { get { return GetLocalizedString("Changed reporter to {0}"); } }
        public static string ChangedDeadlineFromTo { get { return GetLocalizedString("Changed deadline from {0} to {1}"); } }
        public static string ChangedVisibilityTo { get { return GetLocalizedString("Changed visibility to {0}"); } }
        public static string Public { get { return GetLocalizedString("Public"); } }
        public static string Private { get { return GetLocalizedString("Private"); } }
        public static string StartWatchingThisIssue { get { return GetLocalizedString("Started watching this issue"); } }
        public static string QuitWatchingThisIssue { get { return GetLocalizedString("Quit watching this issue"); } }
        public static string ViaClashSync { get { return GetLocalizedString("via clash sync"); } }
        /// <summary>
        /// The argument is the named constant NoneLocaleKey rather than a literal.
        /// </summary>
        public static string None { get { return GetLocalizedString(NoneLocaleKey); } }
        public static string RemovedFromWatchers { get { return GetLocalizedString("Removed from watchers:"); } }
        /// <summary>
        /// These change-log labels, from "Pending" through "Changed phase", take no arguments. They
        /// name what changed, never the values.
        /// </summary>
        public static string Pending { get { return GetLocalizedString("Pending"); } }
        public static string ChangedClashes { get { return GetLocalizedString("Changed clashes"); } }
        public static string ChangedVisibility { get { return GetLocalizedString("Changed visibility"); } }
        public static string ChangedSnapshot { get { return GetLocalizedString("Changed snapshot"); } }
        public static string ChangedSheet { get { return GetLocalizedString("Changed sheet"); } }
        public static string ChangedCamera { get { return GetLocalizedString("Changed camera"); } }
        public static string ChangedObjectsColors { get { return GetLocalizedString("Changed objects colors"); } }
        public static string ChangedSection { get { return GetLocalizedString("Changed section"); } }
        public static string ChangedSelection { get { return GetLocalizedString("Changed selection"); } }
        public static string ChangedPhase { get { return GetLocalizedString("Changed phase"); } }
        /// <summary>
        /// This and the Chat_ getters below pass "IT.Chat" dotted identifiers, so their wording is
        /// not readable here. ChangedDefaultSheet uses this form, while its neighbours use English
        /// text.
        /// </summary>
        public static string ChangedDefaultSheet { get { return GetLocalizedString("IT.Chat.Diff.ChangedDefaultSheet"); } }
        public static string Chat_PinMessage { get { return GetLocalizedString("IT.Chat.PinMessage"); } }
        public static string Chat_UnpinMessage { get { return GetLocalizedString("IT.Chat.UnpinMessage"); } }
        public static string Chat_PinnedMessages { get { return GetLocalizedString("IT.Chat.PinnedMessages"); } }

        public static string Chat_Pinned { get { return GetLocalizedString("IT.Chat.Pinned"); } }

        public static string Chat_AttachImages { get { return GetLocalizedString("IT.Chat.AttachImages"); } }
        public static string ThereAreNoIssues { get { return GetLocalizedString("There are no issues"); } }
        public static string Issues { get { return GetLocalizedString("Issues"); } }
        public static string Clashes { get { return GetLocalizedString("Clashes"); } }
        public static string ClashNumber { get { return GetLocalizedString("Clash number"); } }
        public static string SelectedIssues { get { return GetLocalizedString("Selected Issues"); } }
        /// <summary>
        /// xIssues has one placeholder. xyIssues has two, with {1} in parentheses: 12 and 5 give
        /// "12 (5) Issues".
        /// </summary>
        public static string xIssues { get { return GetLocalizedString("{0} Issues"); } }
        public static string xyIssues { get { return GetLocalizedString("{0} ({1}) Issues"); } }
        public static string SelectedOf { get { return GetLocalizedString("Selected {0} of {1}"); } }
        /// <summary>
        /// There are three placeholders: total, scenes and models. For example, 7, 3 and 4 give "7
        /// Items: 3 scenes and 4 models". The format does not check that the parts add up to the
        /// total.
        /// </summary>
        public static string XitemsScenesModels { get { return GetLocalizedString("{0} Items: {1} scenes and {2} models"); } }
        /// <summary>
        /// There are four placeholders: selected, total, scenes and models. With 2, 7, 1 and 1 the
        /// result is "Selected 2 of 7: 1 scenes and 1 models". The plural nouns are fixed text and
        /// do not change with the numbers.
        /// </summary>
        public static string SelectedOfScenesModels { get { return GetLocalizedString("Selected {0} of {1}: {2} scenes and {3} models"); } }
        /// <summary>
        /// The "(s)" suffix lets one text serve any count, so the caller formats only the number: 3
        /// gives "Delete 3 issue(s)?". DeleteIssue has no placeholder.
        /// </summary>
        public static string DeleteIssues { get { return GetLocalizedString("Delete {0} issue(s)?"); } }
        public static string DeleteIssue { get { return GetLocalizedString("Delete issue"); } }
        /// <summary>
        /// {0} is the number of issues. The fixed sentence after it warns that larger selections
        /// take longer.
        /// </summary>
        public static string MetatagIssues { get { return GetLocalizedString("Do you wish to calculate location metadata for {0} issue(s)? The more issues are selected the longer it will take."); } }
        public static string WillLoad3D { get { return GetLocalizedString("3D scene will be loaded."); } }
        public static string MetatagIssuesOnlyOn3d { get { return GetLocalizedString("Issue location tagging is only possible on projects with 3D"); } }
        /// <summary>
        /// This and the two ShowMore and ShowLess getters are dotted "IssueTracker" identifiers.
        /// The identifier does not show whether this one needs a placeholder.
        /// </summary>
        public static string IssuesColonX { get { return GetLocalizedString("IssueTracker.IssuesColonX");} }
        public static string ShowMore { get { return GetLocalizedString("IssueTracker.Info.ShowMore"); } }
        public static string ShowLess { get { return GetLocalizedString("IssueTracker.Info.ShowLess"); } }

        public static string DeleteDocuments { get { return GetLocalizedString("Delete {0} document(s)?"); } }

        public static string DeletePreset { get { return GetLocalizedString("Do you want to delete this preset?"); } }
        public static string Followers { get { return GetLocalizedString("{0} Followers"); } }
        /// <summary>
        /// The # is literal before {0}, so 8 gives: Sheets where issue #8 can be seen.
        /// </summary>
        public static string SheetsWhereIssueCanBeSeen { get { return GetLocalizedString("Sheets where issue #{0} can be seen"); } }
        
        public static string MessageOffline { get { return GetLocalizedString("Will be delivered when online"); } }
        public static string MessageDelivering { get { return GetLocalizedString("Delivering..."); } }
        public static string MessageNoScreenshot { get { return GetLocalizedString("Selected issue doesn't have a screenshot"); } }
        /// <summary>
        /// {0} is the issue title, shown in single quotes: "Crack" gives "Issue 'Crack' created".
        /// </summary>
        public static string IssueXCreated { get { return GetLocalizedString("Issue '{0}' created"); } }
        public static string MarkupCreated { get { return GetLocalizedString("Markup created"); } }
        public static string MarkupChanged { get { return GetLocalizedString("Markup changed"); } }
        public static string MarkupUntoTip { get { return GetLocalizedString("Use Undo to access previous markup or background image"); } }
        public static string ShowMarkupScreenshot { get { return GetLocalizedString("Show markup screenshot"); } }

        public static string CustomFilter { get { return GetLocalizedString("Custom Filter"); } }

        /// <summary>
        /// {0} is the preset name. The following line ends with a colon, so the filters that failed
        /// are listed after it rather than formatted in.
        /// </summary>
        public static string PresetIsBroken { get { return GetLocalizedString("Preset {0} is broken"); } }
        public static string CantApplyBrokenPreset { get { return GetLocalizedString("The following filters can't be applied to this project:"); } }
        /// <summary>
        /// {0} takes a button label placed mid-sentence. The caller supplies that label; this text
        /// has no other placeholder.
        /// </summary>
        public static string FixPresetExplanation { get { return GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all unapplied filters from the preset."); } }

        public static string Reorder { get { return GetLocalizedString("Reorder"); } }
        /// <summary>
        /// This confirmation has no placeholders. The Reorder and CleanUp labels around it are
        /// separate one-word texts.
        /// </summary>
        public static string PresetsReorderMessage { get { return GetLocalizedString("Presets will be reordered alphanumerically. You will still be able to drag them manually afterwards."); } }
        public static string CleanUp { get { return GetLocalizedString("Clean up"); } }

        /// <summary>
        /// {0} is the template or category name. TemplateValuesAreNotInProject ends with a colon,
        /// so the missing values come after it.
        /// </summary>
        public static string StampTypeIsBroken { get { return GetLocalizedString("Stamp template {0} is broken"); } }
        public static string StampCategoryIsBroken { get { return GetLocalizedString("Stamp category {0} is broken"); } }
        public static string TemplateValuesAreNotInProject { get { return GetLocalizedString("The following template values are not in project:"); } }
        /// <summary>
        /// Two placeholders: {0} is the button label and {1} the stamp template name. The category
        /// variant on the next line uses the same positions.
        /// </summary>
        public static string FixStampTypeExplanation { get { return GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all referenced template values from {1} stamp template."); } }
        public static string FixStampCategoryExplanation { get { return GetLocalizedString("You can either add missing entities into the project or use the {0} button below to remove all referenced template values from {1} stamp category."); } }
        /// <summary>
        /// {0} completes the button label. With "Tower stamp" the English text reads "Clean up
        /// Tower stamp".
        /// </summary>
        public static string CleanUpExtended { get { return GetLocalizedString("Clean up {0}"); } }

        /// <summary>
        /// These are parenthesized suffixes with no placeholder, appended beside a date rather than
        /// formatted around it.
        /// </summary>
        public static string DateDataRelative { get { return GetLocalizedString("(relative)"); } }

        public static string DateDataAbsolute { get { return GetLocalizedString("(absolute)"); } }

        /// <summary>
        /// The filter and sort labels in this stretch pass named constants (…Key) rather than
        /// literals, except CurrentSheet and DoThisForTheNextXConflicts. Their wording depends on
        /// those constants' values.
        /// </summary>
        public static string SourceFilesFilter { get { return GetLocalizedString(SourceFilesFilterKey); } }

        /// <summary>
        /// {0} is the number of remaining conflicts. For example, 4 gives "Do this for the next 4
        /// conflicts".
        /// </summary>
        public static string DoThisForTheNextXConflicts { get { return GetLocalizedString("Do this for the next {0} conflicts"); } }

        public static string AscendingSort { get { return GetLocalizedString(AscendingSortKey); } }

        public static string CurrentSheet { get { return GetLocalizedString("Current Sheet"); } }

        public static string DescendingSort { get { return GetLocalizedString(DescendingSortKey); } }

        public static string NotificationFirstSort { get { return GetLocalizedString(NotificationFirstSortKey); } }
        public static string IgnoreNotificationsSort { get { return GetLocalizedString(IgnoreNotificationsSortKey); } }

        public static string IssueTracker { get { return GetLocalizedString("Issue Tracker"); } }
        /// <summary>
        /// Both stamp-issue messages are fixed sentences with no placeholders. The caller picks
        /// between them by the user's stamp-management rights, since nothing is passed here.
        /// </summary>
        public static string CreateIssueWithDisabledRegularIssuesAndWithoutManageStampRights { get { return GetLocalizedString("No stamp templates are currently defined in the project. Please contact this  project's administrator."); } }
        public static string CreateIssueWithDisabledRegularIssuesAndWithManageStampRights { get { return GetLocalizedString("This project allows to create stamp issues only, but there are currently no stamp templates defined in the project."); } }
        public static string ManageStamps { get { return GetLocalizedString("Manage stamps"); } }
        /// <summary>
        /// The enable and disable confirmations differ by one word and take no arguments.
        /// </summary>
        public static string ManageStamps_EnableRegularIssuesCreationPopup { get { return GetLocalizedString("Are you sure you wish to enable regular issue creation on this project?"); } }
        public static string ManageStamps_DisableRegularIssuesCreationPopup { get { return GetLocalizedString("Are you sure you wish to disable regular issue creation on this project?"); } }
        /// <summary>
        /// Despite their lower-case names, these getters work like every other property here: one
        /// literal in, the resolved string out, and no placeholders in any of the four texts.
        /// </summary>
        public static string issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return GetLocalizedString("Issue Tracker cannot be opened while you are not logged in or in the demo project"); } }
        public static string attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return GetLocalizedString("Attachments cannot be opened while you are not logged in or in the demo project"); } }
        public static string issuesAreLockedByAnotherProgram { get { return GetLocalizedString("Issues are locked by another program"); } }
        public static string theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance { get { return GetLocalizedString("The collisions for this project were turned off in the Editor for optimization purposes, so it is not possible to measure any distance."); } }
    }
}
