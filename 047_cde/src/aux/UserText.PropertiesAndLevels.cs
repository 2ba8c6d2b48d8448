/*
 * Supplies the user-interface text for one slice of a static partial class. It covers search
 * conditions, search sets, model management, context menus, properties and presets, transforms and
 * units, and the levels, grids and zones settings. Almost every member is a read-only
 * expression-bodied property that passes a key to GetLocalizedString on every read, so nothing is
 * cached and no initialisation order matters on this side. Some keys are English sentences and
 * others are dotted identifiers, and both go through the same lookup. Members holding {n}
 * placeholders are templates that callers fill with string.Format, while a few members build
 * finished text themselves.
 */
namespace aux
{
	public static partial class UserText
	{
		/// <summary>
		/// There is no backing field: each get calls GetLocalizedString again and returns that
		/// call's result. Callers that need one fixed value across several uses should keep their
		/// own copy rather than rely on this class to hold it.
		/// </summary>
		public static string SelectedPathsOnly => GetLocalizedString("Selected paths only");

		public static string CannotAddConditionNoSelection => GetLocalizedString("Can't add condition: nothing is selected");
		public static string InvalidCondition => GetLocalizedString("Invalid condition");
		/// <summary>
		/// This template has two placeholders and nothing between "Reason:" and {0}. Any space or
		/// line break before the reason therefore has to arrive through the first argument. If the
		/// returned text keeps both placeholders, string.Format with a single argument throws
		/// FormatException because {1} has no value.
		/// </summary>
		public static string OperationCannotBeExecutedReasonFormat => GetLocalizedString("Operation can't be executed. Reason:{0}{1}");
		public static string NoItemsFoundOnCurrentSearchConditions => GetLocalizedString("No items found based on the current search conditions");
		public static string ElementsOnly => GetLocalizedString("Elements only");
		/// <summary>
		/// This returns finished text, not a template: the looked-up sentence is formatted at once
		/// with ElementsOnly, so the quoted filter name is whatever that property returns. If both
		/// lookups return their English text unchanged, the message begins You have "Elements only"
		/// filter active. Both lookups and the format run again on every read.
		/// </summary>
		public static string NoItemsFoundInObjectsTreeWithElementOnlyEnabled =>
			string.Format(GetLocalizedString(
				"You have \"{0}\" filter active. Untick it in the dropdown located to the right of the entry field to search for all objects."),
				            ElementsOnly);
		/// <summary>
		/// This follows the same pattern with two arguments: {0} gets ElementsOnly and {1} gets
		/// FindObjects, another property of this class. The quoted panel name is therefore the same
		/// text that property returns. Every access repeats both lookups plus the format call.
		/// </summary>
		public static string NoItemsFoundInFindItemsWithElementOnlyEnabled =>
			string.Format(GetLocalizedString(
				"You have \"{0}\" filter active. Untick it at the bottom of the \"{1}\" panel to search for all objects."),
				            ElementsOnly, FindObjects);

		public static string Everywhere => GetLocalizedString("Everywhere");
		public static string WithinSelection => GetLocalizedString("Within selection");
		public static string WithinSearchSet => GetLocalizedString("Within search set");
		public static string WithinAnotherSearchSet => GetLocalizedString("Within another search set");
		public static string CustomSelection => GetLocalizedString("Custom selection");
		/// <summary>
		/// This is a tail for a shortened list, filled with the number of hidden entries. With
		/// untranslated text, string.Format(AndXMoreFormat, 5) gives "and 5 more". The template
		/// adds no leading space or comma, so the caller supplies whatever joins it to the listed
		/// names.
		/// </summary>
		public static string AndXMoreFormat => GetLocalizedString("and {0} more");
		/// <summary>
		/// This variant has no name, so the reason is {0}. In the named variant that follows, the
		/// set name takes {0} and the reason moves to {1}. Passing the arguments in the wrong order
		/// there swaps the name and the reason without any error.
		/// </summary>
		public static string FailedToLoadSearchSetReasonFormat => GetLocalizedString("Couldn't load a search set. {0}");
		public static string FailedToLoadSearchSetNameReasonFormat => GetLocalizedString("Couldn't load a search set \"{0}\". {1}");

		public static string CheckYourInternetConnection => GetLocalizedString("Check your internet connection.");
		/// <summary>
		/// {0} takes a set name, and the quotes are part of the template, so callers pass the bare
		/// name. With untranslated text, formatting with "Walls" yields Update "Walls".
		/// </summary>
		public static string FI_SaveAsSetDropdown_UpdateCurrentSet => GetLocalizedString("Update \"{0}\"");
		public static string FI_SaveUpdate_Tooltip => GetLocalizedString("Save / update");
		public static string FI_ClearAll_Tooltip => GetLocalizedString("Clear all");
		/// <summary>
		/// The key is a dotted identifier rather than English text, so the message wording comes
		/// entirely from the lookup. The three properties after it label the choices offered
		/// alongside this message.
		/// </summary>
		public static string FI_ConfusingLogicals_Message => GetLocalizedString("Popup.ConfusingLogicalsWarning.Message");
		public static string FI_ConfusingLogicals_GroupORConditions => GetLocalizedString("Group OR conditions");
		public static string FI_ConfusingLogicals_Skip => GetLocalizedString("Skip");
		public static string FI_ConfusingLogicals_SkipDontShowAgain => GetLocalizedString("Skip and don't show again");

		public static string FI_ConditionsNotComplete => GetLocalizedString("Some conditions are not complete");


		public static string NewValue => GetLocalizedString("New value");


		public static string SceneAndSchedulerV5_Title_SceneAndScheduler => GetLocalizedString("Model Management");
		public static string SceneAndSchedulerV5_Title_LoadUnloadLinks => GetLocalizedString("Load / Unload models");
		public static string SceneAndSchedulerV5_SelectPreset => GetLocalizedString("Select a preset");
		public static string SceneAndSchedulerV5_SaveCurrentSelection => GetLocalizedString("This preset has been changed. Save changes?");
		/// <summary>
		/// {0} takes the number of selected entries. For example, 3 produces "...delete 3 selected
		/// scenes/models from the project?". The wording stays plural whatever count is passed.
		/// </summary>
		public static string SceneAndSchedulerV5_RemoveScenesConfirmation => GetLocalizedString(
				"Are you sure you want to delete {0} selected scenes/models from the project?");
		public static string SceneAndSchedulerV5_ScheduleExport => GetLocalizedString("Schedule export to Evvirel");
		/// <summary>
		/// This text ends with a colon and a trailing space, so the caller can append the model
		/// names directly without adding a separator.
		/// </summary>
		public static string SceneAndSchedulerV5_CanNotRemoveHeads => GetLocalizedString("Your access level doesn't allow to remove the following models: ");

		public static string SceneAndSchedulerV5_Header_LastExported => GetLocalizedString("Last exported");
		public static string SceneAndSchedulerV5_Header_LastExportedBy => GetLocalizedString("Last exported by");
		public static string SceneAndSchedulerV5_Header_LastSynced => GetLocalizedString("Last synced");
		public static string SceneAndSchedulerV5_Header_LastSyncedBy => GetLocalizedString("Last synced by");
		public static string SceneAndSchedulerV5_Header_OriginalName => GetLocalizedString("Original name");
		public static string SceneAndSchedulerV5_Header_Size => GetLocalizedString("Size");
		public static string SceneAndSchedulerV5_Header_Positioning => GetLocalizedString("Positioning");
		public static string SceneAndSchedulerV5_Header_UnitTransform => GetLocalizedString("Transform");
		public static string SceneAndSchedulerV5_Header_EvvirelExportVersion => GetLocalizedString("Evvirel version");
		public static string SceneAndSchedulerV5_Header_LinkID => GetLocalizedString("Model ID");

		public static string SceneAndSchedulerV5_Scheduler_ReexportCAD => GetLocalizedString(
				"This file wasn't exported to Evvirel on this computer yet. Please open it in the corresponding program where it comes from, and set up Scheduled Export through Evvirel plugin.");

		public static string SceneAndSchedulerV5_Scheduler_NeedSameCadID => GetLocalizedString(
				"For files that are exported to Evvirel via plugins, you can only set up scheduled export for one file at a time. For directly imported files, you can only set up scheduled import for one or multiple files of the same type.");

		public static string SceneAndSchedulerV5_Scheduler_NotSupportedCAD => GetLocalizedString(
				"One of selected files was exported from CAD which currently does not support scheduling.");

		/// <summary>
		/// Eight placeholders are filled positionally: three coordinates, a fourth value, an angle,
		/// and three axis components. With untranslated text, string.Format(pattern, 1, 2, 3, "m",
		/// 90, 0, 0, 1) gives "(1,2,3) m, rotated 90 about (0,0,1) ", including the trailing space.
		/// Fewer than eight arguments makes string.Format throw FormatException.
		/// </summary>
		public static string SceneAndSchedulerV5_TransformColumn_Pattern => GetLocalizedString(
				"({0},{1},{2}) {3}, rotated {4} about ({5},{6},{7}) ");

		public static string LoadUnloadLinks_CreatingLinksPresetInforamtion => GetLocalizedString(
				"Model presets can be created by project administrators only. They are shared across the whole project team."
		);
		public static string Update => GetLocalizedString("Update");

		public static string LoadUnloadLinks_LinkPresetTip => GetLocalizedString("Model presets are shared across all project members.");
		public static string Presets => GetLocalizedString("Presets");


		// keys
		public static string SceneAndScheduler_Export_LineNumber => GetLocalizedString("SceneAndScheduler.Export.LineNumber");
		/// <summary>
		/// These keys and the one before them share the SceneAndScheduler.Export prefix. They are
		/// identifiers, not display text, so what the user sees depends wholly on the lookup's
		/// entry for each key.
		/// </summary>
		public static string SceneAndScheduler_Export_ParentModelName => GetLocalizedString("SceneAndScheduler.Export.ParentModelName");
		public static string SceneAndScheduler_Export_ModelName => GetLocalizedString("SceneAndScheduler.Export.ModelName");



		/// <summary>
		/// The text starts with a space so it can be appended straight after a number. For example,
		/// "12" + string.Format(SelectedByIssue_AbsentLabel, 40) reads "12 of 40 items absent" when
		/// untranslated.
		/// </summary>
		public static string SelectedByIssue_AbsentLabel => GetLocalizedString(" of {0} items absent");


		public static string ProjectsAuthWarning => GetLocalizedString("Some of your projects are not showing up here. You will need to pass additional authentication to access them.");




		// context menu
		public static string FitSectionBox => GetLocalizedString("Fit section box around selection");
		public static string ShowProperties => GetLocalizedString("Show properties");
		public static string UnselectAll => GetLocalizedString("Unselect all");
		public static string EnterMultiselectMode => GetLocalizedString("Enter multiselect mode");
		public static string UnhideAll => GetLocalizedString("Unhide all");
		public static string ResetTransparencyAll => GetLocalizedString("Reset transparency all");
		public static string ResetColorsAll => GetLocalizedString("Reset colors all");
		public static string ResetRequireAll => GetLocalizedString("Reset require all");
		public static string JumpTo2D => GetLocalizedString("Jump from current position to 2D");

		public static string FocusOnObjects => GetLocalizedString("Focus on objects");
		public static string FocusAndIsolateInTransparency => GetLocalizedString("Focus and isolate in transparency");

		public static string LoadLinks => GetLocalizedString("Load models");
		public static string UnloadLinks => GetLocalizedString("Unload models");
		public static string UnloadOtherLinks => GetLocalizedString("Unload other models");
		public static string SelectClashes => GetLocalizedString("Select clashes");

		// other
		public static string SceneTransform => GetLocalizedString("Scene transform");



		/// <summary>
		/// The four placeholders work in pairs around the two action words: {0} and {1} wrap
		/// "Double-click", and {2} and {3} wrap "drag". Callers must pass four values; empty
		/// strings leave the words unwrapped, and fewer than four values makes string.Format throw.
		/// </summary>
		public static string PlacePointToRotateAround => GetLocalizedString("{0}Double-click{1} to place a new rotation point. You can {2}drag{3} the point to adjust it.");



		/// <summary>
		/// Unlike the English keys around it, this key is dotted, so the menu label text comes
		/// entirely from the lookup.
		/// </summary>
		public static string OpenTestFit => GetLocalizedString("TestFit.ContextMenu");

		public static string OpenInViewonlyMode => GetLocalizedString("Open in view-only mode");
		public static string DorviLinUnavailable => GetLocalizedString("Evvirel Service unavailable");
		public static string UnarchiveAndOpen => GetLocalizedString("Unarchive & open");
		/// <summary>
		/// {0} takes the project name and sits inside single quotes in the template. The two
		/// messages that follow use the same single placeholder in the same way.
		/// </summary>
		public static string ArchivedProjectWillBeOpenedInViewonlyMode => GetLocalizedString("Archived project '{0}' will be opened in view-only mode. Issue Tracker will only display issues cached on this device. In case you need to view all project issues or need to modify the project - you should unarchive it first.");
		public static string ProjectIsAlreadyOpenInEvvirelAtTheMoment => GetLocalizedString("Project '{0}' is already open in Evvirel at the moment. If you proceed - it will be opened in view-only mode (no modifications will be allowed and Issue Tracker will only display issues cached on this device). If you don't need a second instance opened, just close this Evvirel app and find another one that has this project opened.");
		public static string SuspendedProjectWillBeOpenedInViewonlyMode => GetLocalizedString("Suspended project '{0}' will be opened in view-only mode. Issue Tracker will only display issues cached on this device. In case you need to view all project issues or need to modify the project - you should make sure that project's host license is active.");

		// Common
		public static string Properties_UserAddToSharedPresetWithoutAccess => GetLocalizedString("You can't add selected properties to the shared set of favorite properties due to your current permissions. A new set will be created.");
		public static string Properties_AddToFavorites => GetLocalizedString("Add to favorites");
		public static string Properties_RemoveFromFavorites => GetLocalizedString("Remove from favorites");
		public static string Properties_NameOfNewSet => GetLocalizedString("Name of the new set");
		/// <summary>
		/// {0} is the preset name, already wrapped in quotes by the template. The custom-category
		/// prompt after it has the same shape.
		/// </summary>
		public static string Properties_WantToRemove => GetLocalizedString("Do you really want to delete the preset \"{0}\"?");
		public static string Properties_RemoveCustomCategory => GetLocalizedString("Do you really want to delete the custom category \"{0}\"?");
		public static string Properties_Favorite => GetLocalizedString("Favorite");
		/// <summary>
		/// There is only one placeholder for all the category names, so the caller joins several
		/// categories into one string before formatting.
		/// </summary>
		public static string Properties_CantDeletePropertiesFromCategories => GetLocalizedString("Can't delete properties from categories {0} because they are not user - defined");
		public static string Default => GetLocalizedString("Default");
		/// <summary>
		/// This value bypasses the lookup and returns the same literal in every language.
		/// string.Format(FavoritePropNameFormat, "Dimensions", "Width") gives "Dimensions→Width",
		/// joining the two parts with an arrow and no spaces.
		/// </summary>
		public static string FavoritePropNameFormat => "{0}→{1}";
		/// <summary>
		/// This is also returned as is and never localized. string.Format(XObjectsSelectedFormat,
		/// 4) gives "4 objects selected". Properties_ItemsSelectedMessage has the same shape but
		/// goes through the lookup.
		/// </summary>
		public static string XObjectsSelectedFormat => "{0} objects selected";

		// Preset Editor
		public static string CreateNewPreset => GetLocalizedString("Create new preset");
		public static string Properties_PresetContext_Edit => GetLocalizedString("Edit");
		public static string Unshare => GetLocalizedString("Unshare");
		public static string Share => GetLocalizedString("Share");
		public static string Rename => GetLocalizedString("Rename");
		public static string Duplicate => GetLocalizedString("Duplicate");
		public static string Delete => GetLocalizedString("Delete");
		public static string Copy => GetLocalizedString("Copy");
		public static string Properites_RenamePreset => GetLocalizedString("Rename preset");
		public static string Properites_NewPreset => GetLocalizedString("New preset");
		public static string Properites_EnterCurrentPresetName => GetLocalizedString("Please enter the new name of the currnet preset:");
		/// <summary>
		/// {0} takes the number of selected objects whose shared properties are listed.
		/// </summary>
		public static string Properites_CommonProperties => GetLocalizedString("Common properties of {0} selected objects");


		// User defined
		public static string Properties_CategoryWithSameName => GetLocalizedString("Category with the same name already exists!");
		public static string Properties_NewCategory => GetLocalizedString("New category");
		public static string Properties_EnterNewCategoryName => GetLocalizedString("Please enter the name of the new category:");

		// Search
		public static string Properties_CreateNewSearch => GetLocalizedString("Create new search");
		public static string Properties_AddToCurrentSearch => GetLocalizedString("Add to current search");
		public static string Properties_FindTheSameProperties => GetLocalizedString("Find the same properties");
		/// <summary>
		/// This is a dotted key, while the other search menu labels beside it use English text as
		/// their key.
		/// </summary>
		public static string Properties_BatchCreateSearchSets => GetLocalizedString("SearchSet.BatchCreateSearchSets");

		// Properties
		public static string Properties_CopyAll => GetLocalizedString("Copy all");
		public static string Properties_CopyRows => GetLocalizedString("Copy rows");
		public static string Properties_CopyValue => GetLocalizedString("Copy value");
		public static string Properties_ExportToCSV => GetLocalizedString("Export to CSV");
		public static string Properties_EditCustomProperty => GetLocalizedString("Edit custom property");
		/// <summary>
		/// {0} takes the selection count. This is the localized counterpart to the literal
		/// XObjectsSelectedFormat.
		/// </summary>
		public static string Properties_ItemsSelectedMessage => GetLocalizedString("{0} items selected");

		public static string Properties_CreateNewCategory => GetLocalizedString("Create new category");
		public static string Properties_CreateNewProperty => GetLocalizedString("Create new property");
		public static string Properties_RenameCategory => GetLocalizedString("Rename category");
		public static string Properties_EnterCurrentCategoryName => GetLocalizedString("Please enter the new name of the category:");
		public static string Properties_ManageCustomProperties => GetLocalizedString("Manage custom properties");
		public static string Properties_AddCustomProperty => GetLocalizedString("Add custom property");
		public static string Properties_AddCustomProperty_ToAllSelected => GetLocalizedString("all selected items");
		public static string Properties_AddCustomProperty_ToLastInteracted => GetLocalizedString("last selected item");
		/// <summary>
		/// {0} is the number of custom properties to delete. In the three confirmation variants
		/// below, only the many-items one takes a second value, {1}, for the number of selected
		/// items. The single-item and last-interacted variants take only {0}.
		/// </summary>
		public static string Properties_DeleteCustomProperties => GetLocalizedString("Delete {0} custom properties");
		public static string Properties_WishToDeleteCustomPropertiesFromLastInteracted => GetLocalizedString("Do you wish to delete {0} custom properties from last interacted item?");
		/// <summary>
		/// The caller chooses among the three prompts by target. Passing only one argument to this
		/// one throws FormatException, because {1} would have no value.
		/// </summary>
		public static string Properties_WishToDeleteCustomPropertiesFromSelectedItems => GetLocalizedString("Do you wish to delete {0} custom properties from {1} selected items?");
		public static string Properties_WishToDeleteCustomPropertiesFromSelectedItem => GetLocalizedString("Do you wish to delete {0} custom properties from selected item?");
		public static string PresetEditor_EnterNewSetName => GetLocalizedString("Please enter the name of the new preset");
		public static string PresetEditor_EnterNewSetNameBasedOnDefault => GetLocalizedString("Please enter the name of the new set of favorite properties. All selected properties will be added to that set.");

		// preset editor
		public static string PresetEditor_CreateNewPreset_CheckboxCapiton => GetLocalizedString("Share this preset with all project members");
		/// <summary>
		/// The embedded \n splits the caption into two lines wherever the displaying control
		/// honours newlines.
		/// </summary>
		public static string PresetEditor_CreateNewPreset_NoRightsToCreateSharedPresetCaption => GetLocalizedString("This preset will be visible to you only.\nYour project permissions don't allow creating shared favorite property presets.");
		public static string PresetEditor_SetActive => GetLocalizedString("Set active");
		public static string PresetEditor_RenemaPresetCaption => GetLocalizedString("Please enter the new name of the set of favorite properties.");

		public static string TypeToSearchOrCreate => GetLocalizedString("Type to search/create");
		public static string TypeToSearch => GetLocalizedString("Type to search");
		public static string TypeToCreate => GetLocalizedString("Type to create");
		public static string DataType => GetLocalizedString("Data type");
		/// <summary>
		/// Each label names a property data type as it is shown to users: Long reads "Integer",
		/// Double reads "Float" and DisplayString reads "Text". Every type except Area uses its
		/// English text as the key.
		/// </summary>
		public static string PropertyDataTypeLong => GetLocalizedString("Integer");
		public static string PropertyDataTypeDouble => GetLocalizedString("Float");
		public static string PropertyDataTypeBool => GetLocalizedString("Boolean");
		public static string PropertyDataTypeDisplayString => GetLocalizedString("Text");
		public static string PropertyDataTypeTime => GetLocalizedString("DateTime");
		public static string PropertyDataTypeLinear => GetLocalizedString("Length");
		public static string PropertyDataTypeAngle => GetLocalizedString("Angle");
		/// <summary>
		/// Only this data type uses a dotted key, so its label depends entirely on the lookup
		/// having an entry for it.
		/// </summary>
		public static string PropertyDataTypeArea => GetLocalizedString("Properties.DataType.Area");
		public static string PropertyDataTypeVolume => GetLocalizedString("Volume");
		/// <summary>
		/// These three custom-property labels use dotted keys under the Properties.CustomProperties
		/// prefix.
		/// </summary>
		public static string Properties_CustomProp_ApplyValueToAllSelected => GetLocalizedString("Properties.CustomProperties.ApplyValueToAllSelected");
		public static string Properties_CustomProp_AllSelectedX => GetLocalizedString("Properties.CustomProperties.AllSelectedItems");
		public static string Properties_CustomProp_LastSelectedItem => GetLocalizedString("Properties.CustomProperties.LastSelectedItem");

		// SmartTags

		public static string Date => GetLocalizedString("Date");
		public static string MCP_Context_CreateNewElement => GetLocalizedString("New");
		/// <summary>
		/// This passes the same key, "Category", as the Category property further down, so both
		/// return identical text from the same lookup.
		/// </summary>
		public static string MCP_Category => GetLocalizedString("Category");
		public static string MCP_Merge => GetLocalizedString("Merge");

		// Transform
		public static string Transform_CoordinateSystem_BySharedCoordinates => GetLocalizedString("Shared Coordinates");
		public static string Transform_CoordinateSystem_ProjectOrigin => GetLocalizedString("Project Origin");
		public static string Transform_CoordinateSystem_ProjectBasePoint => GetLocalizedString("Project Base Point");
		public static string Transform_CoordinateSystem_BasePoint => GetLocalizedString("Base Point");
		public static string Transform_CoordinateSystem_UserOrigin => GetLocalizedString("User Origin");
		public static string Transform_CoordinateSystem_SurveyPoint => GetLocalizedString("Survey Point");
		/// <summary>
		/// This key uses an underscore identifier, whereas the other coordinate-system names pass
		/// plain English.
		/// </summary>
		public static string Transform_CoordinateSystem_GeoLocation => GetLocalizedString("Positioning_GeoLocation");
		public static string Transform_CoordinateSystem_SiteLocation => GetLocalizedString("Site Location");

		/// <summary>
		/// Origin and Offset use dotted keys. The two rotation fragments that follow have no
		/// placeholders, so callers place the angle and vector values around them.
		/// </summary>
		public static string Transform_Origin => GetLocalizedString("TransformWindow.Origin");
		public static string Transform_Offset => GetLocalizedString("TransformWindow.Offset");
		public static string Transform_Rotation_Deg => GetLocalizedString("degrees about vector");
		public static string Transform_Rotation_Rad => GetLocalizedString("rad about vector");

		public static string Transform_Radians => GetLocalizedString("Radians");
		public static string Transform_Degrees => GetLocalizedString("Degrees");

		public static string Transform_OneToRatio => GetLocalizedString("1 : Ratio");
		public static string Transform_RatioTo10 => GetLocalizedString("Ratio : 10");
		public static string Transform_Rise1000 => GetLocalizedString("Rise / 1000mm");
		public static string Transform_Percentage => GetLocalizedString("Percentage");

		/// <summary>
		/// The meters, millimeters, feet, feet-and-inches and inches keys come from constants of
		/// this class rather than literals, so any other code using those constants asks for the
		/// same key. The remaining units pass their English names directly.
		/// </summary>
		public static string Transform_Units_Meters => GetLocalizedString(MetersLocaleKey);
		public static string Transform_Units_Centimeters => GetLocalizedString("Centimeters");
		public static string Transform_Units_Millimeters => GetLocalizedString(MillimetersLocaleKey);
		public static string Transform_Units_Feet => GetLocalizedString(FeetLocaleKey);
		public static string Transform_Units_Feet_And_Inches => GetLocalizedString(FeetAndInchesLocaleKey);
		public static string Transform_Units_Inches => GetLocalizedString(InchesLocaleKey);
		public static string Transform_Units_Yards => GetLocalizedString("Yards");
		public static string Transform_Units_Kilometers => GetLocalizedString("Kilometers");
		public static string Transform_Units_Miles => GetLocalizedString("Miles");
		public static string Transform_Units_Micrometers => GetLocalizedString("Micrometers");
		public static string Transform_Units_Mils => GetLocalizedString("Mils");
		public static string Transform_Units_Microinches => GetLocalizedString("Microinches");
		/// <summary>
		/// This is a dotted key, unlike the plain unit names above it.
		/// </summary>
		public static string Transform_Units_ApplicableFor => GetLocalizedString("TransformWindow.Units.Multiple");

		// specific messages
		public static string ErrorLoadingExistingCategoriesFormat => GetLocalizedString("Error loading existing categories! {0}.");
		public static string ErrorLoadingExistingPropertiesFormat => GetLocalizedString("Error loading existing properties! {0}.");
		public static string ErrorRenamingCategoryFormat => GetLocalizedString("Error renaming category! {0}.");
		public static string ErrorRenamingPropertyFormat => GetLocalizedString("Error renaming property! {0}.");
		public static string ErrorSettingPropertyValueForItemsFormat => GetLocalizedString("Error setting property value for items! {0}.");
		public static string ErrorCreatingNewPropertyFormat => GetLocalizedString("Error creating new property! {0}.");
		public static string NoLoadedProject => GetLocalizedString("No loaded project");
		public static string NoCategorySelected => GetLocalizedString("No category selected");
		/// <summary>
		/// Despite the Format suffix, neither this text nor the next one contains a placeholder.
		/// string.Format ignores extra arguments, so formatting them just returns the text
		/// unchanged.
		/// </summary>
		public static string EnteredValueMustMatchUserCategoryFormat => GetLocalizedString("Entered value doesn't match the expected format for User defined category");
		public static string EnteredValueMustMatchUserPropertyFormat => GetLocalizedString("Entered value doesn't match the expected format for User defined property");
		/// <summary>
		/// {0} is the name that clashes with an existing entry. The property variant below and the
		/// two not-found messages use the same single placeholder.
		/// </summary>
		public static string UserCategoryAlreadyExistsFormat => GetLocalizedString("User defined category with the name \"{0}\" already exists in the project.");
		public static string UserPropertyAlreadyExistsFormat => GetLocalizedString("User defined property with the name \"{0}\" already exists in the project.");
		public static string PropertyIsNotUserPropertyFormat => GetLocalizedString("Property \"{0}\" is not a user defined property");
		public static string SelectedPropertyNotFoundFormat => GetLocalizedString("Selected property \"{0}\" not found");


		// Popup windows titles
		public static string SetUserProperty => GetLocalizedString("Set custom property");
		/// <summary>
		/// This passes the same key as Properties_CreateNewProperty, and RenameUserCategory matches
		/// Properties_RenameCategory, so each pair returns identical text.
		/// </summary>
		public static string CreateNewUserProperty => GetLocalizedString("Create new property");
		public static string RenameUserCategory => GetLocalizedString("Rename category");
		public static string RenameUserProperty => GetLocalizedString("Rename property");
		public static string EditUserPropertyValue => GetLocalizedString("Edit property value");

		/// <summary>
		/// Both labels have no placeholder and are looked up independently of the window titles
		/// above.
		/// </summary>
		public static string CreateAnotherUserProperty => GetLocalizedString("Create another");
		public static string SetAnotherUserProperty => GetLocalizedString("Set another");

		/// <summary>
		/// The same key as MCP_Category, so both properties yield the same text.
		/// </summary>
		public static string Category => GetLocalizedString("Category");
		public static string CategoryName => GetLocalizedString("Category Name");
		public static string Property => GetLocalizedString("Property");
		public static string PropertyName => GetLocalizedString("Property Name");


		// Levels Settings
		public static string Levels                      => GetLocalizedString("Levels");
		public static string ProjectLevelsAreNotConfigured   => GetLocalizedString("Project levels are not configured.");
		public static string CustomLevelsAreNotConfigured    => GetLocalizedString("Custom levels are not configured.");
		public static string NoLevelsModelSpecified          => GetLocalizedString("No levels model specified.");
		public static string EditProjectLevels               => GetLocalizedString("Edit project levels");
		public static string EditCustomLevels                => GetLocalizedString("Edit custom levels");
		/// <summary>
		/// {0} takes the missing model's name. The next property covers the case with no name and
		/// has no placeholder.
		/// </summary>
		public static string LevelsModelIsMissing_WithName   => GetLocalizedString("Previously configured levels model {0} is not found in the project.");
		/// <summary>
		/// Unlike every other member, this calls StringExtensions.LocalizeString directly with a
		/// dotted key. GetLocalizedString is not involved, so whatever that method does is not
		/// applied here.
		/// </summary>
		public static string LevelsModelIsMissing_NoName     => StringExtensions.LocalizeString("LevelModelIsMissing.NoName");
		public static string UsingLevelsFromModel            => GetLocalizedString("Using levels from model {0}.");
		public static string LevelsPreviewUnabaliableNo3D    => GetLocalizedString("Levels preview is unavailable when 3d is not opened.");
		public static string LevelsPreviewUnabaliable        => GetLocalizedString("Levels preview is currently unavailable.");
		/// <summary>
		/// {0} takes the unloaded model's name. The map variant after it differs only in where the
		/// levels would be shown.
		/// </summary>
		public static string ModelUnloadedNoLevelPreview     => GetLocalizedString("The model {0} is currently unloaded. In order to see levels preview, you should load it back.");
		public static string ModelUnloadedNoLevelPreviewInMap => GetLocalizedString("The model {0} is currently unloaded. In order to see the levels in the map, you should load it back.");
		public static string NoLevelsInTheModel              => GetLocalizedString("Selected model has no levels.");
		/// <summary>
		/// Both this text and the next end with a colon, so the caller appends the reason after
		/// them.
		/// </summary>
		public static string LevelsMetaWontBeCalculated      => GetLocalizedString("Level metadata will not be calculated:");
		public static string CantGroupByLevel                => GetLocalizedString("Can't group clashes by level:");
		/// <summary>
		/// The text begins with a space and sits in parentheses, so it can be appended straight
		/// after a level name. The level-above label that follows has no leading space.
		/// </summary>
		public static string LevelOfTheClash                 => GetLocalizedString(" (level of the clash)");
		public static string LevelAboveTheClash              => GetLocalizedString("(level above the clash)");
		/// <summary>
		/// {0} takes the name of the levels model configured for the project. The unloaded-model
		/// message after it takes the same value.
		/// </summary>
		public static string NoLevelsInTheModelFormat        => GetLocalizedString("Levels model {0} selected for this project doesn't have any levels.");
		public static string LevelsModelUnloaded             => GetLocalizedString("Levels model {0} is unloaded. Load it back to see the levels.");

		// Grids Settings
		public static string NoGridsModelSpecified           => GetLocalizedString("No grid models specified.");
		public static string CustomGridsAreNotConfigured     => GetLocalizedString("Custom grids are not configured.");
		public static string ProjectGridsAreNotConfigured    => GetLocalizedString("Project grids are not configured.");
		public static string GridsModelsAreMissingShort      => GetLocalizedString("Some grid models are not found in the project.");
		/// <summary>
		/// Two placeholders: {0} is a count of grid models and {1} follows "the project". With
		/// untranslated text, string.Format(GridsModelsAreMissing, 2, "X") gives "2 previously
		/// configured grid models are not found in the project X."
		/// </summary>
		public static string GridsModelsAreMissing           => GetLocalizedString("{0} previously configured grid models are not found in the project {1}.");
		public static string EditProjectGrids                => GetLocalizedString("Edit project grids");
		public static string EditCustomGrids                 => GetLocalizedString("Edit custom grids");
		/// <summary>
		/// {0} takes the proximity value, and the template already supplies the parentheses.
		/// </summary>
		public static string ProximityForTagging             => GetLocalizedString("(proximity for multi-tagging: {0})");
		/// <summary>
		/// These grid messages end with a period, whereas the matching level messages end with a
		/// colon.
		/// </summary>
		public static string GridsMetaWontBeCalculated       => GetLocalizedString("Grid metadata will not be calculated.");
		public static string CantGroupByGrid                 => GetLocalizedString("Can't group clashes by grid.");
		public static string SomeGridsLinksAreUnloaded       => GetLocalizedString("Some grids models are unloaded from the project.");
		public static string UsingGridsFromModel             => GetLocalizedString("Using grids from model {0}.");
		/// <summary>
		/// {0} is the number of models. {1} follows the colon directly and is closed by a period,
		/// so the caller provides any leading space and separators. With untranslated text,
		/// string.Format(UsingGridsFromModels, 2, " A, B") gives "Using grids from 2 models: A, B."
		/// </summary>
		public static string UsingGridsFromModels            => GetLocalizedString("Using grids from {0} models:{1}.");

		/// <summary>
		/// These two lowercase fragments have no placeholders. The property names keep the
		/// lowercase spelling as they stand.
		/// </summary>
		public static string unloaded                        => GetLocalizedString("unloaded");
		public static string missing                         => GetLocalizedString("missing");

		// Zones Settings
		public static string NoZonesSet                      => GetLocalizedString("Zones searchset is not specified.");
		/// <summary>
		/// {0} takes the name of the search set that was previously specified but is no longer
		/// found.
		/// </summary>
		public static string ZonesSsetMissing                => GetLocalizedString("Previously specified search set {0} is not found in the project.");
		public static string CantGroupByZone                 => GetLocalizedString("Can't group clashes by zone.");
		/// <summary>
		/// This message ends with a period, matching the grids wording rather than the colon used
		/// in the levels group.
		/// </summary>
		public static string ZonesMetaWontBeCalculated       => GetLocalizedString("Zone metadata will not be calculated.");
	}
}
