/*
 * Drives the panel for importing settings from another project into a new one. Switching the
 * import checkbox on creates an Options object, which starts the project picker's list load. The
 * picker's events and an async rights request then move VisualState from LoadingProjectList
 * through ProjectListHasLoaded and LoadingOptions to OptionsHaveLoaded. The loaded rights decide
 * how each of the 13 option rows and the warnings are drawn. Model changes only set a dirty flag
 * and raise OnWasChanged, and the widgets are rebuilt when the owner calls Tick. Initialize must
 * run first, because it wires every handler and stores the license controller that the rights
 * request reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;
using UnityEngine.UI;

using amazon.lib;
using Localization;
using input2;

using ui5;

namespace settings.transfer.import
{
	[Serializable]
	public sealed class ImportSettingsController
	{
		/// <summary>
		/// Widgets for one option row. Repaint sets the checkbox to 0 for unchecked, 1 for checked
		/// and 2 for denied.
		/// </summary>
		[Serializable]
		struct OptionView
		{
			public CanvasGroup blocker;
			public MultistateArea5 checkbox;
			public Area5 warning;
			public StaticTooltip tooltip;
		}

		/// <summary>
		/// Stage of the import flow, which Repaint turns into widget visibility. An options error
		/// is kept as LoadingOptions plus a non-empty OptionsError, and Retry and CancelRetry test
		/// for exactly that pair.
		/// </summary>
		public enum VisualStateEnum
		{
			None = -1,

			ProjectListErrorHasOccured = 0,
			LoadingProjectList = 1,
			ProjectListHasLoaded = 2,
			LoadingOptions = 3,
			OptionsHaveLoaded = 4,
			EditingOptions = 5,
		}

		#region Model
		/// <summary>
		/// Raised on every FireRepaintRequest, before the widgets change; they are updated only on
		/// the next Tick.
		/// </summary>
		public event Action OnWasChanged;

		private VisualStateEnum _visualState = VisualStateEnum.None;
		public VisualStateEnum VisualState
		{
			get { return _visualState; }
			set {
				if(_visualState == value) return;
				_visualState = value;
				FireRepaintRequest();
			}
		}

		private Options _options;
		/// <summary>
		/// Replacing the options cancels any rights request in flight. Rights and error are reset
		/// through their fields, so the OptionsError setter cannot switch VisualState to
		/// ProjectListHasLoaded. New options are then handed to the picker and the project list is
		/// reloaded; null clears the picker and returns to None.
		/// </summary>
		public Options Options
		{
			get { return _options; }
			private set {
				if(_options == value) return;
				_options = value;
				CancelCurrentRequest();
				_optionsRights = null;
				_optionsError = string.Empty;
				if(_options != null)
				{
					projectsPicker.SetOptions(_options);
					projectsPicker.LoadProjectList();
				}
				else 
				{
					projectsPicker.Clear();
					VisualState = VisualStateEnum.None;
				}
			}
		}

		private TransferSettings.Responce _optionsRights;
		public TransferSettings.Responce OptionsRights
		{
			get { return _optionsRights; }
			private set {
				if(_optionsRights == value) return;
				_optionsRights = value;
				FireRepaintRequest();
			}
		}

		private bool _doesImportProjectSettings = false;
		/// <summary>
		/// Switching on creates fresh Options, and switching off drops them, which clears the
		/// picker. When publishing to a shared location, CustomObjectProperties is unchecked
		/// straight away, matching the IsPublishToSharedLocation rule.
		/// </summary>
		public bool DoesImportProjectSettings
		{
			get { return _doesImportProjectSettings; }
			private set {
				if(_doesImportProjectSettings == value) return;
				_doesImportProjectSettings = value;

				Options = _doesImportProjectSettings ? new Options(true) : null;
				if(_doesImportProjectSettings && IsPublishToSharedLocation)
				{
					Options.SetOption(OptionType.CustomObjectProperties, false);
				}
				FireRepaintRequest();
			}
		}

		private bool _isPublishToSharedLocation;
		/// <summary>
		/// Keeps CustomObjectProperties checked only when not publishing to a shared location. For
		/// example, setting true unchecks it, and setting false again checks it. With no Options
		/// nothing is changed.
		/// </summary>
		public bool IsPublishToSharedLocation
		{
			get { return _isPublishToSharedLocation; }
			set { 
				if(_isPublishToSharedLocation == value) return;
				_isPublishToSharedLocation = value;

				Options?.SetOption(OptionType.CustomObjectProperties, !_isPublishToSharedLocation);
				FireRepaintRequest();
			}
		}

		private string _optionsError;
		/// <summary>
		/// An empty value maps to ProjectListHasLoaded and any text maps to LoadingOptions. Repaint
		/// then shows the message with retry and cancel, and hides the combobox and the options
		/// spinner.
		/// </summary>
		public string OptionsError
		{
			get { return _optionsError; }
			private set {
				if(_optionsError == value) return;
				_optionsError = value;
				VisualState = string.IsNullOrEmpty(_optionsError) ? VisualStateEnum.ProjectListHasLoaded : VisualStateEnum.LoadingOptions;
				FireRepaintRequest();
			}
		}

		private string _optionDescription;
		/// <summary>
		/// Text for the warning box; any non-empty value opens the box, and the close button
		/// empties it.
		/// </summary>
		public string OptionDescription
		{
			get { return _optionDescription; }
			private set {
				if(_optionDescription == value) return;
				_optionDescription = value;
				FireRepaintRequest();
			}
		}

		//serialization
		[Header("Common")]
		[SerializeField] private MultistateArea5 doesImportProjectSettingsElement;
		[SerializeField] private Area5 needAuthenticationWarningElement;

		[Header("Project list")]
		[SerializeField] private RectTransform projectsComboboxHolder;
		[SerializeField] private NewProjectProjectPicker projectsPicker;
		[SerializeField] private RectTransform projectsListIndicatorHolder;
		[SerializeField] private RectTransform messageHolder;
		[SerializeField] private Text messageElement;
		[SerializeField] private Button retryElement;
		[SerializeField] private Button cancelRetryElement;

		[Header("Loading options")]
		[SerializeField] private Button editOptionsElement;
		[SerializeField] private RectTransform optionsIndicatorHolder;
		[SerializeField] private Area5 warningIconElement;

		[Header("Options panel")]
		[SerializeField] private Canvas editOptionsHolder;
		[SerializeField] private Text titleElement;
		[SerializeField] private Button okElement;

		[Header("options")]
		[SerializeField] private OptionView usersPermissions;
		[SerializeField] private OptionView issueTags;
		[SerializeField] private OptionView clashSyncSettings;
		[SerializeField] private OptionView customObjectsProperties;
		[SerializeField] private OptionView reports;
		[SerializeField] private OptionView sharedIssuePresets;
		[SerializeField] private OptionView sharedSearchSets;
		[SerializeField] private OptionView sharedFavoriteProperties;
		[SerializeField] private OptionView stampTemplates;
		[SerializeField] private OptionView viewpoints;
		[SerializeField] private OptionView dashboards;
		[SerializeField] private OptionView sharedAppearanceTemplates;
		[SerializeField] private OptionView issueWorkflows;

		[Header("Warning message")]
		[SerializeField] private Canvas warningHolder;
		[SerializeField] private Text warningElement;
		[SerializeField] private Button closeWarningElement;
		#endregion

		#region view
		/// <summary>
		/// Lets many model changes in one frame cost a single Repaint.
		/// </summary>
		private bool doesNeedRepaint = false;
		public void FireRepaintRequest()
		{
			doesNeedRepaint = true;
			OnWasChanged?.Invoke();
		}

		/// <summary>
		/// The owner is expected to call this regularly; without it, model changes never reach the
		/// widgets.
		/// </summary>
		public void Tick()
		{
			if(!doesNeedRepaint) return;
			Repaint();
			doesNeedRepaint = false;
		}

		/// <summary>
		/// Recomputes every widget from the current model instead of tracking which parts changed.
		/// </summary>
		private void Repaint()
		{
			doesImportProjectSettingsElement.State = DoesImportProjectSettings ? 1 : 0;
			var is_need_authentication_warning_visible = licenses.LicensesHelper.DoesAuthenticationNeed && DoesImportProjectSettings;
			needAuthenticationWarningElement.gameObject.SetActive(is_need_authentication_warning_visible);
			// The list indicator stays visible on a list error as well as while the list is
			// loading.
			projectsListIndicatorHolder.gameObject.SetActive(VisualState == VisualStateEnum.LoadingProjectList || VisualState == VisualStateEnum.ProjectListErrorHasOccured);

			// Example: VisualState LoadingOptions with OptionsError set gives is_need_retry true.
			// The message, retry and cancel are shown, and below the combobox and the spinner are
			// hidden.
			var is_need_retry = VisualState == VisualStateEnum.ProjectListErrorHasOccured || !string.IsNullOrEmpty(OptionsError);
			messageElement.text = OptionsError;
			messageHolder.gameObject.SetActive(!string.IsNullOrEmpty(OptionsError));
			retryElement.gameObject.SetActive(is_need_retry);
			cancelRetryElement.gameObject.SetActive(!string.IsNullOrEmpty(OptionsError));

			// The combobox shows only in the three states after the list has loaded, and only
			// while no retry is pending.
			var choose_combobox = !is_need_retry && (VisualState == VisualStateEnum.ProjectListHasLoaded || VisualState == VisualStateEnum.LoadingOptions || VisualState == VisualStateEnum.OptionsHaveLoaded);
			projectsComboboxHolder.gameObject.SetActive(choose_combobox);
			optionsIndicatorHolder.gameObject.SetActive(VisualState == VisualStateEnum.LoadingOptions && !is_need_retry);
			
			editOptionsElement.gameObject.SetActive(VisualState == VisualStateEnum.OptionsHaveLoaded);
			// Shows the warning icon once rights exist and any of the 13 types is not ALLOW.
			// CustomObjectProperties counts as allowed when publishing to a shared location, since
			// that option is unchecked then.
			bool need_warning = OptionsRights != null && !(
				OptionsRights.GetRights(OptionType.ClashSyncSettings) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.Dashboards) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.Reports) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.SharedIssueFilters) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.StampTemplates) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.Tags) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.UsersAndPermissions) == TransferSettings.Responce.Right.ALLOW &&
				(IsPublishToSharedLocation || OptionsRights.GetRights(OptionType.CustomObjectProperties) == TransferSettings.Responce.Right.ALLOW) &&
				OptionsRights.GetRights(OptionType.SharedSearchSets) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.SharedFavoriteProperties) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.Viewpoints) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.SharedAppearanceTemplates) == TransferSettings.Responce.Right.ALLOW &&
				OptionsRights.GetRights(OptionType.IssueWorkflows) == TransferSettings.Responce.Right.ALLOW);
			warningIconElement.gameObject.SetActive(need_warning);
			
			// The options panel is open only in EditingOptions; the OK button goes back to
			// OptionsHaveLoaded.
			editOptionsHolder.enabled = VisualState == VisualStateEnum.EditingOptions;

			var title_text = aux.UserText.GetLocalizedString("Select what to import from '{0}'");
			// The title falls back to an empty name when there are no options or no source project
			// yet.
			var source_name = (Options != null && Options.sourceProject != null) ? Options.sourceProject.nameStr : string.Empty;
			titleElement.text = string.Format(title_text, source_name);

			Repaint(usersPermissions, OptionType.UsersAndPermissions);
			Repaint(issueTags, OptionType.Tags);
			Repaint(clashSyncSettings, OptionType.ClashSyncSettings);
			Repaint(customObjectsProperties, OptionType.CustomObjectProperties);
			Repaint(reports, OptionType.Reports);
			Repaint(sharedIssuePresets, OptionType.SharedIssueFilters);
			Repaint(sharedSearchSets, OptionType.SharedSearchSets);
			Repaint(sharedFavoriteProperties, OptionType.SharedFavoriteProperties);
			Repaint(stampTemplates, OptionType.StampTemplates);
			Repaint(viewpoints, OptionType.Viewpoints);
			Repaint(dashboards, OptionType.Dashboards);
			Repaint(sharedAppearanceTemplates, OptionType.SharedAppearanceTemplates);
			Repaint(issueWorkflows, OptionType.IssueWorkflows);

			// Runs after the row repaints, so this row's blocker depends only on the
			// shared-location flag.
			customObjectsProperties.blocker.gameObject.SetActive(!IsPublishToSharedLocation);

			RepaintWarningBox();
		}

		/// <summary>
		/// Leaves the row as it is until rights have been set.
		/// </summary>
		private void Repaint(OptionView view, OptionType type)
		{
			// Returning early also leaves the row's blocker and warning icon untouched.
			if (OptionsRights == null) return;
			// Only the SharedSearchSets row is made non-interactable, and only while
			// SharedAppearanceTemplates is checked; every other row stays interactable.
			Func<bool> isOptionBlocked = () =>
			{
				if (type == OptionType.SharedSearchSets) return Options?.IsChecked(OptionType.SharedAppearanceTemplates) ?? false;
				return false;
			};

			var right = OptionsRights.GetRights(type);
			var is_blocked = right == TransferSettings.Responce.Right.DENY;
			// DENY outranks the option value, so a denied row reads 2 even if Options has it
			// checked. With no Options an allowed row reads 0.
			view.checkbox.State = is_blocked ? 2 : (Options?.IsChecked(type) ?? false) ? 1 : 0;

			view.blocker.interactable = !isOptionBlocked();

			// The icon's click text comes from Initialize, which has text only for Reports and
			// Dashboards. For other types the description stays empty and no box opens.
			var need_warning = right == TransferSettings.Responce.Right.NO_LICENSE || right == TransferSettings.Responce.Right.ALLOW_ONLY_YOURS;
			view.warning.gameObject.SetActive(need_warning);
		}

		private void RepaintWarningBox()
		{
			warningHolder.enabled = !string.IsNullOrEmpty(OptionDescription);
			warningElement.text = OptionDescription;
		}
		#endregion

		#region Handler
		/// <summary>
		/// Read only by FireLoadOptionsRequest for the current license uuid. Without it, no rights
		/// request is sent.
		/// </summary>
		private licenses.LicensesController licensesController;
		/// <summary>
		/// Each call adds a further set of handlers; none are removed. The shared-location flag is
		/// written to its field, so Options and the repaint flag are not touched.
		/// </summary>
		public void Initialize(licenses.LicensesController licensesController, bool isPublishToSharedLocation)
		{
			this.licensesController = licensesController;
			_isPublishToSharedLocation = isPublishToSharedLocation;

			// Toggling goes through the DoesImportProjectSettings setter, which creates or drops
			// Options and so starts or clears the project list.
			doesImportProjectSettingsElement.Area.onPointerClickWasOccurred += (data) => DoesImportProjectSettings = !DoesImportProjectSettings;
			needAuthenticationWarningElement.onPointerClickWasOccurred += (data) => licenses.PlatformLicensesHelper.ShowAuthWarning(aux.UserText.ProjectsAuthWarning, null);
			projectsPicker.OnLoaded += () => VisualState = VisualStateEnum.ProjectListHasLoaded;
			projectsPicker.OnLoadStarted += () => VisualState = VisualStateEnum.LoadingProjectList;
			projectsPicker.OnLoadError += () => VisualState = VisualStateEnum.ProjectListErrorHasOccured;
			// Old rights are cleared first, so rows keep their last look and the warning icon
			// hides until the new rights arrive.
			projectsPicker.OnProjectsSelected += () => {
				OptionsRights = null;
				FireLoadOptionsRequest();
			};
			retryElement.onClick.AddListener(Retry);
			cancelRetryElement.onClick.AddListener(CancelRetry);
			editOptionsElement.onClick.AddListener(() => VisualState = VisualStateEnum.EditingOptions);
			// The warning icon opens the same options panel as the edit button.
			warningIconElement.onPointerClickWasOccurred += (data) => VisualState = VisualStateEnum.EditingOptions;
			okElement.onClick.AddListener(() => VisualState = VisualStateEnum.OptionsHaveLoaded);

			Initialize(usersPermissions, OptionType.UsersAndPermissions);
			Initialize(issueTags, OptionType.Tags);
			Initialize(clashSyncSettings, OptionType.ClashSyncSettings);
			Initialize(customObjectsProperties, OptionType.CustomObjectProperties);
			Initialize(reports, OptionType.Reports);
			Initialize(sharedIssuePresets, OptionType.SharedIssueFilters);
			Initialize(sharedSearchSets, OptionType.SharedSearchSets);
			Initialize(sharedFavoriteProperties, OptionType.SharedFavoriteProperties);
			Initialize(stampTemplates, OptionType.StampTemplates);
			Initialize(viewpoints, OptionType.Viewpoints);
			Initialize(dashboards, OptionType.Dashboards);
			Initialize(sharedAppearanceTemplates, OptionType.SharedAppearanceTemplates);
			Initialize(issueWorkflows, OptionType.IssueWorkflows);

			closeWarningElement.onClick.AddListener(() => OptionDescription = string.Empty);
			viewpoints.blocker.gameObject.SetActive(false);
			InitializeHotkeys();
		}
		/// <summary>
		/// Wires one row: checkbox clicks go to ProccessOptionClick, and warning clicks put the
		/// type's warning text into OptionDescription. The tooltip is set now and again after every
		/// language change, so it follows the current language.
		/// </summary>
		private void Initialize(OptionView view, OptionType type)
		{
			view.checkbox.Area.onPointerClickWasOccurred += (data) => ProccessOptionClick(type);
			Func<OptionType, string> type2warning = (_type) =>
			{
				switch (_type)
				{
					case OptionType.Reports: return aux.UserText.SettingsImportReportsLimitedNeedAllRights;
					case OptionType.Dashboards: return aux.UserText.SettingsImportDashboardsLimitedNeedAllRights;
				}

				return string.Empty;
			};

			Action processLanguageChanged = () =>
			{
				var warning = type2warning(type);
				view.tooltip.SetText(warning);
			};

			view.warning.onPointerClickWasOccurred += (data) => OptionDescription = type2warning(type);
			LocalizationImpl.Instance.OnLanguageWasChanged += processLanguageChanged;
			processLanguageChanged();
		}
		#endregion

		#region loader
		/// <summary>
		/// Setting None repaints only if the state was something else.
		/// </summary>
		public void ViewDidAppear()
		{
			VisualState = VisualStateEnum.None;
		}

		/// <summary>
		/// Writes fields directly, so no repaint is requested and OnWasChanged is not raised.
		/// Options and the picker are left as they are.
		/// </summary>
		public void ResetModel()
		{
			_doesImportProjectSettings = false;
			_optionsRights = null;
			CancelCurrentRequest();
			_optionsError = string.Empty;
			_optionDescription = string.Empty;
		}

		public void ResetView()
		{
			VisualState = VisualStateEnum.None;
		}

		/// <summary>
		/// Sends the rights request for the chosen source project. It returns quietly without
		/// Options or a license uuid. Otherwise it shows LoadingOptions until the rights, an error
		/// or a cancellation arrives. A newer call or an Options change cancels this one through
		/// tokenSrc.
		/// </summary>
		private async void FireLoadOptionsRequest()
		{
			// Clearing the error first moves an error state back to ProjectListHasLoaded before a
			// new request starts.
			OptionsError = string.Empty;
			CancelCurrentRequest();
			if (Options == null) return;
			var license_uuid = licensesController != null ? licensesController.Model.CurrentLicense.uuid : string.Empty;
			if (string.IsNullOrEmpty(license_uuid)) return;
			VisualState = VisualStateEnum.LoadingOptions;

			// Each request has its own source. Storing it in tokenSrc lets CancelCurrentRequest
			// reach the request in flight.
			var src = new CancellationTokenSource();
			tokenSrc = src;
			(ResultInfo info, TransferSettings.Responce rights) = await vim.AppOp.Exec.App(src.Token, "TransferSettings", 
				async (context) => { return await TransferSettings.NewProjectAsync(context, Options.sourceProject.Reference, license_uuid); },
				(exception) => { return (RevisionControl.ProcessAsyncExceptionInfo(exception), null);}
			);

			// Cancellation is read before Dispose. tokenSrc is cleared only if it still holds this
			// request. Example: A runs, the user picks another project, B cancels A and takes
			// tokenSrc. When A ends, its result is dropped and tokenSrc stays B.
			var is_superseded = src.IsCancellationRequested;
			src.Dispose();
			if (tokenSrc == src) tokenSrc = null;

			// Results arriving after this request or the app-wide token is cancelled are dropped.
			if (is_superseded || vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested) return;
			// The exception handler returns null rights, so a non-null value means the request
			// succeeded.
			if(rights != null)
			{
				OptionsError = string.Empty;
				OptionsRights = rights;
				VisualState = VisualStateEnum.OptionsHaveLoaded;
				return;
			}

			// Any failure ends here with the rights error message.
			OptionsError = aux.UserText.SettingsTransferFailedToLoadRights;
		}

		/// <summary>
		/// Source of the rights request in flight; null when none is running.
		/// </summary>
		private CancellationTokenSource tokenSrc;
		/// <summary>
		/// Only cancels. The request that created the source disposes it after its await.
		/// </summary>
		private void CancelCurrentRequest() => tokenSrc?.Cancel();

		/// <summary>
		/// Reloads the list after a list error, or resends the rights request after an options
		/// error; in any other state it does nothing.
		/// </summary>
		private void Retry()
		{
			if(VisualState == VisualStateEnum.ProjectListErrorHasOccured)
			{
				projectsPicker.LoadProjectList();
				return;
			}
			if (VisualState == VisualStateEnum.LoadingOptions && !string.IsNullOrEmpty(OptionsError)) FireLoadOptionsRequest();
		}

		/// <summary>
		/// Emptying the error goes through its setter back to ProjectListHasLoaded, so the combobox
		/// shows again.
		/// </summary>
		private void CancelRetry()
		{
			if (VisualState == VisualStateEnum.LoadingOptions && !string.IsNullOrEmpty(OptionsError)) OptionsError = string.Empty;
		}

		/// <summary>
		/// A denied option is not toggled. Its explanation is shown instead, with text for six
		/// types; the others give an empty description, so no box opens.
		/// </summary>
		private void ProccessOptionClick(OptionType type)
		{
			if (Options == null) return;
			
			// Check rights
			if (OptionsRights.GetRights(type) == TransferSettings.Responce.Right.DENY)
			{
				Func<OptionType, string> type2warning =  (_type) => {
					switch(_type)
					{
						case OptionType.Tags: return aux.UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
						case OptionType.SharedIssueFilters: return aux.UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
						case OptionType.StampTemplates: return aux.UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
						case OptionType.UsersAndPermissions: return aux.UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
						case OptionType.Dashboards: return aux.UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
						case OptionType.IssueWorkflows: return "Project.Settings.Transfer.IssueWorkflows.EvvirelPlusSingleProjectWarning".LocalizeString();
					}
					return string.Empty;
				};
				OptionDescription = type2warning(type);
			}
			else
			{
				// The controller asks for the repaint itself after changing Options.
				Options.SetOption(type, !Options.IsChecked(type));
				FireRepaintRequest();
			}
		}
		#endregion

		#region Hotkey
		/// <summary>
		/// Built once by Initialize. Escape closes the warning, and Return or Escape presses OK.
		/// </summary>
		public List<TriggerData> Hotkeys { get; private set; }
		private void InitializeHotkeys()
		{
			var hotkeys = new List<TriggerData>();
			hotkeys.Add(closeWarningElement.Generate(new HotKeyConfig(KeyCode.Escape)));
			hotkeys.Add(okElement.Generate(new HotKeyConfig(KeyCode.Return), new HotKeyConfig(KeyCode.Escape)));
			Hotkeys = hotkeys;
		}
		#endregion
	}
}
