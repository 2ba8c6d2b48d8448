/*
 * A generic dropdown picker that lets the user search a list of items by typing, or create a new
 * item from the typed text. Items become presenters in normalPresenters, and one extra
 * newItemPresenter holds whatever the current input parses to. Typing trims the text, reparses the
 * new item, filters the list by wildcard and rebuilds the view. Closing the dropdown settles the
 * committed value from the input. Hover, arrow keys and Enter move a separate highlight and commit
 * it. Subclasses supply presenter creation, parsing, equality and input matching, and Init must
 * run before any other call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public abstract class BaseInputDropdownPicker<DATA> : MonoBehaviour, IInteractableConsumer
    where DATA : class
{
    [SerializeField] private InputDropdown inputDropdown;
    [SerializeField] private DropdownItemSimple dropdownItemPrefab;
    [SerializeField] private CustomHeightListBuilder5 listBuilder;
    [SerializeField] private GameObject listHolder;
    [SerializeField] private GameObject newItemHolder;
    [SerializeField] private LayoutElement newItemContentLayout;
    [SerializeField] private DropdownItemSimple newItemView;
    [SerializeField] private ZText titleLabel;
    [SerializeField] private ZText errorLabel;
    [SerializeField] private string defaultTitle;

    /// <summary>
    /// These are the list rows, kept in display order, which arrow navigation and first-match
    /// lookups rely on; SetList and ClearList change this same list in place because Init links it
    /// to listBuilder only once.
    /// </summary>
    private List<InputDropdownItemPresenter<DATA>> normalPresenters = new List<InputDropdownItemPresenter<DATA>>();
    /// <summary>
    /// Holds the committed value; Value and the caption in the input both come from its current
    /// presenter.
    /// </summary>
    private ToggleHolder<InputDropdownItemPresenter<DATA>> toggleHolder = new ();
    /// <summary>
    /// Holds the highlight from hover or arrow keys, kept apart from the committed value; Enter
    /// commits whatever it holds.
    /// </summary>
    private SelectionHolder<InputDropdownItemPresenter<DATA>> selectionHolder = new ();
    /// <summary>
    /// A single presenter reused for every parse of the input, drawn through newItemView outside
    /// the scrolling list and created once in Init with default data.
    /// </summary>
    private InputDropdownItemPresenter<DATA> newItemPresenter;
    private bool isAllowPlaceholder = true;
    private UpDownArrowsConsumer arrowsConsumer = new UpDownArrowsConsumer();
    private List<TriggerData> triggers = new List<TriggerData>();

    /// <summary>
    /// Added once per new-item block in AddNewItemHeight, together with the spacing and the view
    /// height.
    /// </summary>
    private const int NewItemDelimiterHeight = 1;

    public event Action OnInteracted;
    public event Action OnValueChanged;
    public event Action OnSelectionCompleted;

    /// <summary>
    /// Holds the trimmed input from the last change, or the caption written by RefreshCaption, so a
    /// later edit that differs only by outer whitespace is ignored.
    /// </summary>
    public string InputValue { get; private set; }

    protected abstract string HotkeyTabLabel { get; }

    /// <summary>
    /// This is null when nothing is committed, and also when the new-item presenter is committed
    /// while holding default data.
    /// </summary>
    public DATA Value => toggleHolder.current?.data;

    public bool WasInputFieldFocused { get; private set; }

    /// <summary>
    /// Search mode depends only on having at least one row, so SetList with an empty list switches
    /// the picker to create-only behaviour.
    /// </summary>
    protected virtual bool CanSearch => normalPresenters.Count > 0;

    protected virtual bool CanCreate => RuntimeProperties.Instance.IsManageObjectPropertiesEnabled.Value;

    private void Awake()
    {
        Init();
    }

    /// <summary>
    /// Order matters here: newItemPresenter must exist before RefreshView, because
    /// RefreshNewItemVisibility reads its Caption. defaultTitle falls back to the label's inspector
    /// text so SetOverrideTitle(null) can restore it.
    /// </summary>
    protected virtual void Init()
    {
        if (string.IsNullOrEmpty(defaultTitle))
        {
            defaultTitle = titleLabel.text;
        }
        
        inputDropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        inputDropdown.OnInputValueChanged += HandleInputValueChanged;
        inputDropdown.OnInputDone += HandleInputDone;

        newItemContentLayout.minHeight = newItemContentLayout.preferredHeight = HelperV5.UIElementHeight;
        dropdownItemPrefab.CreatePool(1);

        newItemPresenter = CreatePresenter(dropdownItemPrefab, default);
        SubscribeToPresenter(newItemPresenter);
        newItemPresenter.SetCustomView(newItemView);
        listBuilder.LinkList(new ElementsHolderCustom<InputDropdownItemPresenter<DATA>>(normalPresenters));
        
        SetError(null);
        InitHotkeys();
        RefreshView();
    }

    /// <summary>
    /// When the dropdown may open, it expands with or without putting focus in the input. Otherwise
    /// it only focuses the input, and with focusInputField false it does nothing at all.
    /// </summary>
    public void Focus(bool focusInputField = true)
    {
        if (CanSearch || CanCreate)
        {
            if (focusInputField)
            {
                inputDropdown.Expanded = true;
            }
            else
            {
                inputDropdown.SetExpandedWithoutInputFocus(true);
            }
        }
        else
        {
            if (focusInputField)
            {
                inputDropdown.FocusInput();
            }
        }
    }

    public void SetPlaceholderAvailable(bool value)
    {
        isAllowPlaceholder = value;
        RefreshPlaceholderCaption();
    }

    public void SetOverrideTitle(string value)
    {
        titleLabel.text = string.IsNullOrEmpty(value) ? defaultTitle : value;
    }

    /// <summary>
    /// Looks up the current Value again among the rows using IsSameData, for example after SetList
    /// has replaced them. If no row matches, the current InputValue is parsed into the new item
    /// instead. If both fail, the value becomes null, and no event is raised.
    /// </summary>
    public void ResetValueFromOldData()
    {
        var newToggledByData = FindPresenterFromData(Value);

        if (newToggledByData == null &&
            TryParseDataForNewItem(InputValue, out var newData))
        {
            newItemPresenter?.Refresh(newData);
            newToggledByData = newItemPresenter;
        }
        
        SetValueInternal(newToggledByData, true);
    }

    /// <summary>
    /// Data that matches no row is shown in the new-item slot. With null data, the new item is
    /// committed holding null and Value reads null. No OnValueChanged is raised.
    /// </summary>
    public void SetValue(DATA data)
    {
        var newToggledByData = FindPresenterFromData(data);

        if (newToggledByData == null)
        {
            newItemPresenter?.Refresh(data);
            newToggledByData = newItemPresenter;
        }
        
        SetValueInternal(newToggledByData, true);
    }

    /// <summary>
    /// Every change of interactability clears the flag that HandleInputDone sets.
    /// </summary>
    public void SetInteractable(bool value)
    {
        inputDropdown.Interactable = value;
        WasInputFieldFocused = false;
    }

    public void SetIsLoading(bool isLoading)
    {
        inputDropdown.SetIsLoadingView(isLoading);
    }

    /// <summary>
    /// The current value is left as it was, and ResetValueFromOldData is what looks its data up
    /// again among the new rows. Each presenter gets its own hover and click handlers before it is
    /// added.
    /// </summary>
    public void SetList(List<DATA> data)
    {
        ClearList();
        foreach (var element in data)
        {
            var presenter = CreatePresenter(dropdownItemPrefab, element);
            SubscribeToPresenter(presenter);
            normalPresenters.Add(presenter);
        }
        RefreshView();
    }
    
    public void Clear()
    {
        ClearInternal();
        RefreshView();
    }

    /// <summary>
    /// The steps run as list, new item, value, error, title and placeholder; the value is cleared
    /// silently, and Clear runs RefreshView afterwards.
    /// </summary>
    private void ClearInternal()
    {
        ClearList();
        newItemPresenter.Refresh(default);
        SetValueInternal(null, true);
        SetError(null);
        SetOverrideTitle(null);
        SetPlaceholderAvailable(true);
    }

    /// <summary>
    /// The highlight is dropped because the presenters it could point to are gone.
    /// </summary>
    private void ClearList()
    {
        listBuilder.Release();
        normalPresenters.Clear();
        SetSelectedItem(null, false);
    }

    private void SubscribeToPresenter(InputDropdownItemPresenter<DATA> presenter)
    {
        presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
        presenter.OnEndHover += () => HandleItemEndHover(presenter);
        presenter.OnClick += () => HandleItemClick(presenter);
    }

    /// <summary>
    /// On opening, the list scrolls to the top, the error is cleared and OnInteracted is raised. On
    /// closing in search mode, the value is settled from the input. For example, if a row is
    /// captioned "Walls" and "Walls" was typed, that row is committed and the new item is cleared.
    /// If no row matches and creating is allowed, the new item stays committed with the typed text.
    /// In create-only mode closing changes nothing here.
    /// </summary>
    private void Dropdown_OnExpandedChanged()
    {
        if (inputDropdown.Expanded)
        {
            listBuilder.ScrollToTop();
            SetError(null);
            OnInteracted?.Invoke();
        }
        else
        {
            if (CanSearch)
            {
                var needResetValue = toggleHolder.current == newItemPresenter;
                var isCurrentMismatch = toggleHolder.current == null ||
                                        !string.IsNullOrEmpty(inputDropdown.InputValue) &&
                                        !IsPresenterMatchInput(toggleHolder.current, inputDropdown.InputValue);
                
                if (needResetValue || isCurrentMismatch)
                {
                    var presenterFromInput = FindPresenterFromInput(InputValue);
                    if (presenterFromInput != null)
                    {
                        SetValueInternal(presenterFromInput, false);
                        needResetValue = false;
                    }
                    else if (CanCreate)
                    {
                        SetValueInternal(newItemPresenter, false);
                        needResetValue = true;
                    }
                }
                
                // This runs whenever the new item is not the resolved value: the new item is
                // emptied and the input text is rewritten from the committed value.
                if (!needResetValue)
                {
                    newItemPresenter.Refresh(default);
                    RefreshCaption();
                }
                
                // A null filter shows every row again, ready for the next opening.
                ProcessFilter(null);
            }
        }
    }

    /// <summary>
    /// Adding a trailing space, for example, trims to the same InputValue and changes nothing.
    /// Otherwise the text is reparsed into the new item, the error comes from a failed parse, and
    /// the rows are filtered. When creating is allowed, a committed new item raises OnValueChanged
    /// because its data just changed. In create-only mode, the first differing input commits the
    /// new item.
    /// </summary>
    private void HandleInputValueChanged(string rawInput)
    {
        var newInput = ProcessInput(rawInput);
        
        if (newInput != InputValue)
        {
            InputValue = newInput;

            var isSuccess = TryParseDataForNewItem(newInput, out var inputData);
            newItemPresenter.Refresh(isSuccess ? inputData : default);
            SetError(isSuccess ? null : GetParseErrorCaption(newInput));
            ProcessFilter(newInput);

            if (CanCreate)
            {
                if (toggleHolder.current == newItemPresenter)
                {
                    OnValueChanged?.Invoke();
                }
                else if (!CanSearch)
                {
                    SetValueInternal(newItemPresenter, false);
                }
            }
        }
    }

    /// <summary>
    /// In create-only mode, raw text that differs from the stored trimmed value is replaced by the
    /// committed caption. A cancelled edit collapses the dropdown, and finishing with non-empty
    /// text while collapsed moves focus off the input.
    /// </summary>
    private void HandleInputDone()
    {
        WasInputFieldFocused = true;
        
        if (CanCreate &&
            !CanSearch &&
            InputValue != inputDropdown.InputValue)
        {
            RefreshCaption();
        }

        if (inputDropdown.InputCanceled)
        {
            inputDropdown.Expanded = false;
        }
        else if (!inputDropdown.Expanded &&
                 !string.IsNullOrEmpty(inputDropdown.InputValue))
        {
            inputDropdown.TryUnfocus();
        }
    }

    /// <summary>
    /// The value is committed with notification before collapsing, so the close handler in
    /// Dropdown_OnExpandedChanged already sees the clicked presenter as current.
    /// </summary>
    private void HandleItemClick(InputDropdownItemPresenter<DATA> presenter)
    {
        SetValueInternal(presenter, false);
        inputDropdown.Expanded = false;
        OnSelectionCompleted?.Invoke();
    }

    private void HandleItemBeginHover(InputDropdownItemPresenter<DATA> presenter)
    {
        SetSelectedItem(presenter, false);
    }
    
    /// <summary>
    /// This only clears the highlight if it still points at this row, so an end-hover arriving
    /// after the next row's begin-hover leaves that row highlighted.
    /// </summary>
    private void HandleItemEndHover(InputDropdownItemPresenter<DATA> presenter)
    {
        if (selectionHolder.current == presenter)
        {
            SetSelectedItem(null, false);
        }
    }

    /// <summary>
    /// Programmatic setters pass silent true, and user actions pass false so that OnValueChanged
    /// fires. RefreshCaption also overwrites the input text and InputValue.
    /// </summary>
    private void SetValueInternal(InputDropdownItemPresenter<DATA> presenter, bool silent = false)
    {
        toggleHolder.Set(presenter);
        RefreshCaption();
        if (!silent)
        {
            OnValueChanged?.Invoke();
        }
    }

    /// <summary>
    /// Scrolling only applies to list rows; the new item sits outside listBuilder and is never
    /// scrolled to.
    /// </summary>
    private void SetSelectedItem(InputDropdownItemPresenter<DATA> presenter, bool focus)
    {
        selectionHolder.Set(presenter);
        if (focus &&
            presenter != null &&
            presenter != newItemPresenter)
        {
            listBuilder.FocusOnElem(presenter);
        }
    }
    
    /// <summary>
    /// A null or empty caption hides the label.
    /// </summary>
    public void SetError(string caption)
    {
        var isShow = !string.IsNullOrEmpty(caption);
        errorLabel.gameObject.SetActive(isShow);
        errorLabel.text = caption;
    }

    private string ProcessInput(string rawInput)
    {
        var input = rawInput.Trim();
        return input;
    }

    /// <summary>
    /// An empty value clears every filter. Otherwise the text is turned into a case-insensitive
    /// wildcard regex, and isFiltered true means the row is hidden. The view is rebuilt afterwards,
    /// which also moves the highlight back to the top.
    /// </summary>
    private void ProcessFilter(string value)
    {
        var regex = string.IsNullOrEmpty(value)
            ? null
            : TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
        
        foreach (var presenter in normalPresenters)
        {
            presenter.isFiltered = regex != null && presenter.CheckIfShouldBeFiltered(regex);
        }
        
        RefreshView();
    }
    
    /// <summary>
    /// The text is written with SetValueCaption, which does not raise the input's change event, so
    /// HandleInputValueChanged is not re-entered. InputValue is synced to the shown caption.
    /// </summary>
    private void RefreshCaption()
    {
        var caption = GetInputCaption(toggleHolder.current);
        inputDropdown.SetValueCaption(caption);
        InputValue = caption;
    }

    protected virtual string GetInputCaption(InputDropdownItemPresenter<DATA> presenter)
    {
        return presenter?.Caption ?? string.Empty;
    }

    /// <summary>
    /// Search mode sizes the panel from the visible row count plus the new-item block if it is
    /// shown. It shows the no-items view only when neither is present, and highlights the first
    /// visible row, else the new item, else nothing. Create-only mode hides the list and shows at
    /// most the new item.
    /// </summary>
    private void RefreshView()
    {
        listBuilder.IsActive = CanSearch;
        listBuilder.SetDirty();

        inputDropdown.SetAllowExpand(CanSearch ||
                                     CanCreate);

        var isNewItemVisible = RefreshNewItemVisibility();
        RefreshPlaceholderCaption();

        if (CanSearch)
        {
            var visibleItemsCount = normalPresenters.Count(x => !x.isFiltered);
            listHolder.SetActive(visibleItemsCount > 0);

            var contentHeight = visibleItemsCount == 0
                ? 0
                : listBuilder.GetHeightForXElementsSameHeight(visibleItemsCount, dropdownItemPrefab.height);
            
            if (isNewItemVisible)
            {
                contentHeight = AddNewItemHeight(contentHeight);
            }

            inputDropdown.SetPreferredContentHeight(contentHeight);
            inputDropdown.SetNoItemsView(visibleItemsCount == 0 && !isNewItemVisible);
            
            if (visibleItemsCount > 0)
            {
                var firstElement = normalPresenters.FirstOrDefault(x => !x.isFiltered);
                SetSelectedItem(firstElement, true);
            }
            else if (isNewItemVisible)
            {
                SetSelectedItem(newItemPresenter, true);
            }
            else
            {
                SetSelectedItem(null, false);
            }
        }
        else
        {
            listHolder.SetActive(false);
            
            var contentHeight = 0f;
            if (isNewItemVisible)
            {
                contentHeight = AddNewItemHeight(contentHeight);
                SetSelectedItem(newItemPresenter, true);
            }
            
            inputDropdown.SetPreferredContentHeight(contentHeight);
            inputDropdown.SetNoItemsView(false);
        }
    }

    /// <summary>
    /// For example, with a spacing of 4 and a newItemView height of 30, the content grows by 4 + 30
    /// + 1 = 35.
    /// </summary>
    private float AddNewItemHeight(float contentHeight)
    {
        contentHeight += inputDropdown.ContentSpacing;
        contentHeight += newItemView.height;
        contentHeight += NewItemDelimiterHeight;
        return contentHeight;
    }

    /// <summary>
    /// The new item shows only when creating is allowed and its caption is non-empty. In search
    /// mode it is also hidden while any row, filtered or not, has exactly the same caption, so
    /// typing an existing caption offers only that row.
    /// </summary>
    private bool RefreshNewItemVisibility()
    {
        bool isVisible;
        
        if (!CanCreate)
        {
            isVisible = false;
        }
        else if (!CanSearch)
        {
            isVisible = !string.IsNullOrEmpty(newItemPresenter.Caption);
        }
        else
        {
            isVisible = !string.IsNullOrEmpty(newItemPresenter.Caption) &&
                        normalPresenters.All(x => x.Caption != newItemPresenter.Caption);
        }
        
        newItemHolder.gameObject.SetActive(isVisible);
        return isVisible;
    }

    private void RefreshPlaceholderCaption()
    {
        var caption = isAllowPlaceholder
            ? GetPlaceholderCaption()
            : string.Empty;

        inputDropdown.SetPlaceholderCaption(caption);
    }

    /// <summary>
    /// The placeholder text follows the mode, and is empty when neither searching nor creating is
    /// possible.
    /// </summary>
    protected virtual string GetPlaceholderCaption()
    {
        string caption = string.Empty;
        if (CanSearch && CanCreate)
        {
            caption = UserText.TypeToSearchOrCreate;
        }
        else if (CanSearch)
        {
            caption = UserText.TypeToSearch;
        }
        else if (CanCreate)
        {
            caption = UserText.TypeToCreate;
        }
        return caption;
    }

    /// <summary>
    /// The new item counts only when no row is visible and its holder is active, and that holder's
    /// state is set by RefreshNewItemVisibility.
    /// </summary>
    private InputDropdownItemPresenter<DATA> TryGetFirstVisibleItem()
    {
        InputDropdownItemPresenter<DATA> firstVisibleItem = normalPresenters.FirstOrDefault(x => !x.isFiltered);

        if (firstVisibleItem == null &&
            newItemHolder.gameObject.activeSelf)
        {
            firstVisibleItem = newItemPresenter;
        }
        
        return firstVisibleItem;
    }

    /// <summary>
    /// Only the rows are searched, never the new item; the first row for which IsSameData holds
    /// wins, and null is returned when none does.
    /// </summary>
    private InputDropdownItemPresenter<DATA> FindPresenterFromData(DATA data)
    {
        foreach (var presenter in normalPresenters)
        {
            if (IsSameData(presenter.data, data))
            {
                return presenter;
            }
        }

        return null;
    }

    /// <summary>
    /// Filtered rows are searched as well, and the first match in list order is returned.
    /// </summary>
    private InputDropdownItemPresenter<DATA> FindPresenterFromInput(string inputValue)
    {
        foreach (var presenter in normalPresenters)
        {
            if (IsPresenterMatchInput(presenter, inputValue))
            {
                return presenter;
            }
        }

        return null;
    }

    /// <summary>
    /// When TryParseDataForNewItem returns false, the new item is reset to default and
    /// GetParseErrorCaption supplies the error text shown below the input.
    /// </summary>
    protected abstract InputDropdownItemPresenter<DATA> CreatePresenter(DropdownItemSimple prefab, DATA data);
    protected abstract bool TryParseDataForNewItem(string input, out DATA data);
    protected abstract string GetParseErrorCaption(string input);
    protected abstract bool IsSameData(DATA a, DATA b);
    protected abstract bool IsPresenterMatchInput(InputDropdownItemPresenter<DATA> presenter, string inputValue);

    public bool IsActive => inputDropdown.Expanded;

    private void InitHotkeys()
    {
        arrowsConsumer.HandleArrow += HandleVerticalArrow;

        // Enter is registered as the only trigger; the arrow keys go through arrowsConsumer
        // instead.
        triggers.Add(new TriggerData("Enter", HandleEnter, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
    }

    /// <summary>
    /// Arrow input is passed on before the Enter trigger, on the same input data.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        arrowsConsumer.Consume(inputData);
        Strategy.Consume (inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add(HotkeyTabLabel);
        arrowsConsumer.Fill(log);
        UIHelperShared.Fill(log, triggers);
    }
    
    /// <summary>
    /// With nothing highlighted, Down goes to the first visible row, or to the new item if no rows
    /// are visible, and Up does nothing. On the new item, Up goes to the last visible row. On a
    /// row, movement skips filtered rows; moving Down past the last one reaches the new item if it
    /// is shown, and moving Up from the first row stays put.
    /// </summary>
    private void HandleVerticalArrow(bool isDown, IReusableData inputData)
    {
        InputDropdownItemPresenter<DATA> targetElement = null;

        if (selectionHolder.current == null)
        {
            if (isDown)
            {
                targetElement = TryGetFirstVisibleItem();
            }
        }
        else if (selectionHolder.current == newItemPresenter)
        {
            if (!isDown)
            {
                targetElement = normalPresenters.LastOrDefault(x => !x.isFiltered);
            }
        }
        else
        {
            var newItemPresenterByIndex = ListUtil.FindConsecutiveElem(normalPresenters, selectionHolder.current, isDown, x => x != null && !x.isFiltered, false);
            
            if (newItemPresenterByIndex == null)
            {
                if (isDown &&
                    newItemHolder.gameObject.activeSelf)
                {
                    targetElement = newItemPresenter;
                }
            }
            else
            {
                targetElement = newItemPresenterByIndex;
            }
        }
        
        if (targetElement != null)
        {
            SetSelectedItem(targetElement, true);
        }
    }
    
    /// <summary>
    /// If nothing is highlighted and the new item is the only choice, it is highlighted first so
    /// Enter can create it. A visible highlight is then committed. The final collapse covers the
    /// case where nothing was committed.
    /// </summary>
    private void HandleEnter()
    {
        if (selectionHolder.current == null &&
            TryGetFirstVisibleItem() == newItemPresenter)
        {
            SetSelectedItem(newItemPresenter, true);
        }
        
        if (selectionHolder.current != null &&
            !selectionHolder.current.isFiltered)
        {
            HandleItemClick(selectionHolder.current);
        }

        inputDropdown.Expanded = false;
    }
}
