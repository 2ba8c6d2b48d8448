/*
 * Provides the shared base for list modes where the user multi-selects categories and stamps and
 * then applies or cancels. The UI's apply and cancel buttons call the abstract handlers from
 * construction until Close. Clicks flip one element, or a whole range when Shift is held. After
 * each change, counts across all shared categories go into the two selection captions. Subclasses
 * read the result through GetSelectedPresets.
 */
using System.Collections.Generic;
using ui6;
using ui5;
using aux;
using UnityEngine;
using input2;

public abstract class ManageStampsSelectMode<UI> : IManageStampMode, input2.IConsumer
	where UI: IManageStampSelectUI
{
	public abstract ManageStampsUI.ViewMode ListElementsMode { get; }
	abstract internal void HandleApply();
	abstract internal void HandleCancel();

	ToggleButtonData _deleteBtnData; public ToggleButtonData deleteBtnData => _deleteBtnData;
	ToggleButtonData _exportBtnData; public ToggleButtonData exportBtnData => _exportBtnData;

	UI ui;
	ManageStampsSharedData shared;

	/// <summary>
	/// Both toolbar toggles are shown but locked, and their state marks the active action: isDelete
	/// true toggles delete on and export off; false does the reverse.
	/// </summary>
	public ManageStampsSelectMode(ManageStampsSharedData shared, UI ui, bool isDelete)
	{
		this.ui = ui;
		this.shared = shared;

		ToggleView(true);
		Subscribe();

		_deleteBtnData = new ToggleButtonData
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(false),
			state = new EventedProperty<bool>(isDelete)
		};

		_exportBtnData = new ToggleButtonData
		{
			isVisible = new EventedProperty<bool>(true),
			isInteractable = new EventedProperty<bool>(false),
			state = new EventedProperty<bool>(!isDelete)
		};
	}

	/// <summary>
	/// Removes the listeners added in the constructor; until Close runs, the apply and cancel
	/// buttons keep calling this mode.
	/// </summary>
	public void Close()
	{
		Unsubscribe();
		ToggleView(false);
	}
	public bool IsInfoPanelVisible => false;

	public void HandleSelectionChanged(IStampListElement element)
	{

	}

	void ToggleView(bool on)
	{
		ui.toolbarApplyMode.SetActive(on);
		ui.selectPanel.SetActive(on);

	}

	void Subscribe()
	{
		ui.applyMode.onClick.AddListener(HandleApply);
		ui.cancelMode.onClick.AddListener(HandleCancel);
	}

	private void Unsubscribe()
	{
		ui.applyMode.onClick.RemoveListener(HandleApply);
		ui.cancelMode.onClick.RemoveListener(HandleCancel);
	}

	/// <summary>
	/// Turns off the caption refresh for each category and counts once at the end, then marks the
	/// list dirty so it redraws the new states.
	/// </summary>
	protected void ToggleAllItemsMultiSelect(bool state)
	{
		foreach (var categoryModel in shared.categories)
		{
			ToggleCategory(categoryModel, state, false);
		}

		RefershSelectedCaption(); 

		shared.listBuilder.SetDirty();
	}

	/// <summary>
	/// For each category, its own preset comes first, and only if the category is selected and has
	/// data. Its selected stamps follow whether or not the category itself is selected.
	/// </summary>
	protected List<vim.MarkerPreset> GetSelectedPresets()
	{
		List<vim.MarkerPreset> res = new List<vim.MarkerPreset>();


		foreach (var categoryModel in shared.categories)
		{
			if (categoryModel.IsMultiSelected)
            {
                var preset = categoryModel.category.TryGetVimData();
                if (preset != null)
                {
                    res.Add(preset);
				}
			}

			res.AddRange(categoryModel.GetMultiSelectedStamps());
		}

		return res;
	}

	public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement)
	{
		if (InputHelper.IsAnyShiftPressed)
		{
			ShiftToggle(categoryModel, previousSelectedElement);
		}
		else
		{
			ToggleCategory(categoryModel, !categoryModel.IsMultiSelected, true);
		}
	}

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement)
	{
		if (InputHelper.IsAnyShiftPressed)
		{
			ShiftToggle(stampModel, previousSelectedElement);
		}
		else
		{
			ToggleStamp(categoryModel, stampModel, !stampModel.IsMultiSelected, true);
		}
	}


	/// <summary>
	/// Flattens every category and its stamps into one sequence, such as [A, a1, a2, B, b1], so the
	/// helper can work out the range between the previous and the current element. Every element in
	/// the range gets the reverse value. Stamps are set in a first pass and categories in a second.
	/// Per-element caption refreshes are turned off and done once at the end.
	/// </summary>
	private void ShiftToggle(IHasMultiSelectedState current, IHasMultiSelectedState previousSelectedElement)
	{
		var refreshCaption = true;

		var presenterList = new List<ShiftToggleWrapper>();
		foreach (var categoryModel in shared.categories)
		{
			presenterList.Add(new ShiftToggleWrapper(categoryModel));

			foreach (var stampModel in categoryModel.stampPresenters)
			{
				presenterList.Add(new ShiftToggleWrapper(categoryModel, stampModel));
			}
		}

		// Matching is by reference; if the previous element is not in the list, previous is null
		// and the helper gets that.
		var previous = presenterList.Find(w => w.elem == previousSelectedElement);
		var c = presenterList.Find(w => w.elem == current);

		// If the clicked element is not found, nothing is toggled, but the caption is still
		// recounted.
		if (c != null )
        {
			UIHelperShared.ShiftToggle(presenterList, previous, c, out var trueArea, out var reverse);

			foreach (var elem in trueArea)
			{
				if (elem.stampModel != null)
				{
					ToggleStamp(elem.categoryModel, elem.stampModel, reverse, !refreshCaption);
				}
			}

			foreach (var elem in trueArea)
			{
				if (elem.stampModel == null)
				{
					ToggleCategory(elem.categoryModel, reverse, !refreshCaption);
				}
			}
		}
		else
        {
			UnityEngine.Debug.LogError("toElem not found");
		}

		if (refreshCaption)
        {
			RefershSelectedCaption(); 
		}
	}


	private void ToggleCategory(StampCategoryPresenterSpecific categoryModel, bool state, bool refreshCaption)
	{
		categoryModel.ToggleMultiSelect(state, true);

		if (refreshCaption)
		{
			RefershSelectedCaption();
		}
	}

	private void ToggleStamp(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, bool state, bool refreshCaption)
	{
		categoryModel.ToggleStampMultiSelect(stampModel, state);
		if (refreshCaption)
		{
			RefershSelectedCaption();
		}
	}

	/// <summary>
	/// Categories and stamps are counted separately, so a selected category does not add to the
	/// stamp count.
	/// </summary>
	private void RefershSelectedCaption()
	{

		int selectedCount = 0;
		int selectedStampsCount = 0;


		foreach (var categoryModel in shared.categories)
		{
			if (categoryModel.IsMultiSelected)
			{
				selectedCount++;
			}

			foreach (var stampModel in categoryModel.stampPresenters)
			{
				if (stampModel.IsMultiSelected)
				{
					selectedStampsCount++;
				}
			}
		}

		ui.selectedText1.text = string.Format(UserText.SelectCategoryTemplates, selectedCount);
		ui.selectedText2.text = string.Format(UserText.SelectStampTemplates, selectedStampsCount);
	}

    /// <summary>
    /// This mode takes no input of its own; both consumer methods do nothing.
    /// </summary>
    public void Consume(IReusableData inputData) { }

    public void Fill(Input2Log log) { }

    /// <summary>
    /// Puts a category or one of its stamps behind one toggle interface for range selection; elem
    /// is the stamp when one is given, otherwise the category.
    /// </summary>
    private class ShiftToggleWrapper : IHasToggleState, IFilterable
	{
		/// <summary>
		/// Always reports not filtered and ignores writes, so no element is skipped in a range.
		/// </summary>
		public bool isFiltered { get => false; set { } }

        public StampCategoryPresenterSpecific categoryModel;
        public StampTypePresenterSpecific stampModel;
        public IHasMultiSelectedState elem;
        public bool IsToggled => elem.IsMultiSelected;

        public ShiftToggleWrapper(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel = null)
        {
            this.categoryModel = categoryModel;
            this.stampModel = stampModel;
            if (stampModel != null)
            {
                elem = stampModel;
            }
            else
            {
                elem = categoryModel;
            }
        }
    }
}
