/*
 * Drives a searchable, multi-select list of linked models for a LinkedModelCollectionView.
 * ReloadData makes one item presenter for each descriptor with a non-empty id and toggles the ones
 * in the selected set. It adds selected descriptors that the list lacks as extra toggled items,
 * then reapplies the current search filter. ToggledItemsCounter follows clicks, Enter selection
 * and select-all, and drives the three-state select-all control. GetAppliedLinkedModelDescriptors
 * reads the toggled items back out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using aux;
using input2;
using project.settings;
using ui;
using ui.groups_list;
using ui6;
using ralveto;
using static ralveto.Project.Props5;

public sealed class LinkedModelCollectionPresenter
{
	/// <summary>
	/// Reads the view's visibility; deactivating turns off the list controller and releases all
	/// items.
	/// </summary>
	public bool IsActive
	{
		get => UIHelper.IsVisible(view);
		set
		{
			if (IsActive == value) return;
			itemController.IsActive = value;
			if (value == false) Release();
		}
	}
	
	private readonly LinkedModelCollectionView view;
	private readonly List<LinkedModelPresenter> itemPresenters = new List<LinkedModelPresenter>();
	public readonly EventedProperty<int> ToggledItemsCounter = new EventedProperty<int>();
	private GroupsListGeneric<LinkedModelPresenter> itemController;
	/// <summary>
	/// Selected descriptors that had no matching list item; they feed the warning text.
	/// </summary>
	private IReadOnlyCollection<EntityIdNamed> missedLinkedModels;

	public LinkedModelCollectionPresenter(LinkedModelCollectionView view)
	{
		this.view = view;
		
		InitializeItemsController();
	
		view.OnSelectAllClicked += SelectAllHandler;
		view.OnFilterValueChanged += FilterChangedHandler;
		ToggledItemsCounter.OnChanged += RepaintSelectAll;
	}

	public void ReloadData(IEnumerable<EntityIdNamed> linkedModels, IEnumerable<EntityIdNamed> selecetedModels)
	{
		LoadData(linkedModels, selecetedModels);
		FilterChangedHandler(view?.SearchFilterValue);
	}

	private void LoadData(IEnumerable<EntityIdNamed> linkedModels, IEnumerable<EntityIdNamed> selecetedModels)
	{
		Release();

		// A null selection means nothing is toggled. The set is a copy, so removing matches from
		// it below leaves the caller's sequence untouched.
		var selecetedHash = selecetedModels != null ? new HashSet<EntityIdNamed>(selecetedModels) : null;
		FillItemsController(linkedModels, selecetedHash);
		itemController.IsActive = true;
		Repaint();
	}

	#region [   StatesController   ]
	
	private void InitializeItemsController()
	{
		this.itemController = new GroupsListGeneric<LinkedModelPresenter>(view.ListBuilder);
		itemController.ToggleMultiOpertaions(true);
		itemController.OnItemsSelectedByEnter += ProccessToggledItems;
	}
	
	private void FillItemsController(IEnumerable<EntityIdNamed> linkedDescriptors, HashSet<EntityIdNamed> selecetedHash)
	{
		// The count starts from the whole selection, because every selected descriptor ends up
		// toggled, matched or not. Example: 3 selected with 2 found in the list gives 2 toggled
		// list items plus 1 extra item, a count of 3.
		int toggledItemsCount = selecetedHash?.Count ?? 0;

		if (linkedDescriptors != null)
		{
			foreach (var linkedDescriptor in linkedDescriptors)
			{
				// A descriptor with an empty id gets no item here; if it was selected, it stays in
				// the set and the loop below adds it.
				if (linkedDescriptor.EntityId.IsEmpty)
					continue;
				
				var isToggled = selecetedHash?.Contains(linkedDescriptor) ?? false;
				selecetedHash?.Remove(linkedDescriptor);
					
				var linkedModelPresenter = CreateItemPresenter(linkedDescriptor, isToggled);
				itemPresenters.Add(linkedModelPresenter);
			}
		}
	   
		if (selecetedHash != null)
		{
			foreach (var selectedDescriptor in selecetedHash)
			{
				var missedLinkedDescriptor = CreateItemPresenter(selectedDescriptor, true);
				itemPresenters.Add(missedLinkedDescriptor);
			}
		}
		
		// After the removals, only selected descriptors missing from the list remain.
		missedLinkedModels = selecetedHash;
		ToggledItemsCounter.Value = toggledItemsCount;
	}

	private LinkedModelPresenter CreateItemPresenter(EntityIdNamed data, bool isSelected)
	{
		var presenter = new LinkedModelPresenter(view.ItemPrefab, data, isSelected);
		// Clicks go through the list controller, which returns the affected items, so the counter
		// is updated in one place.
		presenter.OnClick += () => ProccessToggledItems(itemController.Presenter_OnClick(presenter));
		presenter.OnBeginHover += () => itemController.SelectSpecificPresenterPassive(presenter, false);
		presenter.OnEndHover += () => itemController.DeselectSpecificPresenterPassive(presenter);
		return presenter;
	}

	public void Release()
	{
		foreach (var presenter in itemPresenters)
			presenter.Release();
		itemPresenters.Clear();

		itemController.IsActive = false;

        ToggledItemsCounter.Value = 0;
        missedLinkedModels = null;
	}

	private void SelectAllHandler()
	{
		if (itemPresenters.Count == 0)
			return;
		
		// Selects all when nothing is toggled, otherwise deselects all. Example: with 2 of 5
		// toggled, all 5 are untoggled and the count becomes 0.
		var state = ToggledItemsCounter.Value == 0;
		itemPresenters.ForEach(p => p.Toggle(state));
		ToggledItemsCounter.Value = state ? itemPresenters.Count : 0;
	}
	/// <summary>
	/// Applies the controller's toggle results and changes the counter by the net difference: each
	/// item going from off to on adds 1, and each going from on to off subtracts 1.
	/// </summary>
	private void ProccessToggledItems(IList<ToggleDataStruct<LinkedModelPresenter>> affectedItems)
	{
		if (affectedItems == null)
			return;
		
		int toggledDelta = 0;
		foreach (var itemWrapper in affectedItems)
		{
			// The presenter still holds the old state and the wrapper holds the new one, so they
			// are compared before the presenter is toggled below.
			var oldState = itemWrapper.data.IsToggled;
			var newState = itemWrapper.IsToggled;
			if (oldState != newState)
			{
				if (newState)
					toggledDelta++;
				else
					toggledDelta--;
			}
			itemWrapper.data?.Toggle(newState);
		}
		ToggledItemsCounter.Value += toggledDelta;
        UnityEngine.Debug.Log($"recalculate toggled items, changed items: {affectedItems.Count}, toggled delta: {toggledDelta}, toggled: {ToggledItemsCounter.Value}");
    }
	
	#endregion
	
	#region [   model providing   ]

	public List<EntityIdNamed> GetAppliedLinkedModelDescriptors()
	{
		// Returns null rather than an empty list when nothing is toggled.
		if (ToggledItemsCounter.Value == 0)
			return null;
		var result = new List<EntityIdNamed>(ToggledItemsCounter.Value);
		foreach (var p in itemPresenters)
		{
			if (p.IsToggled)
				result.Add(p.data);
		}

		return result;
	}
	
	#endregion
    
    #region [   search filter mechanism   ]

    /// <summary>
    /// An empty filter shows every item. Otherwise an item is marked filtered when its name does
    /// not match the wildcard pattern, ignoring case, and the controller then reorders the list.
    /// </summary>
    private void FilterChangedHandler(string value)
    {
        System.Text.RegularExpressions.Regex wildcardRegex = null;
        if (!string.IsNullOrEmpty(value))
            wildcardRegex = TypeHelperShared.WildcardToRegex(value, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        foreach (var p in itemPresenters)
            p.isFiltered = wildcardRegex != null && GetIsFilteredBySearch(p, wildcardRegex);

        itemController?.ReOrder();
    }
    private bool GetIsFilteredBySearch(LinkedModelPresenter presenter, System.Text.RegularExpressions.Regex wildcardRegex)
    {
        var fullCaption = presenter.data.Name;
        var isFiltered = !wildcardRegex.IsMatch(fullCaption);
        return isFiltered;
    }

    #endregion

    #region [   Repaint   ]

    private void RepaintSelectAll(int toggledItemsCounter)
    {
        // The select-all state is 0 when nothing is toggled, 1 when everything is, and 2 for a
        // partial selection; for example, 3 of 5 toggled gives 2.
        int selectAllState = toggledItemsCounter == 0 ? 0 : toggledItemsCounter == itemPresenters.Count ? 1 : 2;
        view?.RepaintSelectAll(selectAllState);
    }
    
    private void RepaintWarning()
    {
        // The warning is built from the selected models missing from the list; the view hides the
        // warning group when the text is empty.
        string message = ModelStateHelper.GetMsgMissingGrids(missedLinkedModels, "000000");
        view?.RepaintWarning(message);
    }
    
    private void Repaint()
    {
        itemController.FullRefresh(itemPresenters, true);
        RepaintSelectAll(ToggledItemsCounter.Value);
        RepaintWarning();
    }

    #endregion

    public IConsumer Consumer => itemController;

	private sealed class LinkedModelPresenter : ListItemPresenter6<LinkedModelView, EntityIdNamed>
	{
		public LinkedModelPresenter(LinkedModelView prefab, EntityIdNamed data, bool isToggled) : base(prefab, data, data.Name)
		{
			isFiltered = false;
			Toggle(isToggled);
		}

		public int? NumberOfGrids
		{
			get
			{
				var modelState = ModelStateHelper.GetModelState(data.EntityId);
				// A grid count is shown only for models in the EXISTS_LOADED state. A model that
				// is not in the grid map shows 0.
				if (modelState != ModelStateHelper.ModelIdState.EXISTS_LOADED )	return null;
				ReadOnlyCollection<SceneBuilder.GridMem> gridsList = null;
				SceneBuilder.Instance?.LinkToGridsMap.TryGetValue(data.EntityId, out gridsList);
				return gridsList?.Count ?? 0;
			}
		}

		/// <summary>
		/// Marks items whose model state is MISSING, so the view can show them differently.
		/// </summary>
		public bool IsMissed => ModelStateHelper.GetModelState(data.EntityId) == ModelStateHelper.ModelIdState.MISSING;

		protected override string GetCaption() => data.Name;

		protected override void RefreshView()
		{
			if (View == null)
                return;

			View.Refresh(Caption, NumberOfGrids, IsSelected, IsToggled, false, IsMissed);
		}
	}
}
