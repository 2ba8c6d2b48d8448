/*
 * A dropdown for turning a list of string items on or off, with a search field that narrows the
 * visible rows and an optional filter-mode switcher. A caller builds items with BuildPresenter,
 * wraps them with an open area and a close callback in a Connection, and passes it to Open. Open
 * fills the group list, places the dropdown next to the open area and expands it. Toggle edits
 * from clicks, the list's Enter selection or the clear button are not applied here; they go out
 * through Connection.DispatchChangedSelection, which sets HasChanges and raises
 * OnChangeSelectionManyRequested. The dropdown holds one connection at a time, and collapsing or
 * opening another one runs the previous connection's close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ui.groups_list;
using ui6;
using ui7;
using UnityEngine;
using UnityEngine.UI;

namespace documents.v2.filtering
{
    public class SimpleFilterEditorDropdown : DropdownWithCanvas, IFilterEditorView, IToggleConsumer
    {
        [SerializeField]
        private RectTransform dropdownRT;

        [Space]
        [SerializeField]
        private SimpleFilterViewImpl7 searchField;
        
        [Space]
        [SerializeField]
        private RectTransform modeSwitcherContainer;

        [SerializeField]
        private FilterModeSwitcher modeSwitcher;

        [Space]
        [SerializeField]
        private GameObject clearSelectedItemsContainer;

        [SerializeField]
        private Button7 btnClearSelectedItems;

        [SerializeField]
        private CustomHeightListBuilder5 listBuilder;

        [SerializeField]
        private documents.v2.infoPanel.multiEditTags.ElementView presenterPrefab;

        [SerializeField]
        private GameObject noMatchesFoundView;

        [Header("Content layout")]
        [SerializeField]
        private LayoutElement contentLayoutElement;

        [SerializeField]
        private int maxContentHeight = 313;

        /// <summary>
        /// The search field's request feeds this filter, and every change to it calls
        /// ReapplyFilter.
        /// </summary>
        private FilterImpl<string> filter = new FilterImpl<string>();
        private EventedProperty<bool> clearSelectedItemsInteractableProp;
        /// <summary>
        /// Backing field for listController, which builds the list on first access. The Expanded
        /// setter reads it too, so even the first collapse creates the list.
        /// </summary>
        private GroupsListGeneric<Presenter> _listController;
        private List<TriggerData> hotkeys;
        private Connection currentConnection;

        private GroupsListGeneric<Presenter> listController => _listController ?? (_listController = BuildGroupList());
        private IConsumer listControllerAsConsumer => listController;

        public bool IsActive => Expanded;

        /// <summary>
        /// The setter passes the open state to the list controller so that it handles input only
        /// while open. Opening stops a pending fold coroutine so an earlier close animation cannot
        /// fold the dropdown again. Closing releases the current connection.
        /// </summary>
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;

                if (listController != null)
                {
                    listController.IsActive = value;
                }

                if (value)
                {
                    TryToStopFoldRoutine();
                }
                else
                {
                    CloseCurrentConnection();
                }
            }
        }
        
        protected override void Awake()
        {
            base.Awake();
            // The property starts from the button's current state, and SetHandlerAndCall applies
            // it to the button at once.
            clearSelectedItemsInteractableProp = new EventedProperty<bool>(btnClearSelectedItems.IsInteractable);
            clearSelectedItemsInteractableProp.SetHandlerAndCall(value => btnClearSelectedItems.SetIsInteractable(value));
            modeSwitcher.Init();
            // Mode picks made by the user go to the connection; with no connection they are
            // dropped.
            modeSwitcher.OnModeChanged += mode => currentConnection?.SetFilterMode(mode);
            filter.OnFilterChanged += ReapplyFilter;
            filter.ConnectRequest(new StringFilterRequest6(searchField));
            btnClearSelectedItems.OnClicked += ButtonClearSelectedItemsClickHandler;
            listBuilder.OnAreaHeightChanged += ListBuilderContentHeightChangedHandler;
            InitHotkeys();
        }

        /// <summary>
        /// Clears the search text and scroll position, then closes the previous connection, running
        /// its close callback, before storing the new one. A null connection only collapses the
        /// dropdown.
        /// </summary>
        public void Open(Connection connection)
        {
            Clear();
            CloseCurrentConnection();
            currentConnection = connection;

            if (connection == null)
            {
                if (Expanded) Expanded = false;
                return;
            }

            if (connection.OpenArea != null)
            {
                AddClickRect(connection.OpenArea);
            }

            RefreshPresentersList(connection.Presenters);
            modeSwitcherContainer.gameObject.SetActive(connection.CanEditFilterMode);

            if (connection.CanEditFilterMode)
            {
                // Silent, so showing the connection's starting mode does not call SetFilterMode
                // and mark the connection as changed.
                modeSwitcher.SelectMode(connection.FilterMode.Value, silent: true);
                modeSwitcher.SetIsButtonAllEnabled(connection.EnabledFilterModeAll);
            }

            DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRT, connection.OpenArea);
            Expanded = true;
            // Applies the current content height directly instead of waiting for
            // OnAreaHeightChanged.
            ListBuilderContentHeightChangedHandler(listBuilder.scrollView.content.rect.height);
            RefreshClearSelectedItemsInteractable();
        }

        /// <summary>
        /// True only while expanded and showing a connection that was opened from this exact rect.
        /// </summary>
        public bool IsExpandedBy(RectTransform openArea)
        {
            if (!Expanded) return false;
            if (currentConnection == null) return false;
            return currentConnection.OpenArea == openArea;
        }

        /// <summary>
        /// Toggled items get an order key starting with "1" and untoggled ones a key starting with
        /// "2", followed by the text. For example, toggled "Beta" gives "1Beta" and untoggled
        /// "Alpha" gives "2Alpha".
        /// </summary>
        public Presenter BuildPresenter(string displayString, bool isToggled)
        {
            var result = new Presenter(presenterPrefab, displayString);
            result.Toggle(isToggled);
            result.RefreshOrderInGroup();

            result.OnClick += () =>
            {
                // Presenter_OnClick returns the toggle data of the affected items, which is then
                // dispatched to the connection.
                var list = listController.Presenter_OnClick(result);
                ToggleStateChangedHandler(list);
            };

            result.OnBeginHover += () =>
            {
                // While the list is handling arrow-key navigation, hover is ignored and the hover
                // look is reset, so the mouse does not move the keyboard selection.
                if (listController.IsVerticalArrowHandled.Value)
                {
                    result.ResetHover();
                    return;
                }

                listController.SelectSpecificPresenterPassive(result, false);
            };

            result.OnEndHover += () =>
            {
                if (listController.IsVerticalArrowHandled.Value)
                {
                    return;
                }

                listController.DeselectSpecificPresenterPassive(result);
            };

            return result;
        }

        private void RefreshPresentersList(List<Presenter> presenters)
        {
            listController.FullRefresh(presenters);
            RefreshClearSelectedItemsInteractable();
        }

        private void Clear()
        {
            searchField.Clear();
            listBuilder.ScrollToTop();
        }

        private void CloseCurrentConnection()
        {
            if (currentConnection == null) return;
            currentConnection.OnClosed();

            if (currentConnection.OpenArea != null)
            {
                RemoveClickRect(currentConnection.OpenArea);
            }

            currentConnection = null;
        }

        /// <summary>
        /// When the search text is not empty, each wrapper is hidden if its text fails the filter.
        /// With an empty list, allFiltered stays true and "no matches" is shown. With empty search
        /// text, every row is shown again.
        /// </summary>
        private void ReapplyFilter()
        {
            bool matchFilter(Presenter presenter) => filter.PassFilter(presenter.DisplayString);

            if (!searchField.Value.IsNullOrEmpty())
            {
                bool allFiltered = true;
                bool anyFiltered = false;

                foreach (var wrapper in listController.Wrappers)
                {
                    var presenter = wrapper.presenter;
                    wrapper.isFiltered = !matchFilter(presenter);
                    allFiltered &= wrapper.isFiltered;
                    anyFiltered |= wrapper.isFiltered;
                }

                noMatchesFoundView.SetActive(allFiltered);
                // The clear button is shown only when no row is hidden, because clearing acts on
                // every wrapper, hidden ones included.
                clearSelectedItemsContainer.SetActive(!anyFiltered);
            }
            else
            {
                clearSelectedItemsContainer.SetActive(true);
                noMatchesFoundView.gameObject.SetActive(false);

                foreach (var wrapper in listController.Wrappers)
                {
                    wrapper.isFiltered = false;
                }
            }
            
            listBuilder.SetDirty();
        }

        private void RefreshClearSelectedItemsInteractable()
        {
            // Needs a current connection. The result is true when any of its presenters is
            // toggled.
            clearSelectedItemsInteractableProp.Value = currentConnection.Presenters.Exists(p => p.IsToggled);
        }

        private void ButtonClearSelectedItemsClickHandler()
        {
            // Sends false for every wrapper's presenter and disables the button straight away,
            // without checking the list again.
            currentConnection.DispatchChangedSelection(listController.Wrappers.Select(w => w.presenter), value: false);
            clearSelectedItemsInteractableProp.Value = false;
        }

        private void TryToStopFoldRoutine()
        {
            if (foldCoroutine != null)
            {
                StopCoroutine(foldCoroutine);
                foldCoroutine = null;
            }
        }

        /// <summary>
        /// Clamps the content height to maxContentHeight. With the default of 313, a height of 500
        /// becomes 313 and a height of 120 stays 120.
        /// </summary>
        private void ListBuilderContentHeightChangedHandler(float height)
        {
            height = Mathf.Min(height, maxContentHeight);
            contentLayoutElement.minHeight = height;
            contentLayoutElement.preferredHeight = height;
        }

        /// <summary>
        /// A single group, "COMMON", holds every item. The delimiter builder gives each delimiter a
        /// condition that always returns true.
        /// </summary>
        private GroupsListGeneric<Presenter> BuildGroupList()
        {
            IDelimeterInGroup DelimeterBuilder() => new SceneScreen5DelimiterPresenter(null, _ => true);

            var result = new GroupsListGeneric<Presenter>(listBuilder, DelimeterBuilder);
            result.OnItemsSelectedByEnter += ToggleStateChangedHandler;
            result.SetGroup("COMMON", new Group("0"), false, false);
            result.ReOrder();

            return result;
        }

        /// <summary>
        /// The first item's toggle state is used as the value for the whole batch. A null or empty
        /// list does nothing. A current connection is required.
        /// </summary>
        private void ToggleStateChangedHandler(List<ToggleDataStruct<Presenter>> items)
        {
            if (items.IsNullOrEmpty()) return;
            bool value = items[0].IsToggled;
            currentConnection.DispatchChangedSelection(items.Select(i => i.data), value);
            RefreshClearSelectedItemsInteractable();
        }

        private void InitHotkeys()
        {
            hotkeys = new List<TriggerData>()
            {
                new TriggerData("Escape", EscapeKeyHandler, KeyCode.Escape),
            };
        }

        /// <summary>
        /// Escape is checked first and the list controller runs next. Then all input is marked
        /// consumed, so nothing beneath the dropdown receives it.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            listControllerAsConsumer.Consume(inputData);
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            listControllerAsConsumer.Fill(log);
        }

        private void EscapeKeyHandler()
        {
            Expanded = false;
        }

        /// <summary>
        /// Links one opening of the dropdown to its owner. FilterMode stays null, and the mode
        /// switcher stays hidden, until EnableFilterModeEditor is called.
        /// </summary>
        public class Connection
        {
            public event Action<IEnumerable<Presenter>, bool> OnChangeSelectionManyRequested;
            public List<Presenter> Presenters;
            public bool EnabledFilterModeAll;
            private Action<FilterModeEnum> filterModeChangedListener;
            private Action onClosedListener;

            public bool CanEditFilterMode => FilterMode != null;
            public FilterModeEnum? FilterMode { get; private set; }
            public RectTransform OpenArea { get; }
            public bool HasChanges { get; private set; }

            public Connection(List<Presenter> presenters, RectTransform openArea, Action onClosedListener)
            {
                Presenters = presenters;
                OpenArea = openArea;
                this.onClosedListener = onClosedListener;
            }

            public void EnableFilterModeEditor(FilterModeEnum currentMode, bool enableModeAll, Action<FilterModeEnum> filterModeChangedListener)
            {
                FilterMode = currentMode;
                EnabledFilterModeAll = enableModeAll;
                this.filterModeChangedListener = filterModeChangedListener;
            }

            /// <summary>
            /// Called when the user picks a mode. It records the change and tells the listener
            /// registered through EnableFilterModeEditor.
            /// </summary>
            public void SetFilterMode(FilterModeEnum mode)
            {
                FilterMode = mode;
                HasChanges = true;
                filterModeChangedListener?.Invoke(mode);
            }

            public void OnClosed()
            {
                onClosedListener?.Invoke();
            }

            public void DispatchChangedSelection(IEnumerable<Presenter> presenters, bool value)
            {
                HasChanges = true;
                OnChangeSelectionManyRequested?.Invoke(presenters, value);
            }
        }

        /// <summary>
        /// The three toggle buttons act as a radio group, and only a button turning on selects its
        /// mode. SelectMode returns early for the mode already selected, which also ends the loop
        /// RefreshView would cause by toggling the buttons and raising their events again.
        /// </summary>
        [Serializable]
        private class FilterModeSwitcher
        {
            [SerializeField]
            private ToggleButton7 buttonAll;
            [SerializeField]
            private ToggleButton7 buttonAny;

            [SerializeField]
            private GameObject buttonAllRightBorder;

            [SerializeField]
            private ToggleButton7 buttonNoneOf;

            public event Action<FilterModeEnum> OnModeChanged;
            public FilterModeEnum SelectedMode { get; private set; }

            public void Init()
            {
                buttonAll.OnIsToggledChanged += isToggled =>
                    ModeButtonToggleStateChangedHandler(isToggled, FilterModeEnum.All);

                buttonAny.OnIsToggledChanged += isToggled =>
                    ModeButtonToggleStateChangedHandler(isToggled, FilterModeEnum.Any);

                buttonNoneOf.OnIsToggledChanged += isToggled =>
                    ModeButtonToggleStateChangedHandler(isToggled, FilterModeEnum.NoneOf);

                RefreshView();
            }

            public void SelectMode(FilterModeEnum mode, bool silent = false)
            {
                if (SelectedMode == mode) return;
                SelectedMode = mode;
                RefreshView();

                if (!silent)
                {
                    OnModeChanged?.Invoke(mode);
                }
            }

            /// <summary>
            /// Hiding the All button also hides its right border.
            /// </summary>
            public void SetIsButtonAllEnabled(bool value)
            {
                buttonAll.gameObject.SetActive(value);
                buttonAllRightBorder.SetActive(value);
            }

            private void ModeButtonToggleStateChangedHandler(bool isToggled, FilterModeEnum mode)
            {
                if (isToggled)
                {
                    SelectMode(mode);
                }
            }

            private void RefreshView()
            {
                buttonAll.SetIsToggled(SelectedMode == FilterModeEnum.All);
                buttonAny.SetIsToggled(SelectedMode == FilterModeEnum.Any);
                buttonNoneOf.SetIsToggled(SelectedMode == FilterModeEnum.NoneOf);
            }
        }

        /// <summary>
        /// Base group key "0" matches the single group that BuildGroupList registers. The item's
        /// data is its display string.
        /// </summary>
        public class Presenter : ListItemPresenter6<documents.v2.infoPanel.multiEditTags.ElementView, string>
        {
            public string DisplayString => data;

            public Presenter(documents.v2.infoPanel.multiEditTags.ElementView prefab, string data) : base(prefab, data, "0")
            {
            }

            public void RefreshOrderInGroup()
            {
                string prefix = "2";

                if (IsToggled)
                {
                    prefix = "1";
                }
                
                orderInGroup = prefix + DisplayString;
            }

            public void ResetHover()
            {
                if (IsViewExist)
                {
                    View.ResetHover();
                }
            }

            /// <summary>
            /// Sends the text, selection and toggle state plus the row height to the view, but only
            /// once a view exists.
            /// </summary>
            protected override void RefreshView()
            {
                if (IsViewExist)
                {
                    View.Refresh(data, IsSelected, IsToggled);
                    View.SetHeight(height);
                }
            }

            protected override string GetCaption()
            {
                return data;
            }
        }
    }
}
