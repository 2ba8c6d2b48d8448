/*
 * Popup that shows and edits the clashing type and settings of one clash test rule. Open takes the
 * rule from the test, or a default Hard rule when none exists, decodes its TestType and lets each
 * field refresh itself from it. The currentType setter keeps the rule's TestType and
 * currentCategory in step. The type dropdown is built lazily and offers only types of the current
 * category. On a successful close, the visible fields write their values back into the rule, which
 * reaches the caller's callback inside a Result together with the wizard outcome.
 */
using aux;
using AppProfiler;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.clashingType;
using ClashDetection.TestPanel;
using input2;

namespace ClashDetection
{
	public class ClashingTypePopup : WizardWindow
	{
		/// <summary>
		/// SuccessResult is false and Rule is left default on the cancel and failed-wizard paths;
		/// only a successful close fills Rule.
		/// </summary>
		public struct Result
		{
			public bool SuccessResult;
			public Evvirel.Clashes.SClashesTestRule Rule;
			public ClashTestCreationWizard.WizardResult WizardResult;
		}

		[SerializeField] ClashingTypePopupView view;
		List<Field> fields;

		Action<Result> callback;
		Evvirel.Clashes.SClashesTestRule currentRule;
		/// <summary>
		/// When false, the popup is view-only: OK closes without writing anything back.
		/// </summary>
		bool isEditMode;
		/// <summary>
		/// Set when the stored TestType is not a known enum value; the caption then reads unknown,
		/// all fields are hidden and OK is disabled in edit mode.
		/// </summary>
		bool isUnknownClashingType;
		Evvirel.Clashes.ClashesAPI.TestTypeCategoryEnum currentCategory;

		List<DropdownOptions> oldClashingTypeOptions;
		List<DropdownOptions> requiredTypeOptions;

		/// <summary>
		/// Assigning a type also writes its integer into the rule and derives its category, which
		/// later limits the dropdown to types of that category.
		/// </summary>
		Evvirel.Clashes.TestTypeEnum currentType
		{
			get => _type;
			set
			{
				_type = value;
				currentRule.TestType = (int)value;
				currentCategory = ClashTestHelperShared.GetCategory(value);
			}
		}
		Evvirel.Clashes.TestTypeEnum _type;

		#region ClashWindow.Window

		protected override ClashDetection.GroupingPopupComponents.PopupBaseView baseView => view;

		protected override void Awake()
		{
			base.Awake();
			InitFields();
			// Options are set each time the dropdown is about to open, because the category can
			// differ between openings.
			view.ClashingTypeDropdownButton.BeforeOpening += BuildClashingTypeDropdown;
			TitleComponent.Init("Clashing type");
		}

		private void InitFields()
		{
			fields = new List<Field>
			{
				view.TouchingObjectsIsClashField,
				view.InsideField,
				view.HorizontalVerticalFields,
				view.CollideAsFirstObjectField,
				view.SurfaceField,
				view.IgnoreClashesInTheSameElementsField,
				view.AboveBelowSelectAlgoField,
				view.AboveBelowTouchIsClashField,
			};
			foreach (var f in fields)
			{
				f.Init();
			}

			// While the first-object option is on, the same-elements field is made
			// non-interactive.
			view.CollideAsFirstObjectField.OnValueChanged += () => view.IgnoreClashesInTheSameElementsField.SetIsInteractable(!view.CollideAsFirstObjectField.Value);
			// Locking or unlocking the horizontal and vertical fields switches the type between
			// its plain and split variants; see ValidateTestType.
			view.HorizontalVerticalFields.OnLockChanged += () =>
			{
				currentType = ValidateTestType(currentType);
				RefreshVideoPlayer();
			};

			// Surface and vertical distance are written to the rule immediately rather than on OK,
			// because the preview clip is chosen from the rule's values.
			view.SurfaceField.OnSurfaceChanged += () =>
			{
				currentRule.SurfaceType = view.SurfaceField.CurrentSurface;
				RefreshVideoPlayer();
				view.AboveBelowSelectAlgoField.SetSurfaceType(view.SurfaceField.CurrentSurface);
			};
			view.AboveBelowSelectAlgoField.OnChanged += (bool useVerticalDistance) =>
			{
				currentRule.UseVerticalDistance = useVerticalDistance;
				RefreshVideoPlayer();
			};
		}

		/// <summary>
		/// SetIsEditMode runs before the type is decoded, so RefreshView recomputes the dropdown's
		/// interactable state afterwards. If TestType is not a valid enum value, currentType keeps
		/// its previous value and the raw number stays in the rule. The callback is stored last,
		/// after the popup is active.
		/// </summary>
		public void Open(ClashTestDataWrapper clashTest, bool isEditMode, Action<Result> resultCallback, bool isWizardMode = false)
		{

			if (clashTest?.Data?.Revision?.Customization?.Rule is { } rule)
			{
				currentRule = rule;
			}
			else
			{
				Debug.LogError($"Can't get clash test {clashTest.Name}[{clashTest.GUID}] customization");
				currentRule = ClashTestsManager.Instance.GetDefaultRule(Evvirel.Clashes.TestTypeEnum.Hard);
			}

			SetIsEditMode(isEditMode);
			if (EnumUtil.TryFromInt(currentRule.TestType, Evvirel.Clashes.TestTypeEnum.Hard, out Evvirel.Clashes.TestTypeEnum type))
			{
				isUnknownClashingType = false;
				currentType = type;
			}
			else
			{
				isUnknownClashingType = true;
			}

			foreach (var f in fields)
			{
				f.RefreshByClashTest(currentRule);
			}
			RefreshView();
			TitleComponent.Refresh(true, clashTest.Name);
			RefreshWizardState(isWizardMode);
			SetIsActive(true);
			callback = resultCallback;
		}

		/// <summary>
		/// In wizard mode both OK and Cancel are hidden; outside it, Cancel appears only while
		/// editing. Open calls this after SetIsEditMode, so this rule for Cancel wins.
		/// </summary>
		protected override void RefreshWizardState(bool isWizard)
		{
			base.RefreshWizardState(isWizard);
			view.ButtonOk.gameObject.SetActive(isWizard == false);
			view.ButtonCancel.gameObject.SetActive(isWizard == false && isEditMode == true);
		}

		private void SetIsEditMode(bool value)
		{
			isEditMode = value;

			foreach (var f in fields)
			{
				f.SetIsEditMode(value);
			}

			view.ClashingTypeDropdownButton.interactable = !isUnknownClashingType && isEditMode;
			view.ButtonCancel.gameObject.SetActive(isEditMode);
			RefreshSuccessButtonInteractable();
		}

		private void RefreshView()
		{
			view.ClashingTypeDropdownButton.interactable = !isUnknownClashingType && isEditMode;
			if (isUnknownClashingType)
			{
				view.SelectedClashinTypeCaption.text = aux.UserText.Unknown;
				foreach (var f in fields)
				{
					f.IsVisible = false;
				}
			}
			else
			{
				view.SelectedClashinTypeCaption.text = ClashDetectionDataHelper.GetCaption(currentType);
				foreach (var f in fields)
				{
					f.SetTestType(currentType);
				}
			}
			RefreshVideoPlayer();
			RefreshSuccessButtonInteractable();
		}

		/// <summary>
		/// The clip depends on type, surface and vertical-distance choice, so a change of surface
		/// alone picks a new clip and rotation.
		/// </summary>
		private void RefreshVideoPlayer()
		{
			if (isUnknownClashingType)
			{
				view.VideoPlayer.Stop();
			}
			else
			{
				ClashTestHelper.GetClip((Evvirel.Clashes.TestTypeEnum)currentRule.TestType,
					currentRule.SurfaceType, currentRule.UseVerticalDistance, out var clip, out float rotation);
				view.VideoPlayer.Play(clip, true);
				view.VideoPlayer.SetRotation(rotation);
			}
		}
		protected override void OnCloseWithCancelHandler()
		{
			ClosePopup(false);
		}

		protected override void OnCloseWithOkHandler()
		{
			if (isEditMode)
				ClosePopupWithSuccesss(true);
			else
				ClosePopup(false);
		}

		/// <summary>
		/// A non-success wizard result is passed on alone, without applying any field.
		/// </summary>
		protected override void CloseWithWizardResult(ClashTestCreationWizard.WizardResult wizResult)
		{
			if (ClashTestCreationWizard.IsSuccess(wizResult))
				ClosePopupWithSuccesss(true, wizResult);
			else
				ClosePopup(wizResult);
		}

		/// <summary>
		/// Only visible fields apply their values, so settings hidden for the current type leave
		/// the rule unchanged. The callback is cleared before it runs, so a callback that reopens
		/// the popup keeps its new callback.
		/// </summary>
		private void ClosePopupWithSuccesss(bool isSuccess, ClashTestCreationWizard.WizardResult wizardResult = ClashTestCreationWizard.WizardResult.Next)
		{
			foreach (var f in fields)
			{
				if (f.IsVisible)
				{
					f.ApplyDataToClashTest(ref currentRule);
				}
			}

			SetIsActive(false);
			var callbackCopy = callback;
			callback = null;
			callbackCopy?.Invoke(new Result
			{
				SuccessResult = isSuccess,
				Rule = currentRule,
				WizardResult = wizardResult,
			});
		}

		private void ClosePopup(bool isSuccess)
		{
			var callbackCopy = callback;
			callback = null;
			callbackCopy?.Invoke(new Result
			{
				SuccessResult = isSuccess,
			});
			SetIsActive(false);
		}
		private void ClosePopup(ClashTestCreationWizard.WizardResult resultType)
		{
			var callbackCopy = callback;
			callback = null;
			callbackCopy?.Invoke(new Result
			{
				WizardResult = resultType,
			});
			SetIsActive(false);
		}

		protected override void SetIsActive(bool value)
		{
			if (value == false)
			{
				ClearVideoPlayerData();
			}
			base.SetIsActive(value);
		}

		#endregion

		#region Type dropbox
		/// <summary>
		/// Creates both option lists once. Each option routes through ValidateTestType, so picking
		/// Clearance while the horizontal and vertical fields are not synced stores ClearanceSplit.
		/// </summary>
		void TryInit()
		{
			void selectClashingType(Evvirel.Clashes.TestTypeEnum selectedType)
			{
				currentType = ValidateTestType(selectedType);
				RefreshView();
			}

			if (oldClashingTypeOptions is not null)
			{
				return;
			}

			oldClashingTypeOptions = new List<DropdownOptions>
			{
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.Hard, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.TT_Tolerance, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.Clearance, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.DirectAbove, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.DirectBelow, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.FindDublicates, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.Inside, selectClashingType),
			};

			requiredTypeOptions = new List<DropdownOptions>
			{
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.RequiredObjectProximity, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.RequiredObjectProximityInside, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.RequiredObjectProximityAbove, selectClashingType),
				GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum.RequiredObjectProximityBelow, selectClashingType),
			};
		}

		private void BuildClashingTypeDropdown()
		{
			TryInit();
			// Categories other than OldType and RequiredObject get an empty list.
			List<DropdownOptions> options = currentCategory switch
			{
				Evvirel.Clashes.ClashesAPI.TestTypeCategoryEnum.OldType => oldClashingTypeOptions,
				Evvirel.Clashes.ClashesAPI.TestTypeCategoryEnum.RequiredObject => requiredTypeOptions,
				_ => new List<DropdownOptions>(),
			};
			view.ClashingTypeDropdown.SetOptions(options);
		}

		private DropdownOptions GetTypeDropdownOption(Evvirel.Clashes.TestTypeEnum type, Action<Evvirel.Clashes.TestTypeEnum> selectHandler)
		{
			return new DropdownOptions(ClashDetectionDataHelper.GetCaption(type, true), null, null, () => selectHandler(type));
		}

		/// <summary>
		/// Synced fields turn ClearanceSplit, ToleranceSplit and RequiredObjectProximitySplit into
		/// their plain forms, and unsynced fields do the reverse; every other type passes through
		/// unchanged.
		/// </summary>
		private Evvirel.Clashes.TestTypeEnum ValidateTestType(Evvirel.Clashes.TestTypeEnum testType)
		{
			if (view.HorizontalVerticalFields.FieldsSynced)
			{
				return testType switch
				{
					Evvirel.Clashes.TestTypeEnum.ClearanceSplit => Evvirel.Clashes.TestTypeEnum.Clearance,
					Evvirel.Clashes.TestTypeEnum.ToleranceSplit => Evvirel.Clashes.TestTypeEnum.TT_Tolerance,
					Evvirel.Clashes.TestTypeEnum.RequiredObjectProximitySplit => Evvirel.Clashes.TestTypeEnum.RequiredObjectProximity,
					_ => testType,
				};
			}
			else
			{
				return testType switch
				{
					Evvirel.Clashes.TestTypeEnum.Clearance => Evvirel.Clashes.TestTypeEnum.ClearanceSplit,
					Evvirel.Clashes.TestTypeEnum.TT_Tolerance => Evvirel.Clashes.TestTypeEnum.ToleranceSplit,
					Evvirel.Clashes.TestTypeEnum.RequiredObjectProximity => Evvirel.Clashes.TestTypeEnum.RequiredObjectProximitySplit,
					_ => testType,
				};
			}
		}



		#endregion
		/// <summary>
		/// The dropdown receives input before the base window.
		/// </summary>
		public override void Consume(IReusableData inputData)
		{
			view.ClashingTypeDropdown.Consume(inputData);
			base.Consume(inputData);
		}

		private void RefreshSuccessButtonInteractable()
		{
			// False only in edit mode with an unknown type, which disables both OK and Next;
			// view-only mode leaves them enabled.
			bool newState = isEditMode == true && isUnknownClashingType == false || isEditMode == false;
			view.ButtonOk.interactable = newState;
			buttonNext.interactable = newState;
		}

		/// <summary>
		/// Called whenever the popup is deactivated, so each close path releases the player's
		/// resources.
		/// </summary>
		private void ClearVideoPlayerData()
		{
			view.VideoPlayer.Dispose();
		}
	}
}
