/*
 * Provides a dropdown for choosing either a category or a category/property pair, shown as rows in
 * four groups. Awake wires the dropdown and registers the groups. AddCategoriesData fills the
 * Recent, Untitled and PairsCategory groups, and RefreshPairsData swaps the PairsProperty rows.
 * ProcessFilter marks rows as filtered by group and wildcard match, after which
 * RefreshDropdownHeightByPresenters sizes the dropdown from the rows still visible. Typed filter
 * text is debounced into OnSearchRequest, while a click or Enter collapses the dropdown and raises
 * OnItemSelect; allPresenters and propertyPresenters must stay in step with what itemsList holds.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;

public class CategoryPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    /// <summary>
    /// Each value has a fixed id in GetGroupId and a header caption in GetGroupCaption; Untitled
    /// gets a null caption, so its header has no title.
    /// </summary>
    private enum Group
    {
        Recent,
        PairsCategory,
        PairsProperty,
        Untitled
    }

    public event Action<bool> OnExpandedChanged;
    public event Action<CategoryData, PropertyData> OnItemSelect;
    public event Action<string> OnSearchRequest;
    public event Action OnInteracted;

    [Serializable]
    public class Parameters
    {
        /// <summary>
        /// CategoryPickerDataLoader compares the request length against this: shorter text is
        /// filtered locally, longer text triggers a property search, e.g. with 3, "wa" stays local
        /// and "wal" searches.
        /// </summary>
        [SerializeField, Range(1, 5)] private int searchRequestCharacterThreshold = 3;
        /// <summary>
        /// Used twice: to debounce OnSearchRequest here and again as a wait in
        /// CategoryPickerDataLoader.TrySearchForPairs before the search starts.
        /// </summary>
        [SerializeField, Range(0, 5)] private float searchRequestDelaySeconds = 0.3f;

        public int SearchRequestCharacterThreshold => searchRequestCharacterThreshold;
        public float SearchRequestDelaySeconds => searchRequestDelaySeconds;
    }

    /// <summary>
    /// One list row: with a null property it is a plain category row, otherwise it is a category
    /// -&gt; property pair row whose data is the property's category.
    /// </summary>
    public class Presenter : SelectableToggleablePresenter<DropdownItemSimple, CategoryData>, IToggleablePresenterInGroup
    {
        public string groupId { get; set; }
        /// <summary>
        /// Sort key within the row's group, built by GetOrder; AddCategoriesToGroup may prefix it
        /// with "_" for forced recent entries.
        /// </summary>
        public string orderInGroup { get; set; }
        public PropertyData property { get; private set; }

        public event Action OnBeginHover;
        public event Action OnEndHover;

        public Presenter(string groupId, DropdownItemSimple prefab, CategoryData category, PropertyData property = null)
            : base(category, prefab, prefab.height)
        {
            this.property = property;
            this.groupId = groupId;
            orderInGroup = GetOrder();
        }

        /// <summary>
        /// Returns true when the row must be hidden, including when the category or its caption is
        /// null; pair rows are matched against the property caption only, so a filter that matches
        /// only the category name hides them.
        /// </summary>
        public bool CheckIfShouldBeFiltered(Regex wildcardRegex)
        {
            if(data?.Caption == null)
                return true;

            return property == null ? !wildcardRegex.IsMatch(data.Caption)
                : !wildcardRegex.IsMatch(property.Caption);
        }

        protected override void RefreshView()
        {
            if(View != null)
                View.Refresh(GetCaption(), IsSelected, IsToggled);
        }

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

        private void View_OnBeginHover()
        {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover()
        {
            OnEndHover?.Invoke();
        }

        /// <summary>
        /// For example, category "Walls" with property "Height" shows as "Walls -&gt; Height".
        /// </summary>
        private string GetCaption()
        {
            return property == null ? data.Caption : $"{data.Caption} -> {property.Caption}";
        }

        /// <summary>
        /// Joins fields with two spaces; pair rows append the property caption, attribute name and
        /// value type, so pairs of the same category get distinct keys that differ by property.
        /// </summary>
        private string GetOrder()
        {
            return property == null ? $"{data.Caption}  {data.InternalName}"
                : $"{data.Caption}  {data.InternalName}  {property.Caption}  {property.Attribute.name}  {property.ValueType}";
        }
    }

    [SerializeField] private Parameters parameters;
    [SerializeField] private PropertyConditionDropdown dropdown;
    [SerializeField] private DropdownItemSimple itemPrefab;
    [SerializeField] private SceneScreen5Delimiter delimiterPrefab;
    [SerializeField] private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// allPresenters holds every row of every group; propertyPresenters is the subset in the
    /// PairsProperty group, kept separately so RemoveProperties can drop exactly those rows.
    /// </summary>
    private GroupsListGeneric<Presenter> itemsList;
    private List<Presenter> allPresenters = new List<Presenter>();
    private HashSet<Presenter> propertyPresenters = new HashSet<Presenter>();
    /// <summary>
    /// Pending debounce for the search request; replaced on every filter change.
    /// </summary>
    private DelayedCall searchDelayedCall;
    private IToggleConsumer itemsListConsumer => itemsList;

    public Parameters Params => parameters;
    public CategoryData current { get; private set; }

    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        dropdown.OnFilterValueChanged += Dropdown_OnFilterValueChanged;

        itemPrefab.CreatePool(1);

        NaturalOrderComparer comparer = new NaturalOrderComparer();
        itemsList = new GroupsListGeneric<Presenter>(listBuilder, GetDelimeter, comparer, comparer);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

        InitGroup(Group.Untitled);
        InitGroup(Group.Recent);
        InitGroup(Group.PairsCategory);
        InitGroup(Group.PairsProperty);

        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
    }

    /// <summary>
    /// Toggles every row whose category IsSame as the new one, so one category can light up at once
    /// in Recent, Untitled, PairsCategory and each of its pair rows; the caption goes through ?. so
    /// a null category passes null.
    /// </summary>
    public void Select(CategoryData category)
    {
        current = category;
        foreach(Presenter presenter in allPresenters)
        {
            presenter.Toggle(presenter.data.IsSame(current));
        }

        dropdown.SetValueCaption(current?.Caption);
    }

    public void ShowLoading()
    {
        dropdown.SetLoading(true);
    }

    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Empties both collections before FullRefresh with the now empty list, so the list shows no
    /// rows, and resets search, loading and height state; CategoryPickerDataLoader calls this
    /// before every full reload so rows are not duplicated.
    /// </summary>
    public void Clear()
    {
        allPresenters.Clear();
        propertyPresenters.Clear();
        dropdown.ClearSearch(true);
        dropdown.SetLoading(false);
        dropdown.ResetPreferredContentHeight();
        itemsList.FullRefresh(allPresenters);
    }

    /// <summary>
    /// Empty text shows Untitled and Recent and hides both pair groups; non-empty text does the
    /// reverse and also hides pair rows that fail the wildcard match. Callers pass shouldReorder
    /// false when a later step reorders anyway.
    /// </summary>
    public void ProcessFilter(string value, bool shouldReorder)
    {
        string idForUntitled = GetGroupId(Group.Untitled);
        string idForRecent = GetGroupId(Group.Recent);
        string idForPairsCategory = GetGroupId(Group.PairsCategory);
        string idForPairsProperty = GetGroupId(Group.PairsProperty);
        // Built only for non-empty text, so inside the else branch below the null check always
        // passes.
        Regex wildcardRegex = null;
        if(!string.IsNullOrEmpty(value))
        {
            wildcardRegex = TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
        }

        foreach(Presenter presenter in allPresenters)
        {
            if(string.IsNullOrEmpty(value))
            {
                //Without a value hide the paired categories and properties
                presenter.isFiltered = presenter.groupId == idForPairsCategory
                    || presenter.groupId == idForPairsProperty;
            }
            else
            {
                //With a value hide default and recent
                //and the pairs whose category or property name doesn't match
                presenter.isFiltered = presenter.groupId == idForUntitled
                    || presenter.groupId == idForRecent
                    || (wildcardRegex != null && presenter.CheckIfShouldBeFiltered(wildcardRegex));
            }
        }

        // Must follow the loop, because the height counts only rows whose isFiltered is false.
        RefreshDropdownHeightByPresenters();

        if(shouldReorder)
            itemsList.ReOrder();
    }

    /// <summary>
    /// allCategories is added twice, to Untitled and to PairsCategory, giving two rows per
    /// category; the empty-text ProcessFilter then hides the PairsCategory copies until search text
    /// is entered. Nothing is cleared here, so callers clear first.
    /// </summary>
    public void AddCategoriesData(List<CategoryData> recentCategories, List<CategoryData> allCategories)
    {
        dropdown.SetLoading(false);

        AddCategoriesToGroup(recentCategories, Group.Recent);
        AddCategoriesToGroup(allCategories, Group.Untitled);
        AddCategoriesToGroup(allCategories, Group.PairsCategory);
        ProcessFilter(string.Empty, false);
        RefreshDropdownHeightByPresenters();

        itemsList.ReOrder();
    }
    
    /// <summary>
    /// Replaces every pair row with rows for filteredProperties; null only removes the old ones,
    /// which is how local filtering drops stale search results.
    /// </summary>
    public void RefreshPairsData(List<PropertyData> filteredProperties, bool shouldReorder)
    {
        dropdown.SetLoading(false);

        RemoveProperties();
        if(filteredProperties != null)
        {
            AddProperties(filteredProperties);
        }

        RefreshDropdownHeightByPresenters();

        if(shouldReorder)
            itemsList.ReOrder();
    }

    /*     Helpers         */
    private void InitGroup(Group group)
    {
        string id = GetGroupId(group);
        string caption = GetGroupCaption(group);
        itemsList.SetGroup(id, new ui.groups_list.Group(id, caption));
    }

    private string GetGroupCaption(Group group)
    {
        string groupName = null;
        switch(group)
        {
            case Group.Recent:
                groupName = "Recent";
                break;
            case Group.PairsCategory:
                groupName = "Category";
                break;
            case Group.PairsProperty:
                groupName = "Property";
                break;
        }

        return groupName;
    }

    /// <summary>
    /// Factory handed to itemsList; each delimiter uses CheckShouldShowDelimiterLine, the same
    /// check GetDelimiterHeight uses, so the computed height matches what is drawn.
    /// </summary>
    private IDelimeterInGroup GetDelimeter()
    {
        return new SceneScreen5DelimiterPresenter(delimiterPrefab, CheckShouldShowDelimiterLine);
    }

    /// <summary>
    /// Height of one group's delimiter: every group except Untitled has a title, and the line
    /// depends on CheckShouldShowDelimiterLine.
    /// </summary>
    private float GetDelimiterHeight(Group group)
    {
        string id = GetGroupId(group);
        bool hasTitle = group != Group.Untitled;
        bool isLineVisible = CheckShouldShowDelimiterLine(id);
        return delimiterPrefab.GetHeightByState(hasTitle, isLineVisible);
    }

    /// <summary>
    /// A separator line is drawn only for the PairsProperty and Untitled groups.
    /// </summary>
    private bool CheckShouldShowDelimiterLine(string groupId)
    {
        return groupId == GetGroupId(Group.PairsProperty) || groupId == GetGroupId(Group.Untitled);
    }

    private string GetGroupId(Group group)
    {
        switch(group)
        {
            case Group.PairsCategory:
                return "_PC";
            case Group.PairsProperty:
                return "_PP";
            case Group.Recent:
                return "_R";
            case Group.Untitled:
                return "N";
            default:
                return string.Empty;
        }
    }

    private void AddCategoriesToGroup(List<CategoryData> categories, Group group)
    {
        string groupId = GetGroupId(group);
        foreach(CategoryData category in categories)
        {
            Presenter presenter = AddPresenter(groupId, category);
            // A forced recent category gets "_" prefixed to its sort key, changing where the
            // comparer places it among the other recent rows.
            if(group == Group.Recent && category!= null && category.IsForceRecent)
            {
                presenter.orderInGroup = "_" + presenter.orderInGroup;
            }
            itemsList.Add(presenter, false);
        }
    }

    private void AddProperties(List<PropertyData> properties)
    {
        string groupId = GetGroupId(Group.PairsProperty);
        foreach(PropertyData property in properties)
        {
            Presenter presenter = AddPresenter(groupId, property.Category, property);
            propertyPresenters.Add(presenter);
            itemsList.Add(presenter, false);
        }
    }

    /// <summary>
    /// Order matters: the rows leave itemsList, then allPresenters, and only then is the set
    /// cleared, because RemoveAll uses the set to find them.
    /// </summary>
    private void RemoveProperties()
    {
        itemsList.Remove(propertyPresenters, false);
        allPresenters.RemoveAll(x => propertyPresenters.Contains(x));
        propertyPresenters.Clear();
    }

    /// <summary>
    /// The new row starts toggled when its category matches current, so the selection shows again
    /// after every reload; each handler captures its own presenter.
    /// </summary>
    private Presenter AddPresenter(string groupId, CategoryData category, PropertyData property = null)
    {
        Presenter presenter = new Presenter(groupId, itemPrefab, category, property);
        presenter.Toggle(category.IsSame(current));
        presenter.OnClick += () => HandleItemClick(presenter);
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);

        allPresenters.Add(presenter);
        return presenter;
    }

    /// <summary>
    /// Counts visible rows per group, then adds one delimiter height for each non-empty group. For
    /// example, 3 Recent and 10 Untitled rows give GetHeightForXElementsSameHeight(13, item height)
    /// plus the Recent and Untitled delimiter heights.
    /// </summary>
    private void RefreshDropdownHeightByPresenters()
    {
        string idForUntitled = GetGroupId(Group.Untitled);
        string idForRecent = GetGroupId(Group.Recent);
        string idForPairsCategory = GetGroupId(Group.PairsCategory);
        string idForPairsProperty = GetGroupId(Group.PairsProperty);
        int countForUntitled = 0;
        int countForRecent = 0;
        int countForPairsCategory = 0;
        int countForPairsProperty = 0;
        foreach(Presenter presenter in allPresenters)
        {
            if(presenter.isFiltered)
                continue;

            if(presenter.groupId == idForUntitled)
            {
                countForUntitled++;
            }
            else if(presenter.groupId == idForRecent)
            {
                countForRecent++;
            }
            else if(presenter.groupId == idForPairsCategory)
            {
                countForPairsCategory++;
            }
            else if(presenter.groupId == idForPairsProperty)
            {
                countForPairsProperty++;
            }
        }

        float heightForDelimiterDefault = countForUntitled > 0 ? GetDelimiterHeight(Group.Untitled) : 0f;
        float heightForDelimiterRecent = countForRecent > 0 ? GetDelimiterHeight(Group.Recent) : 0f;
        float heightForDelimiterPairsCategory = countForPairsCategory > 0 ? GetDelimiterHeight(Group.PairsCategory) : 0f;
        float heightForDelimiterPairsProperty = countForPairsProperty > 0 ? GetDelimiterHeight(Group.PairsProperty) : 0f;
        int presenterCount = countForUntitled + countForRecent + countForPairsCategory + countForPairsProperty;
        float preferredHeight = listBuilder.GetHeightForXElementsSameHeight(presenterCount, itemPrefab.height)
            + heightForDelimiterDefault + heightForDelimiterRecent
            + heightForDelimiterPairsCategory + heightForDelimiterPairsProperty;

        dropdown.SetPreferredContentHeight(preferredHeight);
    }

    /// <summary>
    /// Collapses before raising the event; a null presenter yields null for both arguments through
    /// ?.
    /// </summary>
    private void DispatchSelection(Presenter presenter)
    {
        dropdown.Expanded = false;
        OnItemSelect?.Invoke(presenter?.data, presenter?.property);
    }

    private void HandleItemClick(Presenter presenter)
    {
        DispatchSelection(presenter);
    }

    private void HandleItemBeginHover(Presenter presenter)
    {
        itemsList.SelectSpecificPresenterPassive(presenter);
    }

    private void HandleItemEndHover(Presenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    /// <summary>
    /// Takes the first toggled entry; DispatchSelection copes with a null presenter via ?.
    /// </summary>
    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggledItems)
    {
        ToggleDataStruct<Presenter> toggledItem = toggledItems.FirstOrDefault(x => x.IsToggled);
        DispatchSelection(toggledItem.data);
    }

    /// <summary>
    /// The list builder is active only while the dropdown is open, and OnInteracted fires on
    /// opening only.
    /// </summary>
    private void Dropdown_OnExpandedChanged()
    {
        listBuilder.IsActive = dropdown.Expanded;
        OnExpandedChanged?.Invoke(dropdown.Expanded);
        if(dropdown.Expanded)
            OnInteracted?.Invoke();
    }

    /// <summary>
    /// Ignored while collapsed. Each change cancels the pending call, so only the last value within
    /// the delay is sent, e.g. typing "w", "a", "l" quickly sends just "wal".
    /// </summary>
    private void Dropdown_OnFilterValueChanged(string value)
    {
        if(!dropdown.Expanded)
            return;

        searchDelayedCall?.Cancel();
        searchDelayedCall = new DelayedCall(coroutineHost: null)
            .WaitSeconds(Params.SearchRequestDelaySeconds).Start(() =>
            {
                OnSearchRequest?.Invoke(value);
            });
    }

    /*    IConsumer        */
    public bool IsActive => dropdown.Expanded;

    /// <summary>
    /// Input reaches the dropdown first, then the list.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        dropdown.Consume(inputData);
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Category Picker");
        dropdown.Fill(log);
        itemsListConsumer.Fill(log);
    }
}
