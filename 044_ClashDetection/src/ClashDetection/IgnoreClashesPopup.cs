/*
 * Runs the ignore-clashes popup. It shows an IgnoreClashesData built from a clash test's data
 * through toggle, search-set and rule components, and returns the edited data through a callback.
 * Awake stacks those components into a custom-height list builder as one scrolling column:
 * toggles, search sets, a 20-unit gap, one entry per rule, and an add-rule button. Open stores the
 * callback, and every close path builds a ResultData, hides the popup and invokes that callback.
 * While the search-set picker dropdown is active, input goes to it first.
 */
using System;
using System.Collections.Generic;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IgnoreClashes;
using ClashDetection.TestPanel;
using input2;
using UnityEngine;
using ui6;
using aux;

namespace ClashDetection
{
	////////////////////////////////////////////
	public class IgnoreClashesPopup : WizardWindow
	{
		public struct ResultData
		{
			public eResultType Type;
			public ClashTestCreationWizard.WizardResult WizardResult;
			public IgnoreClashesData Data;
		}

		public enum eResultType
		{
			Ok,
			Cancel
		}

		
		public static IgnoreClashesPopup Instance => Singleton<IgnoreClashesPopup>.Instance;

		protected override PopupBaseView baseView => view;
		
		[SerializeField]
		IgnoreClashesPopupView view;
		ClashTestDataWrapper clashTest;
		SearchSetsSelectionController searchSetSelectionController;
		bool isEditMode;
		Action<ResultData> callback;

		////////////////////////////////////////////
		protected override void Awake()
		{
			base.Awake();

			// The search-sets content and the rules list share one selection controller, bound to
			// the picker dropdown.
			searchSetSelectionController = new SearchSetsSelectionController(view.SearchSetPickerDropdown);

			var toggles         = new RectTransformListBuilderElement(view.TogglesContent);
			var addNewRuleButton = new RectTransformListBuilderElement(view.RulesListComponent.ButtonAddNewRuleContent);
			var offsetBeforeRules = new EmptyListBuilderElement(20);
			// The argument order fixes the vertical layout. The presenters list is kept by
			// reference, not copied, so the holder sees that list as it changes.
			ListBuilderElementsHolder holder = new ListBuilderElementsHolder(toggles, view.SearchSetsContent, offsetBeforeRules, view.RulesListComponent.Presenters, addNewRuleButton);
			view.ListBuilder.LinkList(holder);

			view.SearchSetsContent.Init(searchSetSelectionController);
			// Any height change in the search sets and any rule edit mark the list builder dirty.
			view.SearchSetsContent.OnHeightChanged += () => view.ListBuilder.SetDirty();
			view.RulesListComponent.OnRulesChanged += () => view.ListBuilder.SetDirty();
			view.ListBuilder.IsActive              =  true;

			view.RulesListComponent.SetSearchSetSelectionController(searchSetSelectionController);
			
			TitleComponent.Init("Ignore clashes");

		}


		////////////////////////////////////////////
		public void Open(ClashTestDataWrapper clashTest, Action<ResultData> callback, bool editMode)
		{
			Open(clashTest, callback, editMode, false);
		}

		public void Open(ClashTestDataWrapper clashTest, Action<ResultData> callback, bool editMode,
			bool isWizardMode)
		{
			this.callback = callback;
			
			SetIsEditMode(editMode);
			RefreshWizardState(isWizardMode);
			TitleComponent.Refresh(isWizardMode, clashTest.Name);

			this.clashTest = clashTest;
			// The components work on a new IgnoreClashesData built from the test's data, not on
			// clashTest.Data itself.
			IgnoreClashesData data = new IgnoreClashesData(clashTest.Data);
			RefreshData(data);
			view.ListBuilder.ScrollToTop();
			SetIsActive(true);
		}

		////////////////////////////////////////////
		void SetIsEditMode(bool value)
		{
			isEditMode = value;
			view.ToggleComponent.SetIsEditMode(value);
			view.SearchSetsContent.SetIsEditMode(value);
			view.RulesListComponent.SetIsEditMode(value);

			// Opening read-only leaves OK disabled.
			view.ButtonOk.interactable = value;
		}

		protected override void RefreshWizardState(bool isWizard)
		{
			base.RefreshWizardState(isWizard);
			
			// OK and Cancel are hidden in wizard mode.
			view.ButtonOk.gameObject.SetActive(!isWizard);
			view.ButtonCancel.gameObject.SetActive(!isWizard);
		}

		////////////////////////////////////////////
		void RefreshData(IgnoreClashesData data)
		{
			view.ToggleComponent.Refresh(data);
			view.SearchSetsContent.Refresh(data);
			view.RulesListComponent.Refresh(data);
		}

		////////////////////////////////////////////
		protected override void SetIsActive(bool value)
		{
			base.SetIsActive(value);
			view.ListBuilder.IsActive = value;
		}

		////////////////////////////////////////////
		protected override void OnCloseWithCancelHandler()
		{
			// A cancel result carries no data, and here the callback runs before the popup hides.
			var data = new ResultData()
			{
				Type = eResultType.Cancel
			};
			
			callback?.Invoke(data);
			SetIsActive(false);
		}

		////////////////////////////////////////////
		protected override void OnCloseWithOkHandler()
		{
			// The result is gathered fresh from the three components, so it reflects what is on
			// screen rather than the data passed to Open.
			IgnoreClashesData data = new IgnoreClashesData();
			view.ToggleComponent.FillData(data);
			view.SearchSetsContent.FillData(data);
			view.RulesListComponent.FillData(data);
			var resata = new ResultData()
			{
				Type = eResultType.Ok,
				Data = data
			};

			// The popup hides before the callback, the reverse of the cancel order.
			SetIsActive(false);
			callback?.Invoke(resata);
		}

		protected override void CloseWithWizardResult(ClashTestCreationWizard.WizardResult wizResult)
		{
			// Type is never set here, so it stays at its default, Ok. Data is filled only when
			// IsSuccess accepts the wizard result and is otherwise left at its default.
			var data = new ResultData()
			{
				WizardResult = wizResult,
			};

			if (ClashTestCreationWizard.IsSuccess(wizResult))
			{
				IgnoreClashesData resultData = new IgnoreClashesData();
				view.ToggleComponent.FillData(resultData);
				view.SearchSetsContent.FillData(resultData);
				view.RulesListComponent.FillData(resultData);
				data.Data = resultData;
			}
			
			SetIsActive(false);
			callback?.Invoke(data);
		}
		
		////////////////////////////////////////////
		public override void Consume(IReusableData inputData)
		{
			// The open dropdown sees the input first, and the base window then consumes the same
			// input.
			if (view.SearchSetPickerDropdown.IsActive)
				view.SearchSetPickerDropdown.Consume(inputData);
			base.Consume(inputData);
		}

		////////////////////////////////////////////
		protected override void FillCustomConsumers(Input2Log log)
		{
			base.FillCustomConsumers(log);
			
			// Registers the picker dropdown as an extra input consumer alongside the base ones.
			view.SearchSetPickerDropdown.Fill(log);
		}

		////////////////////////////////////////////
		class RectTransformListBuilderElement : IDrawableCustomHeight
		{
			/// <summary>
			/// Wraps an existing RectTransform as a list element. Create and Release only show or
			/// hide it and ignore the parent, and its height is read live from the rect.
			/// </summary>
			public bool IsViewExist => isActive;
			public bool isFiltered { get => false; set { } }
			public float height => rectTransform.rect.height;

			bool isActive;
			RectTransform rectTransform;

			public RectTransformListBuilderElement(RectTransform rectTransform)
			{
				this.rectTransform = rectTransform;
			}
			
			public void Create(Transform parent)
			{
				isActive = true;
				rectTransform.gameObject.SetActive(true);
			}

			public void Release()
			{
				isActive = false;
				rectTransform.gameObject.SetActive(false);
			}

			public void SetPosition(float x, float y)
			{
				// The list builder's y grows downward, so it is negated here; for example, y=120
				// puts the element at anchored y -120.
				rectTransform.anchoredPosition = new Vector2(x, -y);
			}
		}

		/// <summary>
		/// An invisible fixed-height spacer: Create, Release and SetPosition do nothing, and only
		/// its height affects the layout.
		/// </summary>
		class EmptyListBuilderElement : IDrawableCustomHeight
		{
			public bool IsViewExist => true;
			public bool isFiltered { get => false; set { } }
			public float height { get; private set; }

			public EmptyListBuilderElement(float height)
			{
				this.height = height;
			}

			public void Create(Transform parent)
			{
			}

			public void Release()
			{
			}

			public void SetPosition(float x, float y)
			{
			}
		}

		/// <summary>
		/// Maps list indices to sections: 0 is toggles, 1 is search sets, 2 is the spacer, the last
		/// index is the add-rule button, and everything between is a rule presenter.
		/// </summary>
		class ListBuilderElementsHolder : IElementsHolderCustom
		{
			IDrawableCustomHeight togglesContent;
			IDrawableCustomHeight searchSetsContent;
			IDrawableCustomHeight offsetBeforeRules;
			List<IRulePresenter>  rulesPresenters;
			IDrawableCustomHeight addNewRuleButton;

			public ListBuilderElementsHolder(IDrawableCustomHeight               togglesContent,
			                                 IDrawableCustomHeight               searchSetsContent, 
			                                 IDrawableCustomHeight offsetBeforeRules,
			                                 List<IRulePresenter>                presenters,
			                                 IDrawableCustomHeight               addNewRuleButton)
			{
				this.togglesContent        = togglesContent;
				this.searchSetsContent     = searchSetsContent;
				this.offsetBeforeRules = offsetBeforeRules;
				rulesPresenters            = presenters;
				this.addNewRuleButton      = addNewRuleButton;
			}

			/// <summary>
			/// Four fixed elements plus one per rule, so 2 rules give a Count of 6.
			/// </summary>
			public int Count => rulesPresenters.Count + 4;
			
			public IDrawableCustomHeight Get(int i)
			{
				if (i == 0)
					return togglesContent;
				if (i == 1)
					return searchSetsContent;
				if (i == 2)
					return offsetBeforeRules;
				
				// add new rule button
				if (i == Count - 1)
					return addNewRuleButton;

				// Rule presenters start at index 3. With 2 rules, i=3 and i=4 map to presenters 0
				// and 1, and i=5 is caught above as the button.
				int index = i - 3;
				return rulesPresenters[index];
			}
		}
		
		
	}
}
