/*
 * Drives the settings-transfer options panel: one toggle per transferable category, three optional
 * conflict-resolution radio groups and a select-all control. SetOptions supplies the source
 * project, the target projects and the operation. LoadRights then fetches each target's rights,
 * writes them onto the targets and calls Refresh. Refresh reruns rightsValidator over the current
 * Options and repaints every control from its per-type results, which clicks, select-all and
 * IsReadyForTransfer also read. Clicks change the shared Options object, refresh and raise
 * OnSelectionStateChanged; SetContext must run before LoadRights, and Start repaints any options
 * set before it ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using static amazon.lib.TransferSettings;
using aux;
using input2;
using loader;
using static ralveto.JsonSerializable.ProjectSettings;
using UI;
using ui5;
using UnityEngine;
using Input2 = input2.Input2;
using ralveto.db;
using Responce = amazon.lib.TransferSettings.Responce;

namespace settings.transfer
{

public class OptionsPicker : MonoBehaviour, IToggleConsumer
{
	[Header("Core")]
	[SerializeField] public CanvasGroup canvasGroup;
	[SerializeField] LoaderView loaderView;

	[Header("Options")]
	[SerializeField] OptionPicker issueTagsPicker;
	[SerializeField] OptionPicker clashSyncPicker;
	[SerializeField] OptionPicker customObjectPropertiesPicker;
	[SerializeField] OptionPicker issueWorkflowsPicker;

	[Space]
	[SerializeField] OptionPicker sharedIssuePresetsPicker;
	[SerializeField] OptionPicker sharedSearchSetsPicker;
	[SerializeField] OptionPicker sharedFavoritePropertiesPicker;

	[Space]
	[SerializeField] OptionPicker reportsPicker;
	[SerializeField] OptionPicker stampsPicker;
	[SerializeField] OptionPicker sharedAppearanceTemplates;
	
	[Space]
	[SerializeField] OptionPicker viewpointsPicker;
	[SerializeField] OptionPicker dashboardsPicker;
	
	[Space]
	[SerializeField] OptionPicker usersPicker;

	[Header("Optional")]
	[SerializeField] MultistateArea5 selectAllElement;
	[SerializeField] RadioBlock generalConflictResolutionPicker;
	[SerializeField] RadioBlock roleConflictResolutionPicker;
	[SerializeField] RadioBlock nonExistingUserResolutionPicker;
	
	/// <summary>
	/// Filled in Start; RefreshPicker reads rightsValidator.results[type] for every key, so the
	/// validator's results must hold an entry for each mapped type.
	/// </summary>
	private Dictionary<OptionType, OptionPicker> pickersByType = new();
	private OptionRightsValidator rightsValidator = new();
	
	private TransferOperation transferOp;
	private TransferSettingsScreenContext context;
	private Options options;
	/// <summary>
	/// Non-null only while a rights request is pending; IsReadyForTransfer returns false during
	/// that time, and HandleRightsLoaded resets it.
	/// </summary>
	private ICancelableLoader<List<Responce>> rightsLoader;
	public event Action OnSelectionStateChanged;
	public event Action OnUserCanceledLoadingRights;

	#region MonoBehaviour

	/// <summary>
	/// Pairs a radio group with the CanvasGroup whose interactable flag the Refresh*Picker methods
	/// toggle; radioGroup may be left unassigned, and every use checks for null.
	/// </summary>
	[Serializable]
	private class RadioBlock
	{
		[SerializeField] public RadioGroup5 radioGroup;
		[SerializeField] public CanvasGroup canvasGroup;
	}
	
	/// <summary>
	/// Maps 13 option types to their pickers; the map's keys decide which options get click
	/// handlers and which are repainted.
	/// </summary>
	private void Start()
	{
		pickersByType[OptionType.Tags] = issueTagsPicker;
		pickersByType[OptionType.ClashSyncSettings] = clashSyncPicker;
		pickersByType[OptionType.Reports] = reportsPicker;
		pickersByType[OptionType.SharedIssueFilters] = sharedIssuePresetsPicker;
		pickersByType[OptionType.StampTemplates] = stampsPicker;
		pickersByType[OptionType.Dashboards] = dashboardsPicker;
		pickersByType[OptionType.UsersAndPermissions] = usersPicker;
		pickersByType[OptionType.CustomObjectProperties] = customObjectPropertiesPicker;
		pickersByType[OptionType.SharedSearchSets] = sharedSearchSetsPicker;
		pickersByType[OptionType.SharedAppearanceTemplates] = sharedAppearanceTemplates;
		pickersByType[OptionType.SharedFavoriteProperties] = sharedFavoritePropertiesPicker;
		pickersByType[OptionType.Viewpoints] = viewpointsPicker;
		pickersByType[OptionType.IssueWorkflows] = issueWorkflowsPicker;

		// The radio groups are optional in the scene, so handlers are attached only to those that
		// are assigned.
		if (generalConflictResolutionPicker.radioGroup != null)
		{
			generalConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleGeneralConflictResolutionChanged;
		}

		if (roleConflictResolutionPicker.radioGroup != null)
		{
			roleConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleUserRoleConflictResolutionChanged;
		}

		if (nonExistingUserResolutionPicker.radioGroup != null)
		{
			nonExistingUserResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleUserNotExistsResolutionChanged;
		}

		if (selectAllElement != null)
		{
			selectAllElement.Area.onPointerClickWasOccurred += data =>
			{
				HandleSelectAllBtnClick();
			};
		}
		
		// Each handler captures its own copy of the type, so a click reports the option that
		// belongs to that picker.
		foreach (var kvp in pickersByType)
		{
			var type = kvp.Key;
			var picker = kvp.Value;
			picker.OnClicked += () =>
			{
				HandleToggleClickedForOption(type);
			};
			picker.OnBlockedClicked += () =>
			{
				HandleBlockedClickedForOption(type);
			};
			picker.OnWarningClicked += () =>
			{
				HandleWarningClickedForOption(type);
			};
		}

		// The loader view's retry action is LoadRights and its cancel action is
		// HandleUserCanceledLoadingRights.
		loaderView.SetHandlers(LoadRights, HandleUserCanceledLoadingRights);
		// Hidden, but still present in pickersByType, so it is wired and repainted like the
		// others.
		viewpointsPicker.gameObject.SetActive(false);
		
		// A SetOptions call made before Start refreshed while pickersByType was still empty, so
		// nothing was painted; this repaints with the mapped pickers.
		if (options != null)
		{
			Refresh();
		}
	}

	#endregion
	
	/// <summary>
	/// Forwards the request only to the assigned radio groups, not to the option pickers.
	/// </summary>
	public void FireRepaintRequest()
	{
		generalConflictResolutionPicker.radioGroup?.FireRepaintRequest();
		roleConflictResolutionPicker.radioGroup?.FireRepaintRequest();
		nonExistingUserResolutionPicker.radioGroup?.FireRepaintRequest();
	}
	
	/// <summary>
	/// LoadRights and HandleRightsLoaded use context without a null check, so this must be called
	/// before them.
	/// </summary>
	public void SetContext(TransferSettingsScreenContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Clear runs first so that a rights request for the previous options is cancelled and cannot
	/// write into the new ones. Rights are not requested here; LoadRights does that.
	/// </summary>
	public void SetOptions(Options options, TransferOperation operation)
	{
		Clear();
		this.transferOp = operation;
		this.options = options;
		Refresh();
	}

	/// <summary>
	/// Restarts any pending request, shows the spinner and the rights-load message, then asks for
	/// rights on the source reference and on every target UUID.
	/// </summary>
	public void LoadRights()
	{
		if (rightsLoader != null)
		{
			rightsLoader.Cancel();
			rightsLoader = null;
		}

		loaderView.ShowLoading();
		context.IN.isRightsLoadMessageVisible.Value = true;
		rightsLoader = new CancelableLoaderWrapper<List<Responce>>(new OptionRightsLoader(
			options.sourceProject.Reference, 
			options.targetProjects.ConvertAll(x => x.Uuid)
		));
		rightsLoader.Load(HandleRightsLoaded);
	}

	private void HandleUserCanceledLoadingRights()
	{
		loaderView.Hide();
		OnUserCanceledLoadingRights?.Invoke();
	}
	
	/// <summary>
	/// A null or empty response counts as failure: the error stays in the loader view (whose retry
	/// calls LoadRights), and the rights-load message stays visible.
	/// </summary>
	private void HandleRightsLoaded(List<Responce> datas)
	{
		rightsLoader = null;
		
		if (datas == null || datas.Count == 0)
		{
			loaderView.ShowError(UserText.SettingsTransferFailedToLoadRights);
			return;
		}
		context.IN.isRightsLoadMessageVisible.Value = false;
		ApplyRightsData(datas);
		loaderView.Hide();
		// The event is raised only when something is already checked, because IsReadyForTransfer
		// can only return true with a checked option.
		if (options.AnyChecked())
		{
			OnSelectionStateChanged?.Invoke();
		}
	}

	/// <summary>
	/// Could be passed null if failed load data
	/// </summary>
	public void ApplyRightsData(List<Responce> datas)
	{
		if (datas == null || datas.Count == 0)
		{
			foreach (var dest in options.targetProjects)
			{
				dest.Rights = null;
			}
		}
		else
		{
			var map = ListUtil.ConvertToDict(datas, x => x.UUID, x => x);

			foreach (var dest in options.targetProjects)
			{
				if (map.TryGetValue(dest.Uuid, out var data))
				{
					dest.Rights = data;
				}
			}
		}
		
		Refresh();
	}

	/// <summary>
	/// True only with a source, at least one target, no pending rights request, and at least one
	/// checked option whose validation has a transferable target. For example, Tags checked but
	/// transferable to zero targets, with nothing else checked, gives false.
	/// </summary>
	public bool IsReadyForTransfer()
	{
		if (options.sourceProject == null) return false;
		if (options.targetProjects.Count == 0) return false;
		if (rightsLoader != null) return false;
		foreach (var kvp in rightsValidator.results)
		{
			var type = kvp.Key;
			var result = kvp.Value;
			if (options.IsChecked(type) && result.transferableTargetProjects.Count > 0)
			{
				return true;
			}
		}
		
		return false;
	}

	#region UI Helpers

	private void HandleToggleClickedForOption(OptionType type)
	{
		// The new value is the inverse of the picker's current IsOn, so the picker's displayed
		// state decides the toggle direction.
		var isActive = !pickersByType[type].IsOn;
		options.SetOption(type, isActive);
		Refresh();
		OnSelectionStateChanged?.Invoke();
	}
	
	private void HandleGeneralConflictResolutionChanged()
	{
		// Radio index 0 means replace existing values; RefreshGeneralConflictResolutionPicker
		// writes back the same mapping.
		options.replaceExistingValuesInGeneralConflicts = generalConflictResolutionPicker.radioGroup.SelectedItem == 0;
		RefreshGeneralConflictResolutionPicker();
		OnSelectionStateChanged?.Invoke();
	}
	
	private void HandleUserRoleConflictResolutionChanged()
	{
		// For this group index 1 means set the new role, unlike the general group where 0 is the
		// active choice.
		options.setNewUserRoleOnConflict = roleConflictResolutionPicker.radioGroup.SelectedItem == 1;
		RefreshUserRoleConflictResolutionPicker();
		OnSelectionStateChanged?.Invoke();
	}
	
	private void HandleUserNotExistsResolutionChanged()
	{
		// Index 1 means remove users that do not exist on the target.
		options.removeNonExistingUser = nonExistingUserResolutionPicker.radioGroup.SelectedItem == 1;
		RefreshNonExistingUserResolutionPicker();
		OnSelectionStateChanged?.Invoke();
	}

	/// <summary>
	/// Shows the warning box with this option's validation result and the total target count, so
	/// the box can tell "all" from "some".
	/// </summary>
	private void HandleWarningClickedForOption(OptionType type)
	{
		var result = rightsValidator.results[type];
		Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count, result, transferOp);
	}
	
	/// <summary>
	/// Same box and arguments as the warning click; only the event that triggers it differs.
	/// </summary>
	private void HandleBlockedClickedForOption(OptionType type)
	{
		var result = rightsValidator.results[type];
		Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count, result, transferOp);
	}

	/// <summary>
	/// Toggles between two states. If every available option is already checked, it unchecks all;
	/// otherwise it checks exactly the types that have at least one transferable target and
	/// unchecks the rest.
	/// </summary>
	private void HandleSelectAllBtnClick()
	{
		if (CheckAllAvailableOptionsSelected())
		{
			options.DeselectAll();
		}
		else
		{
			foreach (var kvp in rightsValidator.results)
			{
				var type = kvp.Key;
				var result = kvp.Value;
				var targetIsSelected = result.transferableTargetProjects.Count > 0;
				options.SetOption(type, targetIsSelected);
			}
		}
		Refresh();
		OnSelectionStateChanged?.Invoke();
	}
	
	#endregion
	
	#region UI Update

	/// <summary>
	/// Validation must come first, because every repaint below reads rightsValidator.results.
	/// </summary>
	public void Refresh()
	{
		rightsValidator.ValidateOptions(options);

		foreach (var type in pickersByType.Keys)
		{
			RefreshPicker(type);
		}
		
		RefreshGeneralConflictResolutionPicker();
		RefreshUserRoleConflictResolutionPicker();
		RefreshNonExistingUserResolutionPicker();
		RefreshSelectAllBtn();
	}
	
	/// <summary>
	/// State 2 when no target can receive the option, otherwise 1 if checked or 0 if not. Before a
	/// source or any target is chosen, an option counts as having rights. A warning needs at least
	/// one transferable target plus some limited or restricted ones. With 3 targets, 2 transferable
	/// and 1 restricted, the option stays selectable and shows a warning.
	/// </summary>
	private void RefreshPicker(OptionType type)
	{
		// Shared search sets are blocked while shared appearance templates are checked.
		bool isOptionReadonly()
		{
			if (type == OptionType.SharedSearchSets)
			{
				return options.IsChecked(OptionType.SharedAppearanceTemplates);
			}

			return false;
		}
		
		var result = rightsValidator.results[type];
		var hasRightsForTransfer = result.transferableTargetProjects.Count > 0 ||
		                           options.targetProjects.Count == 0 ||
		                           options.sourceProject == null;
		var selected = options.IsChecked(type);
		var state = !hasRightsForTransfer ? 2 : selected ? 1 : 0;
		var hasWarning = options.sourceProject != null &&
		                 result.transferableTargetProjects.Count > 0 &&
		                 (result.limitedTargetProjects.Count > 0 || result.restrictedTargetProjects.Count > 0);
		var isOptionBlocked = isOptionReadonly();
		pickersByType[type].Repaint(state, isOptionBlocked, hasWarning);
	}
	
	private void RefreshGeneralConflictResolutionPicker()
	{
		if (generalConflictResolutionPicker.radioGroup != null)
		{
			generalConflictResolutionPicker.radioGroup.SelectedItem = (uint)(options.replaceExistingValuesInGeneralConflicts ? 0 : 1);
			// Interactable only when one of the listed option types is checked, or when there is
			// no source or target yet.
			generalConflictResolutionPicker.canvasGroup.interactable = options.sourceProject == null ||
			                                                 options.targetProjects.Count == 0 ||
			                                                 options.IsChecked(OptionType.SharedIssueFilters) ||
			                                                 options.IsChecked(OptionType.Reports) ||
			                                                 options.IsChecked(OptionType.StampTemplates) ||
			                                                 options.IsChecked(OptionType.Dashboards) ||
			                                                 options.IsChecked(OptionType.SharedSearchSets) ||
			                                                 options.IsChecked(OptionType.SharedFavoriteProperties) ||
			                                                 options.IsChecked(OptionType.Viewpoints);
		}
	}

	private void RefreshUserRoleConflictResolutionPicker()
	{
		if (roleConflictResolutionPicker.radioGroup != null)
		{
			roleConflictResolutionPicker.radioGroup.SelectedItem = (uint)(options.setNewUserRoleOnConflict ? 1 : 0);
			// Role conflicts only apply when users and permissions are being transferred.
			roleConflictResolutionPicker.canvasGroup.interactable = options.sourceProject == null ||
			                                                        options.targetProjects.Count == 0 ||
			                                                        options.IsChecked(OptionType.UsersAndPermissions);
		}
	}

	private void RefreshNonExistingUserResolutionPicker()
	{
		if (nonExistingUserResolutionPicker.radioGroup != null)
		{
			nonExistingUserResolutionPicker.radioGroup.SelectedItem = (uint)(options.removeNonExistingUser ? 1 : 0);
			nonExistingUserResolutionPicker.canvasGroup.interactable = options.sourceProject == null ||
			                                                           options.targetProjects.Count == 0 ||
			                                                           options.IsChecked(OptionType.UsersAndPermissions);
		}
	}

	private void RefreshSelectAllBtn()
	{
		if (selectAllElement != null)
		{
			// State 1 only with a source, at least one target, and every available option checked.
			selectAllElement.State = options.targetProjects.Count == 0 ||
			                         options.sourceProject == null ||
			                         !CheckAllAvailableOptionsSelected()
				? 0
				: 1;
		}
	}

	private bool CheckAllAvailableOptionsSelected()
	{
		// Compares only totals. With 3 types having a transferable target and CheckedOptionCount
		// equal to 3, it returns true.
		return options.CheckedOptionCount == rightsValidator.results.Count(x => x.Value.transferableTargetProjects.Count > 0);
	}
	#endregion

	/// <summary>
	/// Hides the warning box only if it has already been created, cancels any rights request and
	/// drops the options. Refresh and the click handlers read options without a null check, so
	/// SetOptions must run before the panel is used again.
	/// </summary>
	public void Clear()
	{
		if (Singleton<TransferSettingsWarningBox>.IsInstantiated())
		{
			Singleton<TransferSettingsWarningBox>.Instance.Hide();
		}

		if (rightsLoader != null)
		{
			rightsLoader.Cancel();
			rightsLoader = null;
		}
		loaderView.Hide();
		if (context != null)
		{
			context.IN.isRightsLoadMessageVisible.Value = false;
		}
		options = null;
	}

	#region Input2

	/// <summary>
	/// The panel takes input only while its loader view is active, and it hands all input to that
	/// view.
	/// </summary>
	bool IToggleConsumer.IsActive => loaderView.IsActive;

	public void Consume(IReusableData inputData)
	{
		loaderView.Consume(inputData);
	}

	public void Fill(Input2Log log)
	{
		loaderView.Fill(log);
	}

	#endregion

}
}
