/*
 * Supplies the user-facing texts for issues, attachments, project sharing, settings transfer, the
 * working folder, appearance templates, visual operations, search sets and the selection
 * inspector. Each text is a static read-only property. Most of them pass either English text or a
 * dotted identifier to GetLocalizedString, and two return fixed literals instead. The properties
 * are expression-bodied, so the lookup runs again on every read and nothing is cached in this
 * class. Many texts hold composite-format slots such as {0} that callers fill.
 * GetVisualOperationName is the only method here: it maps a visual operation value onto the
 * matching VOP_ property, with a fallback for any value it does not list.
 */
namespace aux {
public static partial class UserText {
    /// <summary>
    /// Each read of an expression-bodied property calls GetLocalizedString again. The returned text
    /// therefore reflects the lookup state at the moment of reading, and this class never stores a
    /// copy.
    /// </summary>
    public static string noIssuesInProject                        => GetLocalizedString("Currently there are no issues in this project.");
    public static string createFirstIssue                         => GetLocalizedString("Create your first issue to start the collaboration.");
    public static string press_2D_or_3D                           => GetLocalizedString("Press 2D or 3D button on top to view the project.");
    public static string Size                                     => GetLocalizedString("Size");
    /// <summary>
    /// {0:0.00} is a composite-format item with a custom numeric format, so string.Format with
    /// 1.234 gives "1.23" and with 2 gives "2.00". No unit conversion happens here, so the caller
    /// must pass a number already in the unit the text names.
    /// </summary>
    public static string AttachmentTextSizeIsLimited              => GetLocalizedString("Attachment textSize is limited to {0:0.00} Mb");
    public static string AttachmentWillCloseCauseIssueWasDeleted  => GetLocalizedString("Target issue was deleted. Attachments will be closed.");
    /// <summary>
    /// This text has a single slot, and the caller passes the count of offline changes as its only
    /// format argument.
    /// </summary>
    public static string NIssueChangesOffline                     => GetLocalizedString("{0} issue changes are offline");
    /// <summary>
    /// The local and cloud variants both take the failure count in {0}. Only the cloud variant has
    /// a second slot {1} for the IDs, so formatting it with just one argument makes string.Format
    /// throw a FormatException.
    /// </summary>
    public static string ExportLocalWarning                       => GetLocalizedString("{0} issues weren't exported because of errors");
    public static string ExportCloudWarning                       => GetLocalizedString("{0} issues weren't exported because of errors (IDs {1})");
    /// <summary>
    /// Both slots sit inside escaped quotes, so the output shows them quoted. {0} takes what is
    /// clicked and {1} takes what is held while dragging, and the caller must keep that order.
    /// </summary>
    public static string CtrlDragToCreateNew2dRulerTip            => GetLocalizedString("You can create new ruler either by clicking \"{0}\" or dragging while holding \"{1}\"");
    /// <summary>
    /// This text takes one count slot. The sentence ends with a period, so whatever fills {0}
    /// should not add its own.
    /// </summary>
    public static string FailedToImportXIssuesFromBCFDueToFormatErrors => GetLocalizedString("{0} issues failed to import from BCF due to errors in the format of those issues.");
    /// <summary>
    /// The two slots are ordered: {0} is the number of clashes that can't be exported and {1} is
    /// the number that remains. For example, 3 and 7 give "3 ... export remaining 7 issues?", and
    /// swapping the arguments swaps the numbers in the question.
    /// </summary>
    public static string XClashesCantBeExportedToBCF => GetLocalizedString("{0} Evvirel clashes can't be exported to BCF. Do you want to export remaining {1} issues?");
    /// <summary>
    /// This is the count-free form of the text above. It has no slot, so it can be shown as is
    /// without string.Format.
    /// </summary>
    public static string EvvirelClashesCantBeExportedToBCF => GetLocalizedString("Evvirel clashes can't be exported to BCF.");
    
    /// <summary>
    /// The issue title in {0} appears inside escaped quotes.
    /// </summary>
    public static string MarkerErrorFailedToCreateIssueX                        => GetLocalizedString("Failed to create issue \"{0}\"");
    /// <summary>
    /// The three slots are in a fixed order: ID, then the quoted title, then the reason. The
    /// MarkerErrorReason texts below have no slots of their own, so any of them fits in {2} without
    /// further formatting.
    /// </summary>
    public static string MarkerErrorOnCreateIdTitleReasonFormat                 => GetLocalizedString("Issue ID {0} \"{1}\" created with error: {2}");
    /// <summary>
    /// From here through MarkerErrorFailedToDeleteFormat, the argument is a dotted identifier
    /// rather than readable text. The wording a user sees, and which slots it contains, comes only
    /// from what GetLocalizedString returns for that identifier.
    /// </summary>
    public static string MarkerErrorFailedToApplyChangeFormat                   => GetLocalizedString("Log.Issue.Error.FailedToApplyChangeFormat");
    public static string MarkerErrorFailedToApplyXChangesFormat                 => GetLocalizedString("Log.Issue.Error.FailedToApplyXChangesFormat");
    public static string MarkerErrorFailedToAddXCommentsFormat                  => GetLocalizedString("Log.Issue.Error.FailedToAddXCommentsFormat");
    public static string MarkerErrorFailedToAttachXFilesFormat                  => GetLocalizedString("Log.Issue.Error.FailedToAttachXFilesFormat");
    public static string MarkerErrorFailedToSetMarkupFormat                     => GetLocalizedString("Log.Issue.Error.FailedToSetMarkupFormat");
    public static string MarkerErrorFailedToChangeMarkupFormat                  => GetLocalizedString("Log.Issue.Error.FailedToChangeMarkupFormat");
    public static string MarkerErrorFailedToDeleteFormat                        => GetLocalizedString("Log.Issue.Error.FailedToDeleteFormat");
    /// <summary>
    /// The reason texts carry no placeholders. Each is a complete sentence that can be shown alone
    /// or inserted into a format with a reason slot.
    /// </summary>
    public static string MarkerErrorReasonWrongParameters                       => GetLocalizedString("Remote server has rejected the operation because of the incorrect format");
    public static string MarkerErrorReasonNoSuchMarker                          => GetLocalizedString("Target issue is not available. It could be deleted or hidden from you.");
    /// <summary>
    /// This reason text lacks the MarkerError prefix of its neighbours, and callers reach it by
    /// this exact name.
    /// </summary>
    public static string AccessDeniedReason                                     => GetLocalizedString("You don't have enough rights for that operation");
    public static string MarkerErrorReasonRequestEntityTooLarge                 => GetLocalizedString("Attachment exceeded the size limit");
    public static string MarkerErrorReasonIOError                               => GetLocalizedString("Failed to read the file from disk");
    /// <summary>
    /// This multi-sentence reason has no slots and no embedded line breaks, so any wrapping depends
    /// on where it is displayed.
    /// </summary>
    public static string MarkerErrorReasonModificationIgnored                   => GetLocalizedString("Modification was ignored by the server. This could happen if someone did a change later than you, you recently lost your rights or in some other rare cases.");
    public static string MarkerErrorReasonModificationExpired                   => GetLocalizedString("Operations expired - the remote server already has newer data");
    
    /// <summary>
    /// The argument is a dotted identifier, so the visible message depends on what
    /// GetLocalizedString maps it to.
    /// </summary>
    public static string NoIssuesMatchCurrentFilters                            => GetLocalizedString("IssueFilter.NoIssueMessage");

    /// <summary>
    /// This property returns a literal instead of calling GetLocalizedString. The text is therefore
    /// identical under every language setting, and reading it performs no lookup.
    /// </summary>
    public static string ImportAndSync                                  => "Import and Sync";
    /// <summary>
    /// Like ImportAndSync, this is a fixed literal that localization does not affect.
    /// </summary>
    public static string Visuals                                        => "Visuals";

    /// <summary>
    /// These window titles take no arguments and are looked up on each read like the rest.
    /// </summary>
    public static string CreateProjectWindowTitle                       => GetLocalizedString("New project");
    public static string UploadToCloudWindowTitle                       => GetLocalizedString("Publish project");

    public static string TitleSettings                                  => GetLocalizedString("Settings");
    public static string CreateTitle                                    => GetLocalizedString("Create");
    public static string Created                                        => GetLocalizedString("Created");
    public static string CreatedBy                                      => GetLocalizedString("Created by");
    public static string Updated                                        => GetLocalizedString("Updated");
    public static string LastSync                                       => GetLocalizedString("Last Sync");
    public static string UploadOnTheCloudTitle                          => GetLocalizedString("Upload");
    /// <summary>
    /// {0} takes the name of the file being processed. The update and import-new variants differ
    /// only in their leading wording.
    /// </summary>
    public static string ProgressTitleUpdateFile                        => GetLocalizedString("Update file {0}");
    public static string ProgressTitleImportNewFile                     => GetLocalizedString("Import new file {0}");
    public static string Title                                          => GetLocalizedString("Title");
    public static string Owner                                          => GetLocalizedString("Owner");
    public static string Thumbnail                                      => GetLocalizedString("Thumbnail");
    public static string Invite                                         => GetLocalizedString("Invite");
    public static string CanEdit                                        => GetLocalizedString("Can edit");
    public static string CanView                                        => GetLocalizedString("Can view");
    /// <summary>
    /// Members fills one slot. MembersOf fills two, {0} for the part and {1} for the whole, so 3
    /// and 10 give "3 of 10 members".
    /// </summary>
    public static string Members                                        => GetLocalizedString("{0} members");
    public static string MembersOf                                      => GetLocalizedString("{0} of {1} members");
    public static string LoadingTheListOfProjectText                    => GetLocalizedString("Loading the list of projects...");
    public static string ThePersonCanViewProjectAndPlaceMarkers         => GetLocalizedString("The person can view the project and create new issues");
    /// <summary>
    /// The embedded \n splits the text into two lines wherever the display honours line feeds, and
    /// shows it as a plain character elsewhere.
    /// </summary>
    public static string ThePersonCanEditProjectAndPlaceMarkers         => GetLocalizedString("The person can modify the project, administrate issues\nand invite new users");

    public static string SettingsTransferFailedToLoadProjectList        => GetLocalizedString("Failed to load project list");
    /// <summary>
    /// This text covers a list that loaded but holds nothing to choose from, which is distinct from
    /// the load-failure text just above.
    /// </summary>
    public static string SettingsTransferLoadedProjectListIsEmpty       => GetLocalizedString("You don't have any Evvirel project from which you can import the settings.");
    public static string SettingsTransferSelectProject                  => GetLocalizedString("Select project");
    /// <summary>
    /// {0} takes the number of selected projects. A count of 1 still reads "projects", because the
    /// text has no singular variant.
    /// </summary>
    public static string SettingsTransferSelectedProjectsCount          => GetLocalizedString("{0} projects selected");

    public static string SettingsTransferFailedToLoadRights             => GetLocalizedString("Failed to determine project rights");
    /// <summary>
    /// This text has no slots. It reports that options were adjusted and asks for a retry; applying
    /// those adjustments is not done in this class.
    /// </summary>
    public static string SettingsTransferFailedRightsChangedDuringOP    => GetLocalizedString("Your rights changed during the operation. The options were updated according to the relevant rights. Please review the updated configuration and try again.");
    public static string SettingsTransferFailedServerError              => GetLocalizedString("Validation request failed due to server error");
    public static string SettingsTransferFailedNetworkError             => GetLocalizedString("Validation request failed due to network error");
    public static string SettingsTransferReviewUpdatedOptions           => GetLocalizedString("Review updated options");
    /// <summary>
    /// This is a generic fallback text with no placeholders.
    /// </summary>
    public static string UnknownError                                   => GetLocalizedString("Unknown error");

    /// <summary>
    /// Rights requirements come in singular and plural pairs (OnProject and OnProjects). Neither
    /// form has a count slot, so picking the right member is the only way the number of targets
    /// affects the wording.
    /// </summary>
    public static string SettingsTransferImpossibleNeedAdminRightsOnProject         => GetLocalizedString("You must have admin rights on the target project");
    public static string SettingsTransferImpossibleNeedAdminRightsOnProjects        => GetLocalizedString("You must have admin rights on the target projects");
    public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject => GetLocalizedString("You must have admin rights on the target project. Both projects should be hosted under the same license");
    public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects => GetLocalizedString("You must have admin rights on the target projects. Current project and all target projects must be hosted under the same license");
    /// <summary>
    /// Filter-preset rights follow the same singular and plural pairing.
    /// </summary>
    public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject => GetLocalizedString("You must have a right to manage shared issue filter presets on the target project");
    public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects => GetLocalizedString("You must have a right to manage shared issue filter presets on the target projects");
    
    /// <summary>
    /// Tag and stamp-template rights keep the same OnProject and OnProjects pairing.
    /// </summary>
    public static string SettingsTransferImpossibleNeedCreateTagRightsOnProject     => GetLocalizedString("You must have a right to create new tags on the target project");
    public static string SettingsTransferImpossibleNeedCreateTagRightsOnProjects    => GetLocalizedString("You must have a right to create new tags on the target projects");
    public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject  => GetLocalizedString("You must have a right to manage stamp templates on the target project");
    public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects => GetLocalizedString("You must have a right to manage stamp templates on the target projects");

    /// <summary>
    /// Each of these export texts holds a literal '|' between what is left out and why. This class
    /// returns the text unchanged and does not split it.
    /// </summary>
    public static string SettingsExportUsersRestrictedNeedAdminRights                => GetLocalizedString("Users and user permissions won't be exported to the projects|because you don't have admin rights on them or they are not hosted under the same license as current project");
    public static string SettingsExportFiltersRestrictedNeedRights                   => GetLocalizedString("Shared issue filters won't be exported to the projects|because you don't have enough rights to manage shared issue filter presets on them");
    public static string SettingsExportTagsRestrictedNeedRights                      => GetLocalizedString("Issue tags won't be exported to the projects|because you don't have enough rights to create new tags on them");
    public static string SettingsExportStampsRestrictedNeedRights                    => GetLocalizedString("Stamp templates won't be exported to the projects|because you don't have enough rights to manage stamp templates on them");
    public static string SettingsExportDashboardsRestrictedNeedAdminRights           => GetLocalizedString("Dashboards won't be exported to the projects|because you don't have admin rights on them");
    /// <summary>
    /// The Limited texts, unlike the Restricted ones, say that part of the content is still
    /// exported, namely the user's own items.
    /// </summary>
    public static string SettingsExportReportsLimitedNeedRightsOnProjects            => GetLocalizedString("Only your own reports will be exported to the projects|because you don't have admin rights on them");
    /// <summary>
    /// The import and export variants differ only in the verb. They contain no '|' and read as two
    /// plain sentences.
    /// </summary>
    public static string SettingsImportReportsLimitedNeedAllRights                   => GetLocalizedString("The reports that are not visible to you will not be imported. To import all project reports, you must have admin rights on the source project.");
    public static string SettingsExportReportsLimitedNeedAllRights                   => GetLocalizedString("The reports that are not visible to you will not be exported. To export all project reports, you must have admin rights on the source project.");
    public static string SettingsExportDashboardsLimitedNeedRightsOnProjects         => GetLocalizedString("Only your own dashboards will be exported to the projects|because you don't have admin rights on them");
    public static string SettingsImportDashboardsLimitedNeedAllRights                => GetLocalizedString("The dashboards that are not visible to you will not be imported. To import all project dashboards, you must have admin rights on the source project.");
    public static string SettingsExportDashboardsLimitedNeedAllRights                => GetLocalizedString("The dashboards that are not visible to you will not be exported. To export all project dashboards, you must have admin rights on the source project.");

    /// <summary>
    /// {0} is the number of items left out of a shortened list, so 5 gives "and 5 others...".
    /// </summary>
    public static string AndNOthers                                     => GetLocalizedString("and {0} others...");
    /// <summary>
    /// The path in {0} is placed inside single quotes and inserted unchanged.
    /// </summary>
    public static string DirectoryIsNotANetworkPath                     => GetLocalizedString("Directory '{0}' is not a network path");
    public static string CantCreateNewProject                           => GetLocalizedString("Can't create new project");
    public static string ChangeWorkingFolder                            => GetLocalizedString("Moving projects to the new working folder...");
    /// <summary>
    /// This property is used as named. Its text has no slots.
    /// </summary>
    public static string DorviLinNotActive                        => GetLocalizedString("Can't change working folder: Evvirel Service is not active.");
    /// <summary>
    /// There is one message per failed path rule, and none of them takes an argument.
    /// </summary>
    public static string PathNotValid                                   => GetLocalizedString("Specified path is not valid!");
    public static string PathNotEmpty                                    => GetLocalizedString("The target folder is not empty! Please specify a path to an empty folder.");
    /// <summary>
    /// The 120-character figure exists only inside this text. Nothing in this class measures a
    /// path, so the figure and any real check elsewhere are not tied together here.
    /// </summary>
    public static string PathVeryLong                                    => GetLocalizedString("Specified path is too long! The number of characters in the path must not exceed 120.");
    public static string PathIsRoot                                      => GetLocalizedString("Please specify a folder to store your working folder!");
    public static string PathIncludePreviousPath                         => GetLocalizedString("The old working folder cannot be a parent folder of the new working folder!");
    public static string PathIsNetworkPath                               => GetLocalizedString("Working folder can't be stored in a network location");
    public static string EvvirelComponetsActive                          => GetLocalizedString("One of Evvirel components is busy. Make sure export to Evvirel is not running at the moment.");
    /// <summary>
    /// {0} sits between two sentences, and whatever the caller passes there, such as a separator,
    /// is inserted as is. Formatting this text with no argument makes string.Format throw a
    /// FormatException.
    /// </summary>
    public static string CadNotConnectedForSwitchback3DFormat            => GetLocalizedString("Currently Evvirel is not connected to an authoring tool. To establish the connection, you should open target authoring tool and activate Issue Tracker from Evvirel 5 ribbon. After that you can use switchback from Evvirel to that authoring tool.{0}Switchback is supported for Revit, Navisworks, AutoCAD, Civil 3D, ArchiCAD, Tekla, Vectorworks, MicroStation.");
    /// <summary>
    /// SwitchbackToFormat puts the target tool's name in {0}, while Switchback is the bare label
    /// without a slot.
    /// </summary>
    public static string SwitchbackToFormat                              => GetLocalizedString("Switchback to {0}");
    public static string Switchback                                      => GetLocalizedString("Switchback");

    /// <summary>
    /// This confirmation text has no slots. The two texts that follow are the labels that go with
    /// it.
    /// </summary>
    public static string ChatAttachWarningAboutResolution                => GetLocalizedString("Adding a markup will decrease the final resolution of the image to the size of Evvirel window. You may want to maximize Evvirel window prior to using this feature. Do you wish to proceed now?");
    public static string ChatAttachWarningProceed                        => GetLocalizedString("Proceed");
    public static string ChatAttachWarningDontRemind                     => GetLocalizedString("Don't remind me again");

    
    /// <summary>
    /// The AP_ prefix groups appearance-related texts. This first one has no slot.
    /// </summary>
    public static string AP_NoSelectedItems                             => GetLocalizedString("You don't have any scene object selected");
    /// <summary>
    /// {0} is wrapped in &lt;b&gt; tags, so the set name appears bold only where the display
    /// interprets rich-text tags. In a plain-text display the tags show literally.
    /// </summary>
    public static string AP_SearchSetWin_SearchSetName                  => GetLocalizedString("Search set \"<b>{0}</b>\"");
    /// <summary>
    /// {0} receives a date. If a DateTime is passed to string.Format, it is rendered with the
    /// current culture's default pattern, and a caller wanting a specific pattern must format it
    /// first.
    /// </summary>
    public static string AP_SearchSetWin_SearchSetDate                  => GetLocalizedString("Conditions as of {0}");
    /// <summary>
    /// This question text has no slots.
    /// </summary>
    public static string AP_SaveAsViewpoint_InEditMode                  => GetLocalizedString("You have unapplied appearance changes. Do you wish to apply them and create new viewpoint?");
    public static string AP_TestSelection                               => GetLocalizedString("Test selection");

    /// <summary>
    /// The three To... texts name a target kind, and the three after them name the same kinds
    /// without "To".
    /// </summary>
    public static string AP_ToPropertyCondition                         => GetLocalizedString("To property condition");
    public static string AP_ToCurrentSelection                          => GetLocalizedString("To current selection");
    public static string AP_ToSearchSet                                 => GetLocalizedString("To search set");
    public static string AP_CurrentSelection                            => GetLocalizedString("Current selection");
    public static string AP_SearchSet                                   => GetLocalizedString("Search set");
    public static string AP_PropertyCondition                           => GetLocalizedString("Property condition");
    public static string AP_ApperanceTemplate                           => GetLocalizedString("Appearance template");
    public static string AP_SelectOperation                             => GetLocalizedString("Select operation");
    public static string AP_Presenters_Selection                        => GetLocalizedString("Selection");
    public static string AP_Presenters_CustomSelection                  => GetLocalizedString("Custom selection");
    public static string AP_Presenters_SectionBox                       => GetLocalizedString("Section box");
    public static string AP_SaveAsNewAppearnceSet                       => GetLocalizedString("Save as new appearance template");
    public static string AP_UpdateExistingAppearanceSet                 => GetLocalizedString("Update existing appearance template");
    /// <summary>
    /// {0} holds the template name, which is shown quoted.
    /// </summary>
    public static string AP_UpdateSelectedAppearanceSet                 => GetLocalizedString("Update \"{0}\"");

    public static string AP_NewAppearanceTemplate                       => GetLocalizedString("New appearance template");
    public static string AP_EnterNewATName                              => GetLocalizedString("Please enter the name of the new template");
    /// <summary>
    /// The \n puts the reason on a second line under the visibility notice.
    /// </summary>
    public static string AP_CantCreateSharedATCaption                   => GetLocalizedString("The template will be visible to you only.\nYour project permissions don't allow creating shared appearance templates.");
    public static string AP_CreateSharedATCheckboxCaption               => GetLocalizedString("Share template with all project members");

    /// <summary>
    /// The VOP_ texts are the labels GetVisualOperationName returns for its listed cases. Each one
    /// is a separate lookup, so one label's text can differ without affecting the others.
    /// </summary>
    public static string VOP_Hide                                       => GetLocalizedString("Hide");
    public static string VOP_Unhide                                     => GetLocalizedString("Unhide");
    public static string VOP_Isolate                                    => GetLocalizedString("Isolate");
    public static string VOP_IsolateInTransparency                      => GetLocalizedString("Isolate in transparency");
    public static string VOP_Transparent                                => GetLocalizedString("Transparency");
    public static string VOP_ResetTransparency                          => GetLocalizedString("Reset transparency");
    public static string VOP_Color                                      => GetLocalizedString("Color");
    public static string VOP_ResetColor                                 => GetLocalizedString("Reset color");
    public static string VOP_Require                                    => GetLocalizedString("Require");
    public static string VOP_Unrequire                                  => GetLocalizedString("Unrequire");
    /// <summary>
    /// Each ...All text is a separate property from its single-object counterpart, so "Reset color"
    /// and "Reset all color" are looked up independently.
    /// </summary>
    public static string VOP_ResetAllColor                              => GetLocalizedString("Reset all color");
    public static string VOP_ResetAllTransparency                       => GetLocalizedString("Reset all transparency");
    public static string VOP_UnhideAll                                  => GetLocalizedString("Unhide all");
    public static string VOP_ShowAll                                    => GetLocalizedString("Show all");
    public static string VOP_UnrequireAll                               => GetLocalizedString("Unrequire all");


    /// <summary>
    /// Maps a visual operation value to its display label. Each of the 15 listed members returns
    /// its matching VOP_ property, so the label is looked up again on every call. Any other value
    /// goes to the default branch, which uses the value's own ToString result as the lookup key. No
    /// value causes an exception here, and an unlisted member still yields whatever
    /// GetLocalizedString returns for its name.
    /// </summary>
    public static string GetVisualOperationName(SceneBuilder.VisualOperationEnum vop)
    {
        // Every case returns immediately and C# rejects duplicate case constants, so the order of
        // the cases does not change any result.
        switch(vop)
        {
            case SceneBuilder.VisualOperationEnum.Hide:                     return VOP_Hide;
            case SceneBuilder.VisualOperationEnum.Unhide:                   return VOP_Unhide;
            case SceneBuilder.VisualOperationEnum.Isolate:                  return VOP_Isolate;
            case SceneBuilder.VisualOperationEnum.IsolateInTransparency:    return VOP_IsolateInTransparency;
            case SceneBuilder.VisualOperationEnum.Transparent:              return VOP_Transparent;
            case SceneBuilder.VisualOperationEnum.ResetTransparency:        return VOP_ResetTransparency;
            case SceneBuilder.VisualOperationEnum.Color:                    return VOP_Color;
            case SceneBuilder.VisualOperationEnum.ResetColor:               return VOP_ResetColor;
            case SceneBuilder.VisualOperationEnum.Require:                  return VOP_Require;
            case SceneBuilder.VisualOperationEnum.Unrequire:                return VOP_Unrequire;
            case SceneBuilder.VisualOperationEnum.ResetAllColor:            return VOP_ResetAllColor;
            case SceneBuilder.VisualOperationEnum.ResetAllTransparency:     return VOP_ResetAllTransparency;
            // ShowAll and UnhideAll return different VOP_ properties, so their labels can differ
            // even though both act on all objects.
            case SceneBuilder.VisualOperationEnum.ShowAll:                  return VOP_ShowAll;
            case SceneBuilder.VisualOperationEnum.UnhideAll:                return VOP_UnhideAll;
            case SceneBuilder.VisualOperationEnum.UnrequireAll:             return VOP_UnrequireAll;
            // For a named member, vop.ToString() gives its name, so a member called Foo is looked
            // up with the key "Foo". The string passed here is the member name itself, not any of
            // the English texts above.
            default:                                                        return GetLocalizedString(vop.ToString());
        }
    }

    /// <summary>
    /// The main text has no slot. The AdditionalText variants below differ in how many slots they
    /// need.
    /// </summary>
    public static string AP_WarningWindow_MainText_SearchSetCouldNotBeFound            => GetLocalizedString("This search set could not be found in the project.");
    public static string AP_WarningWindow_DefaultAdditionalText                        => GetLocalizedString("You could fix and update that search set in \"Find Objects\". Or select another search set for this visual operation.");
    /// <summary>
    /// This variant takes two slots: {0} is the set name and {1} is the folder path, and both
    /// appear quoted. Reversing the arguments would put the path where the name belongs.
    /// </summary>
    public static string AP_WarningWindow_AdditionalText_WithPath                      => GetLocalizedString("You could fix this by creating a \"{0}\" search set under \"{1}\". Or select another search set for this visual operation.");
    /// <summary>
    /// The root-folder variant has only {0}, the set name, because there is no folder path to show.
    /// </summary>
    public static string AP_WarningWindow_AdditionalText_InRootFolder                  => GetLocalizedString("You could fix this by creating a \"{0}\" search set. Or select another search set for this visual operation.");
    /// <summary>
    /// {0} takes the name of the set that needs sharing, shown in quotes.
    /// </summary>
    public static string AP_WarningWindow_AdditionalText_LinkToSharedSet               => GetLocalizedString("You could fix and update that by sharing search set \"{0}\". Or select another search set for this visual operation.");
    public static string AP_WarningWindow_SelectAnotherSet                             => GetLocalizedString("Select another search set");
    public static string AP_WarningWindow_OpenInFindObjects                            => GetLocalizedString("Open in Find Objects");

    /// <summary>
    /// This property passes the same argument as AP_ApperanceTemplate, so both return equal text
    /// for the same lookup state.
    /// </summary>
    public static string ApperanceTemplate                                              => GetLocalizedString("Appearance template");
    public static string AppearanceTemplates_EnterNewSetName                            => GetLocalizedString("Enter new appearance set name");
    public static string AppearanceTemplates_RightClickMenu_SetAsHomeAppearance         => GetLocalizedString("Set as home appearance");
    public static string AppearanceTemplates_RightClickMenu_SetHomeToNone               => GetLocalizedString("Set home to none");
    public static string Import                                                         => GetLocalizedString("Import");
    public static string AppearanceTemplates_RenameSetWindow_Title                      => GetLocalizedString("Rename set");
    public static string AppearanceTemplates_RenameSetWindow_EnterSetName               => GetLocalizedString("Please enter the new name:");
    /// <summary>
    /// This text has no slots. It describes an alphanumeric reordering, but no sorting happens in
    /// this class.
    /// </summary>
    public static string AppearanceTemplates_ReorderMessage                             => GetLocalizedString("Appearance templates will be reordered alphanumerically. You will still be able to drag them manually afterwards.");
    /// <summary>
    /// The AT_Status_ texts describe template problems and none of them has a slot. The SS...Format
    /// texts further down describe similar problems per search set with names filled in.
    /// </summary>
    public static string AT_Status_NotFoundInProject                                    => GetLocalizedString("Appearance template is not found in the project");
    public static string AT_Status_ContainsLinkToMissingSS                              => GetLocalizedString("Appearance template contains a link to a missing Search set");
    public static string AT_Status_ContainsRecursiveLink                                => GetLocalizedString("Appearance template contains a Search set with a recursive link to itself");
    public static string AT_Status_SharedContainsLinkToPersonal                         => GetLocalizedString("Shared Appearance template contains a link to a personal Search set, and therefore won't work for other project members.");
    public static string AddTo3D                                                        => GetLocalizedString("Add to 3D");
    /// <summary>
    /// Both arguments here are dotted identifiers, so the wording comes from GetLocalizedString and
    /// not from the argument.
    /// </summary>
    public static string OverrideCurrentAppearance                                      => GetLocalizedString("AppearanceTemplates.OverrideCurrentAppearance");
    public static string AppendCurrentAppearance                                        => GetLocalizedString("AppearanceTemplates.AppendToCurrentAppearance");

    /// <summary>
    /// The SS_ prefix groups search-set texts. This one and the next have no slots.
    /// </summary>
    public static string SS_NoTopLevelFolders                                           => GetLocalizedString("Currently you don't have folders to share.");
    public static string SS_HasntRightsToShare                                          => GetLocalizedString("You don't have permission for it.");
    /// <summary>
    /// This delete confirmation has no slots and is phrased for one or many items alike.
    /// </summary>
    public static string DeleteSelectedItemsMessage                                     => GetLocalizedString("Are you sure you want to delete selected items? This operation can't be undone.");
    public static string SS_NewSearchSet                                                => GetLocalizedString("New search set");
    public static string SS_NewFolder                                                   => GetLocalizedString("New folder");
    public static string SS_EnterNewFolderName                                          => GetLocalizedString("Please enter the name of the folder:");
    /// <summary>
    /// OpenIn puts its single argument after "Open in", so an argument of Viewer gives "Open in
    /// Viewer".
    /// </summary>
    public static string OpenIn                                                         => GetLocalizedString("Open in {0}");
    public static string SS_FindAll                                                     => GetLocalizedString("Find all");
    public static string SS_Renaming                                                    => GetLocalizedString("Rename search set");
    public static string SS_EnterTheNewName                                             => GetLocalizedString("Please enter the new name:");
    public static string SS_CreateFolder                                                => GetLocalizedString("Create folder");
    public static string Export                                                         => GetLocalizedString("Export");
    public static string SS_NewSet                                                      => GetLocalizedString("New set");
    public static string SS_EnterSetName                                                => GetLocalizedString("Please enter the name of the set:");
    /// <summary>
    /// The plural form takes the count in {0}. The one-set form beside it is a dotted identifier,
    /// so its final wording comes only from GetLocalizedString.
    /// </summary>
    public static string SS_FolderWithFewProblematicSets                                => GetLocalizedString("This folder contains {0} problematic Search Sets:");
    public static string SS_FolderWithOneProblematicSet                                 => GetLocalizedString("SSet.Folder.WithProblematicSet");
    public static string SS_CantDownloadSearchSetsForExport                             => GetLocalizedString("Could not download serachset(s). Please check your internet connection");
    /// <summary>
    /// {0} is the quoted set name and {1} is the missing link, placed after the colon.
    /// </summary>
    public static string SSContainsLinkToMissingSSFormat                                => GetLocalizedString("Search Set \"{0}\" contains a link to a missing search set: {1}.");
    /// <summary>
    /// There are three recursive-link variants. The first takes one slot (set) and gives no path.
    /// The second takes two slots (set, path back to itself). The third takes three (set, other
    /// set, path). The argument count must match the chosen variant, or string.Format throws.
    /// </summary>
    public static string SSContainsRecursiveLinkNoPathFormat                            => GetLocalizedString("Search Set \"{0}\" contains recursive link to itself.");
    public static string SSContainsRecursiveLinkToItselfWithPathFormat                  => GetLocalizedString("Search Set \"{0}\" contains recursive link to itself: {1}.");
    public static string SSContainsRecursiveLinkWithPathFormat                          => GetLocalizedString("Search Set \"{0}\" contains link to recursive search set \"{1}\": {2}");
    /// <summary>
    /// {0} is the shared set and {1} is the personal set, and both appear quoted.
    /// </summary>
    public static string SSSharedContainsLinkToPersonalSSFormat                         => GetLocalizedString("Shared search set \"{0}\" contains a link to a personal search set \"{1}\", and therefore won't work for other project members.");
    /// <summary>
    /// The \n separates the visibility notice from its reason.
    /// </summary>
    public static string SS_CreateFolder_HasNotRightsToCreateSharedFolder               => GetLocalizedString("The folder will be visible to you only.\nYour project permissions don't allow creating shared folders");
    /// <summary>
    /// These two folder-creation texts are dotted identifiers resolved by GetLocalizedString.
    /// </summary>
    public static string SS_CreateFolder_CreateFolderInNonsharedFolder                  => GetLocalizedString("SSet.Folder.NewInNonShared");
    public static string SS_CreateFolder_CreateFolderInSharedFolder                     => GetLocalizedString("SSet.Folder.NewInShared");
    public static string SS_CreateFolder_EnterFolderName                                => GetLocalizedString("Please enter the name of the folder");
    public static string SS_CreateFolder_CheckboxText                                   => GetLocalizedString("Share folder with all project members");
    public static string SS_CreateFolder_NewFolder                                      => GetLocalizedString("New folder");
    /// <summary>
    /// This is the label for the top level when no folder is chosen.
    /// </summary>
    public static string SS_CreateSearchSet_RootFolderName                              => GetLocalizedString("Root (no folder)");
    /// <summary>
    /// There are three visibility notes, for a personal set, a shared set and a user without
    /// rights. The first and last use \n to put their reason on a second line, and the shared note
    /// is a single line.
    /// </summary>
    public static string SS_CreateSearchSet_InfoNotSharedSet                            => GetLocalizedString("Search set will be visible only to you.\nIf you want to make it shared - you should put it into the shared folder.");
    public static string SS_CreateSearchSet_InfoSharedSet                               => GetLocalizedString("Search set will be visible to all project members.");
    public static string SS_CreateSearchSet_InfoNoRights                                => GetLocalizedString("Search set will be visible only to you.\nYour project permissions don't allow creating shared search sets");

    /// <summary>
    /// Both picker prompts are dotted identifiers, so any count slot they carry comes from the
    /// looked-up text.
    /// </summary>
    public static string SearchSetPicker_SelectOne                                      => GetLocalizedString("SearchSetPicker.SelectOne");
    public static string SearchSetPicker_SelectMany                                     => GetLocalizedString("SearchSetPicker.SelectMany");
    
    /// <summary>
    /// This message has no slots.
    /// </summary>
    public static string SelectionInspector_LargeCustomSelectionMsg                     => GetLocalizedString("Custom selection is too large, use search sets to narrow down your selection");
    /// <summary>
    /// {0} is the maximum number of selected objects.
    /// </summary>
    public static string SelectionInspector_LargeMultistampMsgFormat                    => GetLocalizedString("Too many objects selected. Current limit is {0}");
    /// <summary>
    /// {0} is the number of stamps per object and {1} is the total. For example, 2 stamps on 5
    /// objects give 2 and 10, and nothing here multiplies them, so the caller supplies both
    /// numbers.
    /// </summary>
    public static string SelectionInspector_MultistampConfirmationMsgFormat2            => GetLocalizedString("You are about to create {0} stamp for each selected object. {1} stamps in total. Proceed?");
    /// <summary>
    /// {0} is the total number of stamps shown in the button label.
    /// </summary>
    public static string SelectionInspector_CreateXStampsFormat                         => GetLocalizedString("Create {0} stamps");
    public static string SelectionInspector_RemoveFromSelection                         => GetLocalizedString("Remove from selection");
    public static string SelectionInspector_CreateStamp                                 => GetLocalizedString("Create stamp");
    public static string SelectionInspector_CreateIssue                                 => GetLocalizedString("Create issue");
    public static string SelectionInspector_CreateMultipeStamp                          => GetLocalizedString("Create multiple stamps");

    /// <summary>
    /// The operator labels take their keys from DefinedOpKey and the other ...OpKey members of
    /// UserText instead of literals. Changing such a member therefore changes the lookup for its
    /// label.
    /// </summary>
    public static string DefinedOp                                      => GetLocalizedString(DefinedOpKey);
    public static string UndefinedOp                                    => GetLocalizedString(UndefinedOpKey);
    public static string ContainsOp                                     => GetLocalizedString(ContainsOpKey);
    public static string WildcardOp                                     => GetLocalizedString(WildcardOpKey);
    public static string Enter                                          => GetLocalizedString("Enter");
    public static string EnterValue                                     => GetLocalizedString("Enter value");
    /// <summary>
    /// {0} is the expected type. The Extended form adds a second detail in {1} after a dash, so it
    /// needs two arguments.
    /// </summary>
    public static string EnteredValueMustBeOfTypeFormat                 => GetLocalizedString("Entered value doesn't match the expected data type ({0})");
    public static string EnteredValueMustBeOfTypeFormatExtended         => GetLocalizedString("Entered value doesn't match the expected data type ({0} - {1})");
    public static string LoadMore                                       => GetLocalizedString("Load more");
    public static string GoToFirstPage                                  => GetLocalizedString("Go to first page");
    /// <summary>
    /// {0} is the cap on how many elements could be selected.
    /// </summary>
    public static string OnlyXElementsCouldBeSelectedFormat             => GetLocalizedString("Only {0} elements could be selected");
    /// <summary>
    /// {0} is a count of symbols, inserted as a number.
    /// </summary>
    public static string EnterXSymbolsFormat                            => GetLocalizedString("Enter {0} symbols");
    public static string BelowSelectedPaths                             => GetLocalizedString("Below selected paths");
}

}
