/*
 * Lets the user pick another loaded clash test as the source, choose which groups of its settings
 * to take for the given tests, and returns those choices as a Result through a callback. Show
 * lists every loaded test outside the target list in a dropdown, resets the choices to
 * Result.Default and opens the popup. Picking a source checks its version, then refreshes toggle
 * interactability, category warnings and captions. Toggle changes flow through the
 * ToggleAggregator into RefreshResult, which copies the toggle states back into the shared result
 * field. OK is enabled only when a source is selected and at least one option is on, and every
 * close path hides the popup and reports through the callback.
 */
using System;
using System.Collections.Generic;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.TestPanel;
using UnityEngine;
using Evvirel.Clashes;
using ui6;

namespace ClashDetection
{
	////////////////////////////////////////////
	public class ImportClashTestSettings : WizardWindow
	{
		public static ImportClashTestSettings Instance => aux.Singleton<ImportClashTestSettings>.Instance;

		public struct Result
		{
			/// <summary>
			/// Default turns most options on, but ClashingType, IssueAutomation,
			/// AdvancedAutomationLocationsFilters, IgnoreClashes and Labels stay off. SuccessResult
			/// stays false and SelectedTest stays null.
			/// </summary>
			public static Result Default =>
			new Result()
			{
				ClashingType = false,
				LevelsModel = true,
				GridsModels = true,
				GroupingAndGroupNamings = true,
				ClashNaming = true,
				Metadata = true,
				ClashViewIssueScreenshot = true,
				ClashTestEditors = true
			};
			/// <summary>
			/// Set true only by the OK handler; cancel and the no-source early exit report false.
			/// </summary>
			public bool SuccessResult;
			public ClashTestCreationWizard.WizardResult WizardResult;
			public bool ClashingType;
			public bool LevelsModel;
			public bool GridsModels;
			public bool GroupingAndGroupNamings;
			public bool ClashNaming;
			public bool Metadata;
			public bool ClashViewIssueScreenshot;
			public bool IssueAutomation;
			public bool AdvancedAutomationLocationsFilters;
			public bool ClashTestEditors;
			public bool IgnoreClashes;
			public bool Labels;
			public ClashTestDataWrapper SelectedTest;

			/// <summary>
			/// True when any import option is on; SuccessResult, WizardResult and SelectedTest are
			/// not considered.
			/// </summary>
			public bool IsAnyOptionToggled() => ClashingType
		                                        || LevelsModel              
		                                        || GridsModels              
		                                        || GroupingAndGroupNamings  
		                                        || ClashNaming              
		                                        || Metadata                 
		                                        || ClashViewIssueScreenshot 
		                                        || IssueAutomation          
		                                        || AdvancedAutomationLocationsFilters
		                                        || ClashTestEditors         
		                                        || Labels
		                                        || IgnoreClashes;
		}

		protected override PopupBaseView baseView => view;

		[SerializeField]
		ImportClashTestSettingsView view;
		bool wizardMode;
		Action<Result> callback;
		Result result;
		List<ClashTestDataWrapper> currentTests;
		ToggleAggregator toggleAggregator;

		////////////////////////////////////////////
		protected override void Awake()
		{
			base.Awake();

			TitleComponent.Init("");

			// The aggregator ties the select-all toggle to the twelve option toggles, and its
			// OnToggleChangedValue event is routed to RefreshResult.
			toggleAggregator = new ToggleAggregator(view.SelectAllToggle,
													new ToggleButton6[]
													{
														view.ClashTypeToggle,
														view.LevelsModelToggle,
														view.GridsModelToggle,
														view.GroupingAndGroupsNamingToggle,
														view.ClashNamingToggle,
														view.MetadataToggle,
														view.ClashViewIssueScreenshotToggle,
														view.IssueAutomationToggle,
														view.AdvancedAutomationLocationsToggle,
														view.ClashTestEditorsToggle,
														view.IgnoreClashesToggle,
														view.LabelsToggle
													});
			toggleAggregator.OnToggleChangedValue += RefreshResult;

			// Each click flips its own toggle: the new state is the negation of IsOn.Value read
			// just before SetState.
			view.ClashTypeToggle.OnClick.AddListener(() => view.ClashTypeToggle.SetState(!view.ClashTypeToggle.IsOn.Value));
			view.LevelsModelToggle.OnClick.AddListener(() => view.LevelsModelToggle.SetState(!view.LevelsModelToggle.IsOn.Value));
			view.GridsModelToggle.OnClick.AddListener(() => view.GridsModelToggle.SetState(!view.GridsModelToggle.IsOn.Value));
			view.GroupingAndGroupsNamingToggle.OnClick.AddListener(() => view.GroupingAndGroupsNamingToggle.SetState(!view.GroupingAndGroupsNamingToggle.IsOn.Value));
			view.ClashNamingToggle.OnClick.AddListener(() => view.ClashNamingToggle.SetState(!view.ClashNamingToggle.IsOn.Value));
			view.MetadataToggle.OnClick.AddListener(() => view.MetadataToggle.SetState(!view.MetadataToggle.IsOn.Value));
			view.ClashViewIssueScreenshotToggle.OnClick.AddListener(() => view.ClashViewIssueScreenshotToggle.SetState(!view.ClashViewIssueScreenshotToggle.IsOn.Value));
			// Turning issue automation on also turns the location-filters toggle on and locks it.
			// Turning it off clears that toggle and unlocks it.
			view.IssueAutomationToggle.OnClick.AddListener(() =>
									{
										view.IssueAutomationToggle.SetState(!view.IssueAutomationToggle.IsOn.Value);
										view.AdvancedAutomationLocationsToggle.IsOn.Value = view.IssueAutomationToggle.IsOn.Value;
										view.AdvancedAutomationLocationsToggle.SetInteractable(!view.IssueAutomationToggle.IsOn.Value);
									});
			view.AdvancedAutomationLocationsToggle.OnClick.AddListener(() => view.AdvancedAutomationLocationsToggle.SetState(!view.AdvancedAutomationLocationsToggle.IsOn.Value));
			view.ClashTestEditorsToggle.OnClick.AddListener(() => view.ClashTestEditorsToggle.SetState(!view.ClashTestEditorsToggle.IsOn.Value));
			view.IgnoreClashesToggle.OnClick.AddListener(()=>view.IgnoreClashesToggle.SetState( !view.IgnoreClashesToggle.IsOn.Value ));
			view.LabelsToggle.OnClick.AddListener(() => view.LabelsToggle.SetState(!view.LabelsToggle.IsOn.Value));
		}

		////////////////////////////////////////////
		public static bool CanOpenWithTest(ClashTestDataWrapper clashTest)
		{
			if (clashTest == null)
			{
				return false;
			}
			
			// A target needs at least one other loaded test to act as its source, so a total count
			// of 1 returns false.
			int count = ClashTestsManager.Instance.GetClashTestsCount();
			return count > 1;
		}

		////////////////////////////////////////////
		public static bool CanOpenWithTests(List<ClashTestDataWrapper> clashTests)
		{
			if (clashTests is null)
			{
				return false;
			}

			int count = ClashTestsManager.Instance.GetClashTestsCount();

			// Only counts are compared; for example, 5 loaded tests and 3 targets return true.
			return count > clashTests.Count;
		}

		////////////////////////////////////////////
		public void OpenWithWizard(List<ClashTestDataWrapper> clashTests, Action<Result> callback)
		{
			Show(clashTests, true, callback);

			// The labels caption uses the new-test text only in wizard mode.
			RefreshLablesToggleCaption(true);
		}
		
		////////////////////////////////////////////
		public void Open(List<ClashTestDataWrapper> clashTests, Action<Result> callback)
		{
			Show(clashTests, false, callback);

			RefreshLablesToggleCaption(false);
		}

		////////////////////////////////////////////
		void Show(List<ClashTestDataWrapper> clashTests, bool wizardMode, Action<Result> callback)
		{
			this.wizardMode = wizardMode;
			currentTests = clashTests;

			// With no candidate source, the popup is never shown, the callback gets SuccessResult
			// false at once, and the callback is not stored.
			if (BuildClashTestSelectionDropdownAndGetOptionsCount() == 0)
			{
				callback?.Invoke(new Result() { SuccessResult = false });
				return;
			}
			
			this.callback = callback;

			// Clears the caption and the selection and locks the options. Result is then reset to
			// Default and pushed into the toggles.
			SetSelectedClashTest(null, false);
			result = Result.Default;
			RefreshViewByResult();
			SetIsActive(true);

			RefreshWizardState(wizardMode);

			// With one target the title names it. With several targets it uses a generic title,
			// refreshed without wizard styling.
			if (clashTests.Count == 1)
			{
				if(wizardMode)
				{
					TitleComponent.SetTitleKey("Do you wish to import clash tests settings? ");
				}
				else
				{
					TitleComponent.SetTitleKey("Transfer clash tests settings");
				}
				TitleComponent.Refresh(wizardMode, clashTests[0].Name);
			}
			else
			{
				TitleComponent.SetTitleKey("Transfer clash tests settings");
				TitleComponent.Refresh(false, "");
			}
		}

		protected override void RefreshWizardState(bool isWizard)
		{
			base.RefreshWizardState(isWizard);

			view.ButtonCancel.gameObject.SetActive(!isWizard);
			view.ButtonOk.gameObject.SetActive(!isWizard);
		}
		
		////////////////////////////////////////////
		void RefreshViewByResult()
		{
			// Pushes result into the toggles, then refreshes OK, the Next caption and the
			// automation toggles from it.
			view.ClashTypeToggle.SetState(result.ClashingType);
			view.LevelsModelToggle.SetState(result.LevelsModel);
			view.GridsModelToggle.SetState(result.GridsModels);
			view.GroupingAndGroupsNamingToggle.SetState(result.GroupingAndGroupNamings);
			view.ClashNamingToggle.SetState(result.ClashNaming);
			view.MetadataToggle.SetState(result.Metadata);
			view.ClashViewIssueScreenshotToggle.SetState(result.ClashViewIssueScreenshot);
			view.IssueAutomationToggle.SetState(result.IssueAutomation);
			view.AdvancedAutomationLocationsToggle.SetState(result.AdvancedAutomationLocationsFilters);
			view.ClashTestEditorsToggle.SetState(result.ClashTestEditors);
			view.IgnoreClashesToggle.SetState(result.IgnoreClashes);
			view.LabelsToggle.SetState(result.Labels);

			RefreshIsOkButtonInteractable();
			RefreshButtonNextCaption();
			RefreshIssueAutomationToggles();
		}

		////////////////////////////////////////////
		void RefreshResult()
		{
			// Clash type and clash naming count only while interactable, so they read false after
			// a category mismatch locks them.
			result.ClashingType = view.ClashTypeToggle.IsInteractable && view.ClashTypeToggle.IsOn.Value;
			result.LevelsModel = view.LevelsModelToggle.IsOn.Value;
			result.GridsModels = view.GridsModelToggle.IsOn.Value;
			result.GroupingAndGroupNamings = view.GroupingAndGroupsNamingToggle.IsOn.Value;
			result.ClashNaming = view.ClashNamingToggle.IsInteractable && view.ClashNamingToggle.IsOn.Value;
			result.Metadata = view.MetadataToggle.IsOn.Value;
			result.ClashViewIssueScreenshot = view.ClashViewIssueScreenshotToggle.IsOn.Value;
			result.IssueAutomation = view.IssueAutomationToggle.IsOn.Value;
			result.AdvancedAutomationLocationsFilters = view.AdvancedAutomationLocationsToggle.IsOn.Value;
			result.ClashTestEditors = view.ClashTestEditorsToggle.IsOn.Value;
			result.IgnoreClashes = view.IgnoreClashesToggle.IsOn.Value;
			result.Labels = view.LabelsToggle.IsOn.Value;
			
			RefreshIsOkButtonInteractable();
			RefreshButtonNextCaption();
			RefreshIssueAutomationToggles();
		}

		////////////////////////////////////////////
		void RefreshIsOkButtonInteractable()
		{
			// For example, a selected source with every option off leaves OK disabled.
			view.ButtonOk.interactable = result.SelectedTest != null
									  && result.IsAnyOptionToggled();
		}

		////////////////////////////////////////////
		void SetSelectedClashTest(ClashTestDataWrapper clashTest, bool refreshOkButton)
		{
			// Rejects a test whose revision version is missing (logged) or above
			// ClashTestsManager.MaxSupportedVersion (error box). Null passes, meaning no
			// selection.
			bool checkTestVersion()
			{
				if (clashTest is null) return true;
				// A missing Revision maps to -1, which counts as missing.
				int version = clashTest.Data.Revision?.Version ?? -1;
				if (version == -1)
				{
					Debug.LogError($"Can't get clash test version. {clashTest.Name}[{clashTest.GUID}]");
					return false;
				}

				if (version > ClashTestsManager.MaxSupportedVersion)
				{
					MessageBoxPopup.Instance.ShowError(
						"CD.ImportSettings.NewVersionMessage".LocalizeString().FormatString(clashTest.Name));
					return false;
				}

				return true;
			}

			// A rejected test is treated as no selection, so the caption shows the select text and
			// the options are locked.
			if (!checkTestVersion())
				clashTest = null;

			view.SelectedClashTestCaption.text = clashTest == null ? aux.UserText.Select_Button : clashTest.Name;
			result.SelectedTest = clashTest;

			if (refreshOkButton)
				RefreshIsOkButtonInteractable();
			
			RefreshButtonNextCaption();
			RefreshIssueAutomationToggles();
			// RefreshInteractable runs before RefreshResult so that result reads the new locked
			// and forced-off states of clash type and naming.
			RefreshInteractable();
			RefreshResult();
		}

		void RefreshInteractable()
		{
			// Tests without a rule in their revision customization count as OldType.
			ClashesAPI.TestTypeCategoryEnum getCategory(ClashTestDataWrapper test)
			{
				var rule = test.Data.Revision?.Customization?.Rule;
				if (rule.HasValue)
					return ((TestTypeEnum)rule.Value.TestType).GetCategory();
				return ClashesAPI.TestTypeCategoryEnum.OldType;
			}
			
			// With no source selected, every option toggle is locked.
			bool shouldEnable = result.SelectedTest != null;

			toggleAggregator.SetIsInteractable(shouldEnable);
			
			bool testHasSameCategory = true;
			bool multipleWarnings = false;
			// Compares the source's category with each target's. The first mismatch clears
			// testHasSameCategory, and a second one sets multipleWarnings and stops; for example,
			// targets A, B, C with B and C differing give the plural warning.
			void checkTestsHasSameCategory()
			{
				var selectedCategory = getCategory(result.SelectedTest);
				foreach (var currentTest in currentTests)
				{
					if (selectedCategory != getCategory(currentTest))
					{
						if (testHasSameCategory)
						{
							testHasSameCategory = false;
						}
						else
						{
							multipleWarnings = true;
							return;
						}
					}
				}
			}

			if (shouldEnable)
			{
				checkTestsHasSameCategory();
				
				view.ClashTypeToggle.SetInteractable(testHasSameCategory);
				view.ClashNamingToggle.SetInteractable(testHasSameCategory);

				// On a mismatch, clash type and naming are locked above and switched off here.
				if (!testHasSameCategory)
				{
					view.ClashTypeToggle.SetState(false);
					view.ClashNamingToggle.SetState(false);
				}
			}

			// testHasSameCategory stays true when nothing is selected, so the warnings are cleared
			// then.
			if (!testHasSameCategory)
			{
				var warningKey = multipleWarnings ? "CD.ImportSettings.CantApplyPluralWarning" : "CD.ImportSettings.CantApplySingleWarning";
				var message = warningKey.LocalizeString();
				view.ClashTypeWarning.Text = message;
				view.ClashingNameWarning.Text = message;
			}
			else
			{
				view.ClashTypeWarning.Text = string.Empty;
				view.ClashingNameWarning.Text = string.Empty;
			}
			
			// The select-all state is recomputed last, after individual toggles may have been
			// forced off.
			toggleAggregator.RefreshMainToggleState();
		}

		////////////////////////////////////////////
		void RefreshIssueAutomationToggles()
		{
			// Null unless the selected source has a revision customization; then the advanced data
			// decides the caption and whether the location-filters toggle is shown.
			SAdvancedAutomationData? aautomation = result.SelectedTest?.Data.Revision?.Customization?.IssueAutomation.AdvancedAutomationData;

			if (aautomation != null && aautomation.HasAdvancedIssueAutomation())
			{
				view.IssueAutomationToggleCaption.text = aux.UserText.GetLocalizedString("ClashDetection.ImportClashTestSettings.AdvancedIssueAutomationAll");
					
				bool hasLocationFilters = aautomation.HasLocationFilters();
				view.AdvancedAutomationLocationsToggle.gameObject.SetActive(hasLocationFilters);
				// The location-filters toggle stays locked while issue automation is on.
				if (hasLocationFilters)
					view.AdvancedAutomationLocationsToggle.SetInteractable(!view.IssueAutomationToggle.IsOn.Value);
			}
			else
			{
				// The location-filters toggle is hidden here, but RefreshResult still reads its
				// state into result.
				view.IssueAutomationToggleCaption.text = aux.UserText.GetLocalizedString("Issue automation");
				view.AdvancedAutomationLocationsToggle.gameObject.SetActive(false);
			}
		}

		////////////////////////////////////////////
		int BuildClashTestSelectionDropdownAndGetOptionsCount()
		{
			List<AppProfiler.DropdownOptions> dropdownOptions = new List<AppProfiler.DropdownOptions>();

			foreach (ClashTestDataWrapper clashTest in ClashTestsManager.Instance.GetAllLoadedClashTest())
			{
				// Targets are left out so no test is offered as its own source; with a null target
				// list, every loaded test is listed.
				if (currentTests != null && currentTests.Contains(clashTest))
					continue;
				
				// Copied into a local so each option's lambda selects its own test.
				ClashTestDataWrapper currentClashTest = clashTest;
				dropdownOptions.Add(new AppProfiler.DropdownOptions(currentClashTest.Name, null, null, () => SetSelectedClashTest(currentClashTest, true)));
			}
			
			view.ClashTestDropdown.SetOptions(dropdownOptions);
			return dropdownOptions.Count;
		}

		////////////////////////////////////////////
		protected override void OnCloseWithCancelHandler()
		{
			// Cancel reports a fresh Result with SuccessResult false, dropping all choices, then
			// hides the popup.
			callback?.Invoke(new Result() {SuccessResult = false});
			SetIsActive(false);
		}
		
		////////////////////////////////////////////
		protected override void OnCloseWithOkHandler()
		{
			// Hides first, then marks result successful and passes it.
			SetIsActive(false);
			result.SuccessResult = true;
			callback?.Invoke(result);
		}
		
		protected override void CloseWithWizardResult(ClashTestCreationWizard.WizardResult wizResult)
		{
			SetIsActive(false);
			result.WizardResult = wizResult;
			// The callback is cleared before it is invoked, so a repeated wizard close finds it
			// null; SuccessResult is not set here.
			Action<Result> cb = callback;
			callback = null;
			cb?.Invoke(result);
		}
		
		////////////////////////////////////////////
		void EscKeyHandler()
		{
			// Esc closes an open test dropdown first and otherwise acts like pressing Cancel.
			if (view.ClashTestDropdown.IsVisible.Value)
				view.ClashTestDropdown.Hide();
			else
				baseView.ButtonCancel.onClick.Invoke();
		}

		////////////////////////////////////////////
		void RefreshButtonNextCaption()
		{
			// Only wizard mode changes the Next caption: import-and-continue when a source and an
			// option are chosen, otherwise continue-without-import.
			if (wizardMode)
			{
				if (result.SelectedTest != null && result.IsAnyOptionToggled())
				{
					view.ButtonNextCaption.text = aux.UserText.ClashDetection_ImportSettings_ImportAndContinue;
				}
				else
				{
					view.ButtonNextCaption.text = aux.UserText.ClashDetection_ImportSettings_ContinueWithoutImport;
				}
			}
		}

		void RefreshLablesToggleCaption(bool isNewClashTest)
		{
			string labelsToggleText;
			if(isNewClashTest)
			{
				labelsToggleText = aux.UserText.ClashDetection_ImportSettings_Labels_New;
			}
			else
			{
				labelsToggleText = aux.UserText.ClashDetection_ImportSettings_Labels;
			}
			view.LabelsToggleCaption.text = labelsToggleText;
		}

		protected override void SetIsActive(bool value)
		{
			base.SetIsActive(value);
			
			// Activation is also forwarded to the toggle aggregator.
			toggleAggregator.SetIsActive(value);
		}
		
	}
}
