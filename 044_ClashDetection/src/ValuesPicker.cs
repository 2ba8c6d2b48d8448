/*
 * A Unity dropdown that shows a searchable, grouped list of values the user can toggle on and off.
 * Outside code fills it either from data through RefreshItems or by hiding rows through
 * ProcessFilterLocally. Each row presenter sits in the exact-match, toggled or normal group, and
 * the list is re-sorted and the dropdown resized after each change. Clicks and Enter pass through
 * ProcessToggle, which enforces MaxToggledItemCount and reports the changes through
 * OnSelectionChange. The presenters list keeps one reusable NewItemPresenter at index 0 to preview
 * a typed value that is not in the data, so Awake must run before any public call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.Assertions;
using input2;
using Group = ui.groups_list.Group;

public class ValuesPicker : MonoBehaviour, IInteractableConsumer
{
	/// <summary>
	/// Inspector-tuned limits; in this class only MaxElementsOnPage (load-more threshold) and
	/// MaxToggledItemCount (toggle cap in ProcessToggle) are read.
	/// </summary>
	[Serializable]
	public class Parameters
	{
		public float SearchRequestDelaySeconds => searchRequestDelaySeconds;
		public float QuickRequestTimeoutSeconds => quickRequestTimeoutSeconds;
		public int MaxElementsOnPage => maxElementsOnPage;
		public int MaxToggledItemCount => maxToggledItemCount;

		[SerializeField, Range(0, 5)] private float searchRequestDelaySeconds = 0.3f;
		[SerializeField, Range(0, 5)] private float quickRequestTimeoutSeconds = 0.6f;
		[SerializeField, Range(10, 1000)] private int maxElementsOnPage = 300;
		[SerializeField, Range(1, 99)] private int maxToggledItemCount;
	}

	/// <summary>
	/// One entry per presenter whose toggle state really changed in ProcessToggle; isNew is true
	/// only for the NewItemPresenter row, i.e. a typed value not taken from the data.
	/// </summary>
	public struct SelectionChangeData
	{
		public ValueData data;
		public bool isToggled;
		public bool isNew;

		public SelectionChangeData(ValueData data, bool isToggled, bool isNew)
		{
			this.data = data;
			this.isToggled = isToggled;
			this.isNew = isNew;
		}
	}

	/// <summary>
	/// The single preview row for a typed value, created once in Awake with null data and reused by
	/// swapping its data and caption through ModifyData instead of building a new presenter.
	/// </summary>
	public class NewItemPresenter : Presenter
	{
		public NewItemPresenter(DropdownItemNewValue prefab) : base(
			ExactMatchSearchGroupId, 0, prefab, null, null, true)
		{
			orderInGroup = "-";
		}

		public void ModifyData(ValueData data, string caption)
		{
			this.data = data;
			RefreshCaption(caption);
		}
	}

	/// <summary>
	/// One list row; groupId and orderInGroup are strings because the list sorts both with the
	/// comparer passed in Awake, and local filtering rewrites groupId to move a row between groups.
	/// </summary>
	public class Presenter :
		SelectableToggleablePresenter<DropdownItemNewValue, ValueData>,
		IToggleablePresenterInGroup
	{
		public event Action OnBeginHover;
		public event Action OnEndHover;

		public string groupId { get; set; }
		public string orderInGroup { get; set; }
		public string caption { get; private set; }

		private bool isNew;
		private bool isPassive;
		/// <summary>
		/// Non-null only for rows built with isNew, and passed to both the view and the width
		/// estimate so the extra label is counted in the dropdown width.
		/// </summary>
		private string isNewCaption => isNew ? aux.UserText.NewValue : null;

		public Presenter(string groupId, int orderInGroup, DropdownItemNewValue prefab, ValueData data, string caption,
		                 bool isNew) : base(data, prefab, prefab.height)
		{
			this.groupId = groupId;
			this.isNew = isNew;
			this.orderInGroup = orderInGroup.ToString();
			RefreshCaption(caption);
		}

		public float GetEstimateWidth()
		{
			return ((DropdownItemNewValue)prefab).GetEstimateWidth(caption, isNewCaption);
		}

		public void SetPassive(bool passive)
		{
			isPassive = passive;
			RefreshView();
		}

		public void RefreshCaption(string caption)
		{
			this.caption = caption;
			RefreshView();
		}

		#region IPresenter

		/// <summary>
		/// Hover events are hooked when a view is bound and unhooked in UnsubscribeFromView, so an
		/// unbound view stops forwarding hover to this presenter.
		/// </summary>
		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			View.OnBeginHover += View_OnBeginHover;
			View.OnEndHover += View_OnEndHover;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();
			View.OnBeginHover -= View_OnBeginHover;
			View.OnEndHover -= View_OnEndHover;
		}

		/// <summary>
		/// With no bound view the state is only kept in fields; nothing is drawn until a view
		/// exists.
		/// </summary>
		protected override void RefreshView()
		{
			if (View != null)
				View.Refresh(caption, IsSelected, IsToggled, isNewCaption, isPassive);
		}

		#endregion

		private void View_OnBeginHover()
		{
			OnBeginHover?.Invoke();
		}

		private void View_OnEndHover()
		{
			OnEndHover?.Invoke();
		}
	}

	/// <summary>
	/// Set of values keyed by ValueData.Hash; Contains also requires IsSame on the stored value, so
	/// an equal hash alone is not a match, while Remove goes by hash only; Add throws on a
	/// duplicate hash because it uses Dictionary.Add.
	/// </summary>
	public class ValuesSet
	{
		private Dictionary<long, ValueData> dict;

		public int Count => dict.Count;

		public ValuesSet() { dict = new Dictionary<long, ValueData>(); }

		public ValuesSet(IEnumerable<ValueData> values) : this()
		{
			foreach (var value in values)
				dict.Add(value.Hash, value);
		}

		/// <summary>
		/// Copies the dictionary, so removing from the copy in RefreshItems leaves the original set
		/// untouched.
		/// </summary>
		public ValuesSet(ValuesSet other) { dict = new Dictionary<long, ValueData>(other.dict); }

		public void Add(ValueData value) { dict.Add(value.Hash, value); }

		public bool Contains(ValueData value)
		{
			return dict.TryGetValue(value.Hash, out var wasValue) && value.IsSame(wasValue);
		}

		public bool Remove(ValueData value) { return dict.Remove(value.Hash); }

		public List<ValueData> ToList() { return dict.Values.ToList(); }
	}

	public event Action<bool> OnExpandedChanged;
	public event Action<string> OnSearchRequest;
	public event Action<List<SelectionChangeData>> OnSelectionChange;
	public event Action OnSelectionComplete;
	public event Action OnLoadMoreRequest;
	public event Action OnInteracted;

	public Parameters Params => parameters;

	[SerializeField] private Parameters parameters;
	[SerializeField] private PropertyConditionDropdown dropdown;
	[SerializeField] private DropdownItemNewValue itemPrefab;
	[SerializeField] private SceneScreen5Delimiter delimiterPrefab;

	[Header("dynamic width")]
	[SerializeField] private float minDropdownWidth = 400;
	[SerializeField] private float maxDropdownWidth = 800;

	[SerializeField] private CustomHeightListBuilder5 listBuilder;

	/// <summary>
	/// Only NormalGroupId gets a delimiter line (see CheckShouldShowDelimiterLine), so a line
	/// separates the exact and toggled rows from the normal ones.
	/// </summary>
	private const string ExactMatchSearchGroupId = "_E";
	private const string ToggledGroupId = "_T";
	private const string NormalGroupId = "N";

	private List<Presenter> presenters = new List<Presenter>();
	private NewItemPresenter newItemPresenter;
	private GroupsListGeneric<Presenter> itemsList;
	/// <summary>
	/// Toggled set from the latest RefreshItems; local filtering uses it to put rows back into the
	/// toggled or normal group.
	/// </summary>
	private ValuesSet lastToggledValues;
	private IComparer<string> stringComparer;

	private IToggleConsumer itemsListConsumer => itemsList;

	#region unity

	/// <summary>
	/// Wires dropdown events, builds the grouped list with all three groups registered before any
	/// presenter is added, and creates the preview row that every rebuild re-inserts.
	/// </summary>
	private void Awake()
	{
		dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
		dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;
		dropdown.OnLoadMoreClicked += Dropdown_OnLoadMoreClicked;
		itemPrefab.CreatePool(1);
		stringComparer = new NaturalOrderComparer();
		itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, stringComparer, stringComparer,
		                                             false);
		itemsList.OnItemsSelectedByEnterWithFirstItem += HandleItemsSelectedByEnter;
		itemsList.SetGroup(ExactMatchSearchGroupId, new Group(ExactMatchSearchGroupId));
		itemsList.SetGroup(ToggledGroupId, new Group(ToggledGroupId));
		itemsList.SetGroup(NormalGroupId, new Group(NormalGroupId));
		itemsList.ToggleMultiOpertaions(true);
		ReOrderList();

		// create static new item preview
		newItemPresenter = new NewItemPresenter(itemPrefab);
		newItemPresenter.OnClick += () => HandleItemClick(newItemPresenter);
		newItemPresenter.OnBeginHover += () => HandleItemBeginHover(newItemPresenter);
		newItemPresenter.OnEndHover += () => HandleItemEndHover(newItemPresenter);
		presenters.Add(newItemPresenter);
	}

	#endregion

	#region program interface

	public void ShowLoading()
	{
		dropdown.SetLoading(true);
	}

	public void SetMaxValuesSelectedError(bool active)
	{
		var error = active ? string.Format(UserText.OnlyXElementsCouldBeSelectedFormat, parameters.MaxToggledItemCount) : null;
		dropdown.SetTemporaryError(error);
	}

	/// <summary>
	/// Resets to only the preview row; clearing the search also hides the preview, since nothing
	/// has been typed.
	/// </summary>
	public void Clear(bool clearSearch = true)
	{
		if (clearSearch)
		{
			dropdown.ClearSearch();
			newItemPresenter.isFiltered = true;
		}

		dropdown.SetLoading(false);
		dropdown.SetError(null);
		dropdown.SetTemporaryError(null);
		dropdown.SetLoadMoreState(false, false);

		presenters.Clear();
		presenters.Add(newItemPresenter);
		itemsList.FullRefresh(presenters);
	}

	/// <summary>
	/// Shows every row again except the preview; groupIds are left as the last local filter set
	/// them, and only the order is recomputed.
	/// </summary>
	public void ClearLocalFilter()
	{
		foreach (var presenter in presenters)
			presenter.isFiltered = false;
		newItemPresenter.isFiltered = true;

		dropdown.SetLoading(false);
		dropdown.SetError(null);
		dropdown.SetTemporaryError(null);

		RefreshContentHeight();
		RefreshContentWidth();
		ReOrderList();
		itemsList.FocusOnFirstVisibleElem(0, true, true);
		itemsList.SelectFirstPresenterPassive();
	}

	/// <summary>
	/// Hides every row, preview included, so only the error caption is visible, and turns off
	/// load-more.
	/// </summary>
	public void ProcessFilterError(string errorCaption)
	{
		foreach (var presenter in presenters)
			presenter.isFiltered = true;

		dropdown.SetError(errorCaption);
		dropdown.SetLoading(false);
		dropdown.SetTemporaryError(null);
		dropdown.SetLoadMoreState(false, false);

		RefreshContentHeight();
		RefreshContentWidth();
		ReOrderList();
	}

	/// <summary>
	/// Filters rows without a new request; the preview is shown only when filterValue is non-null
	/// and no existing row matches it exactly, e.g. typing a value already in the list moves that
	/// row to the exact group and hides the preview.
	/// </summary>
	public void ProcessFilterLocally(string filterString, ValueData filterValue, string newItemCaption)
	{

		var hasAnyExactMatch = false;

		var wildcardRegex = TypeHelperShared.WildcardToRegex(filterString, RegexOptions.IgnoreCase);
		foreach (var presenter in presenters)
		{
			if (presenter != newItemPresenter)
			{
				ProcessFilterLocally(presenter, wildcardRegex, filterValue, out var hasExactMatch);
				hasAnyExactMatch |= hasExactMatch;
			}
		}

		// isFiltered means hidden, so true here removes the preview from view.
		newItemPresenter.isFiltered = hasAnyExactMatch || filterValue == null;
		newItemPresenter.ModifyData(filterValue, newItemCaption);
		dropdown.SetError(null);
		dropdown.SetLoading(false);
		dropdown.SetTemporaryError(null);

		RefreshContentHeight();
		RefreshContentWidth();
		ReOrderList();

		itemsList.FocusOnFirstVisibleElem(0, true, true);
		itemsList.SelectFirstPresenterPassive();
	}

	/// <summary>
	/// Updates the preview alone; instantRefresh false lets a caller batch it with other changes
	/// and skip the height and order recompute.
	/// </summary>
	public void RefreshNewItem(ValueData itemValue, string itemCaption, bool instantRefresh = true)
	{
		// The preview is hidden for null input or when a real row already holds the same value, so
		// a value is never listed twice.
		if (itemValue == null || presenters.Any(x => x != newItemPresenter && x.data.IsSame(itemValue)))
			newItemPresenter.isFiltered = true;
		else
		{
			newItemPresenter.isFiltered = false;
			newItemPresenter.ModifyData(itemValue, itemCaption);
		}

		if (instantRefresh)
		{
			RefreshContentHeight();
			ReOrderList();
		}
	}

	/// <summary>
	/// Turns the typed value into a real toggled row in the exact group, marked new, and hides the
	/// preview; height and width are not recomputed here.
	/// </summary>
	public void AddNewItem(ValueData searchValue)
	{
		newItemPresenter.isFiltered = true;
		newItemPresenter.Toggle(false);
		var presenter = AddRegularPresenter(searchValue, ExactMatchSearchGroupId, 0, true);
		presenter.isFiltered = false;
		presenter.Toggle(true);
		itemsList.Add(presenter);
	}

	public void ReOrderList()
	{
		itemsList.ReOrder();
	}

	/// <summary>
	/// Rebuilds all rows. Toggled values are consumed from a copy, so one that is missing from both
	/// lists is still appended as a toggled row; e.g. toggled {A,B} and data [A,C] gives A toggled,
	/// C normal, then B added toggled from the leftovers.
	/// </summary>
	public void RefreshItems(List<ValueData> valuesFromData, List<ValueData> newValues, ValuesSet toggledValues,
	                         ValueData searchValue, bool showPages, int firstShownItemIndex = 0, int lastShownItemIndex = 0, int totalItemsCount = 0)
	{
		dropdown.SetLoading(false);
		dropdown.SetError(null);
		dropdown.SetTemporaryError(null);

		presenters.Clear();
		presenters.Add(newItemPresenter);

		lastToggledValues = toggledValues ?? new ValuesSet();
		var valuesLeftToToggle = toggledValues == null ? new ValuesSet() : new ValuesSet(toggledValues);
		AddRegularPresentersFrom(valuesFromData, ref valuesLeftToToggle, false);
		// A toggled value already consumed from valuesFromData is no longer in the set, so a
		// repeat of it in newValues is added untoggled.
		AddRegularPresentersFrom(newValues, ref valuesLeftToToggle, true);

		if (valuesLeftToToggle.Count > 0)
			AddRegularPresentersFrom(valuesLeftToToggle.ToList(), ref valuesLeftToToggle, false);

		//something from the remote data could match exactly search string
		if (searchValue != null)
		{
			var presenter = presenters.Find(x => x != newItemPresenter && x.data.IsSame(searchValue));
			if (presenter != null) presenter.groupId = ExactMatchSearchGroupId;
		}

		// Load-more is offered only when the total exceeds one page, e.g. 450 items with 300 per
		// page.
		dropdown.SetLoadMoreState(totalItemsCount > Params.MaxElementsOnPage, showPages, firstShownItemIndex, lastShownItemIndex, totalItemsCount);
		RefreshContentWidth();
		if (itemsList != null)
		{
			RefreshContentHeight();
			itemsList.FullRefresh(presenters);
			itemsList.FocusOnFirstVisibleElem(0, true, true);
			itemsList.SelectFirstPresenterPassive();
		}
	}

	/// <summary>
	/// Marks untoggled rows, the preview included, as passive, e.g. once the toggle cap is reached;
	/// toggled rows keep their state.
	/// </summary>
	public void RefreshItemsInteractability(bool disableUntoggled)
	{
		foreach (var presenter in presenters)
		{
			if (!presenter.IsToggled)
				presenter.SetPassive(disableUntoggled);
		}
	}

	/// <summary>
	/// The preview is skipped because its caption is set from outside through ModifyData or
	/// RefreshNewItem.
	/// </summary>
	public void RefreshItemsCaptions()
	{
		foreach (var presenter in presenters)
		{
			if (presenter != newItemPresenter)
				presenter.RefreshCaption(presenter.data?.GetCaption());
		}
	}

	public void Collapse()
	{
		dropdown.Expanded = false;
	}

	public void GetActiveGesturesBlockers(List<RectTransform> list)
	{
		dropdown.GetActiveGesturesBlockers(list);
	}

	public void SetInteractable(bool value)
	{
		dropdown.Interactable = value;
	}

	public void SetSearchAvailable(bool value)
	{
		dropdown.SetSearchAvailable(value);
	}

	public void SetSelectionCaption(string caption)
	{
		dropdown.SetValueCaption(caption);
	}
	
	public void SetEnterValueView()
	{
		dropdown.SetValueCaption(UserText.EnterValue);
		dropdown.SetMinimalHeight();
	}

	#endregion

	#region logic

	/// <summary>
	/// Runs after an Enter selection so the user can type the next value at once.
	/// </summary>
	private void PrepareNewSearch()
	{
		dropdown.ClearSearch(false);
		dropdown.TryFocusSearch();
	}

	private IDelimeterInGroup GetDelimeter()
	{
		return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
	}

	/// <summary>
	/// Height is taken for the non-hovered state because content height is estimated before any
	/// hover.
	/// </summary>
	private float GetDelimiterHeight(string groupId)
	{
		var isHovered = false;
		var showLine = CheckShouldShowDelimiterLine(groupId);
		return delimiterPrefab.GetHeightByState(isHovered, showLine);
	}

	private bool CheckShouldShowDelimiterLine(string groupId)
	{
		return groupId == NormalGroupId;
	}

	/// <summary>
	/// The index i becomes the row's order within its group, which keeps the source order inside
	/// each group.
	/// </summary>
	private void AddRegularPresentersFrom(List<ValueData> values, ref ValuesSet valuesLeftToToggle, bool isNew)
	{
		for (var i = 0; i < values.Count; i++)
		{
			var value = values[i];
			var isToggled = valuesLeftToToggle.Remove(value);
			AddRegularPresenter(value, isToggled, i, isNew);
		}
	}

	private Presenter AddRegularPresenter(ValueData value, bool isToggled, int orderInGroup, bool isNew)
	{
		var groupId = isToggled ? ToggledGroupId : NormalGroupId;
		var presenter = AddRegularPresenter(value, groupId, orderInGroup, isNew);
		presenter.Toggle(isToggled);
		return presenter;
	}

	/// <summary>
	/// Each handler closes over its own presenter so click and hover events name the row that
	/// raised them.
	/// </summary>
	private Presenter AddRegularPresenter(ValueData value, string groupId, int orderInGroup, bool isNew)
	{
		var presenter = new Presenter(groupId, orderInGroup, itemPrefab, value, value.GetCaption(), isNew);
		presenter.OnClick += () => HandleItemClick(presenter);
		presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
		presenter.OnEndHover += () => HandleItemEndHover(presenter);
		presenters.Add(presenter);
		return presenter;
	}

	/// <summary>
	/// Hover only moves the passive selection highlight and does not change toggle state.
	/// </summary>
	private void HandleItemBeginHover(Presenter presenter)
	{
		itemsList.SelectSpecificPresenterPassive(presenter);
	}

	private void HandleItemEndHover(Presenter presenter)
	{
		itemsList.DeselectSpecificPresenterPassive(presenter);
	}

	/// <summary>
	/// The list decides which rows a click affects (several with multi operations) and returns
	/// their requested states; ProcessToggle applies them under the cap.
	/// </summary>
	private void HandleItemClick(Presenter presenter)
	{
		var toggledItems = itemsList.Presenter_OnClick(presenter, out var clickedFirstSelected);
		ProcessToggle(toggledItems, clickedFirstSelected);
	}

	private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems, Presenter firstClickedItem)
	{
		ProcessToggle(toggledItems, firstClickedItem);
		PrepareNewSearch();
	}

	/// <summary>
	/// Each entry pairs a requested state (IsToggled) with its presenter's current state
	/// (data.IsToggled). Turn-offs run first, without limit, so they free slots; turn-ons then run
	/// until MaxToggledItemCount. E.g. cap 3, one toggled, four requested turn-ons: two are applied
	/// and the rest stay off.
	/// </summary>
	private void ProcessToggle(List<ToggleDataStruct<Presenter>> toggledItems, Presenter firstClickedItem)
	 {
		var selectionChanges = new List<SelectionChangeData>();
		var toggledItemCount = GetToggledItemCount();

		//perform turn off all possible, regardless of max count limit
		foreach (var item in toggledItems)
		{
			if (!item.IsToggled && item.data.IsToggled)
			{
				item.data.Toggle(item.IsToggled);
				selectionChanges.Add(
					new SelectionChangeData(item.data.data, item.IsToggled, item.data == newItemPresenter));
				toggledItemCount--;
			}
		}

		//then turn on as much as max count allows
		if (toggledItemCount < parameters.MaxToggledItemCount)
		{
			// The scan starts from the end holding the first-clicked item, so rows nearest it win
			// the free slots; FirstOrDefault on an empty list gives a null presenter, so the else
			// branch runs only if firstClickedItem is also null.
			var firstInListIsFirstClicked = toggledItems.FirstOrDefault().data == firstClickedItem;
			if (!firstInListIsFirstClicked)
			{
				//1 2 3 4 5
				// <- ->
				for (int i = toggledItems.Count - 1; i >= 0; i--)
				{
					var toggledData = toggledItems[i];
					if (toggledData.IsToggled && !toggledData.data.IsToggled)
					{
						toggledData.data.Toggle(toggledData.IsToggled);
						selectionChanges.Add(new SelectionChangeData(toggledData.data.data, toggledData.IsToggled,
						                                                    toggledData.data ==
						                                                    (object)newItemPresenter));
						toggledItemCount++;
						if (toggledItemCount >= parameters.MaxToggledItemCount)
							break;
					}
				}
			}
			else
			{
				//1 2 3 4 5
				//-> ->
				for(int i = 0; i < toggledItems.Count; i++)
				{
					var toggledData = toggledItems[i];
					if (toggledData.IsToggled && !toggledData.data.IsToggled)
					{
						toggledData.data.Toggle(toggledData.IsToggled);
						selectionChanges.Add(new SelectionChangeData(toggledData.data.data, toggledData.IsToggled,
						                                                    toggledData.data ==
						                                                    (object)newItemPresenter));
						toggledItemCount++;
						if (toggledItemCount >= parameters.MaxToggledItemCount)
							break;
					}
				}
			}
		}

		// Listeners are notified even when the change list is empty, e.g. when every turn-on was
		// blocked by the cap.
		dropdown.TryUnfocus();
		OnSelectionChange?.Invoke(selectionChanges);
	}

	/// <summary>
	/// The list builder only works while expanded; a collapse is reported as the end of selection,
	/// an expand as an interaction.
	/// </summary>
	private void Dropdown_OnExpandedChanged()
	{
		listBuilder.IsActive = dropdown.Expanded;
		OnExpandedChanged?.Invoke(dropdown.Expanded);
		if (dropdown.Expanded)
			OnInteracted?.Invoke();
		else
			OnSelectionComplete?.Invoke();
	}

	/// <summary>
	/// Typing clears the temporary error at once, but a search is requested only while the dropdown
	/// is open.
	/// </summary>
	private void Dropdown_OnFilterValueChanged(string filterString)
	{
		dropdown.SetTemporaryError(null);
		if (dropdown.Expanded)
		{
			OnSearchRequest?.Invoke(filterString);
		}
	}

	private void Dropdown_OnLoadMoreClicked()
	{
		OnLoadMoreRequest?.Invoke();
	}

	/// <summary>
	/// The group is first reset from lastToggledValues, then an exact match overrides it. A row
	/// stays visible if it matches exactly, is toggled now, or its caption fits the wildcard; with
	/// no filter value every row is shown.
	/// </summary>
	private void ProcessFilterLocally(Presenter presenter, Regex wildcardRegex, ValueData filterValue,
	                                  out bool hasExactMatch)
	{
		presenter.groupId = lastToggledValues != null && lastToggledValues.Contains(presenter.data)
			                    ? ToggledGroupId
			                    : NormalGroupId;

		if (filterValue == null)
		{
			hasExactMatch = false;
			presenter.isFiltered = false;
		}
		else
		{
			hasExactMatch = presenter.data.IsSame(filterValue);
			presenter.isFiltered = !hasExactMatch &&
			                       !presenter.IsToggled &&
			                       !wildcardRegex.IsMatch(presenter.caption);

			if (hasExactMatch)
			{
				presenter.groupId = ExactMatchSearchGroupId;
			}
		}
	}

	/// <summary>
	/// Counts visible rows to size the list; a toggled row in the exact group counts as selected,
	/// not exact.
	/// </summary>
	private void RefreshContentHeight()
	{
		int itemsToShowCount = 0;
		int selectedCount = 0;
		int exactCount = 0;
		foreach (var presenter in presenters)
		{
			if (!presenter.isFiltered)
			{
				itemsToShowCount++;
				if (presenter.IsToggled)
					selectedCount++;
				else if (presenter.groupId == ExactMatchSearchGroupId)
					exactCount++;
			}
		}

		//in case only selected items are shown
		//no need in line under them
		var delimiterHeight = 0f;
		// The delimiter is added only when there is a top group (exact or toggled) and at least
		// one normal row below it; e.g. 2 toggled of 5 shown adds it, 2 toggled of 2 shown does
		// not.
		if (itemsToShowCount > 0)
			if (exactCount > 0 || selectedCount > 0)
				if (selectedCount + exactCount < itemsToShowCount)
					delimiterHeight = GetDelimiterHeight(NormalGroupId);

		var height = listBuilder.GetHeightForXElementsSameHeight(itemsToShowCount, itemPrefab.height) + delimiterHeight;
		dropdown.SetPreferredContentHeight(height);
	}

	/// <summary>
	/// Width starts at the minimum, grows to the widest visible row estimate, and stops at the
	/// maximum, since no wider row can change the result.
	/// </summary>
	private void RefreshContentWidth()
	{
		var contentWidth = minDropdownWidth;
		foreach (var presenter in presenters)
		{
			if (!presenter.isFiltered)
			{
				var itemEstimateWidth = presenter.GetEstimateWidth();
				if (itemEstimateWidth > contentWidth)
				{
					contentWidth = itemEstimateWidth;
					if (contentWidth > maxDropdownWidth)
					{
						contentWidth = maxDropdownWidth;
						break;
					}
				}
			}
		}
		dropdown.SetPreferredContentWidth(contentWidth);
	}

	/// <summary>
	/// Counts every presenter, the preview row included, so a toggled preview uses up one slot of
	/// the cap.
	/// </summary>
	private int GetToggledItemCount()
	{
		return presenters.Count(x => x.IsToggled);
	}
	#endregion

	#region input consumer

	/// <summary>
	/// Input reaches the list only while the dropdown is expanded.
	/// </summary>
	bool IToggleConsumer.IsActive => dropdown.Expanded;

	void IConsumer.Consume(IReusableData inputData)
	{
		// "typed" alias pointing by the same reference, but modifying property can throw an exception
		itemsListConsumer.Consume(inputData);
	}

	/// <summary>
	/// Adds this picker's label to the input log and then the list's own entries.
	/// </summary>
	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Values Picker");
		itemsListConsumer.Fill(log);
	}
	#endregion
}
