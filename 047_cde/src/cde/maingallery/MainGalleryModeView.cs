/*
 * Unity view for a gallery screen. It holds the serialized UI references, turns button clicks,
 * hotkeys and info-panel events into public events for an outside controller, and takes state back
 * through its public Show, Set and Refresh methods. Every Show method and Hide first calls Clear,
 * which detaches the current header and table presenters, before new ones are attached and the
 * canvas is toggled. Multi-operation type, search data and folder context live in EventedProperty
 * fields, and combined properties built from them drive the toggle buttons and labels. Input
 * arrives through IConsumer and is passed on to the table presenter, the browser-key consumer and
 * the trigger list, in that order.
 */
using System;
using input2;
using System.Collections.Generic;
using aux;
using ui5;
using input2.tools;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using cde.treetrace;
using cde.messageBox;
using cde.multioperations;

namespace cde.maingallery
{
    /// <summary>
    /// Also implements IToggleConsumer, whose IsActive follows canvas.enabled, and IConsumer for
    /// hotkey input.
    /// </summary>
    public class MainGalleryModeView : MonoBehaviour, IToggleConsumer, IConsumer
    {
        #region View

        [SerializeField]
        Canvas canvas;

        [Header("Nav History")]

        [SerializeField]
        Button refreshBtn;

        [SerializeField]
        Button backNavButton;

        [SerializeField]
        Button forwardNavButton;

        [Header("Multi Op")]

        [SerializeField]
        ButtonToggle5 exportTglBtn;

        [SerializeField]
        ButtonToggle5 maoTglBtn;

        [SerializeField]
        ButtonToggle5 toSheetTglBtn;

        [SerializeField]
        Button cancelMultiOpBtn;

        [SerializeField]
        Button applyMultiOpBtn;

        [SerializeField]
        ZText applyMultiOpBtnLabel;

        [Header("Status bar")]

        [SerializeField]
        GameObject statusLoadingAnimHolder;

        [SerializeField]
        RawImageAnimation statusLoadingAnim;

        [SerializeField]
        ZText statusLabel;

        [Header("TreeTrace")]

        [SerializeField]
        TreeTrace treeTrace;

        [Header("Info / Revisions")]

        [SerializeField]
        MainGalleryInfoRevisionsPanel infoRevisionsPanel;

        [Header("Search")]

        [SerializeField]
        SimpleFilterViewImpl6 searchView;

        [SerializeField]
        ZText searchingInsideLabel;

        [SerializeField]
        ZText searchWarningLabel;

        [SerializeField]
        ToggleButton6 searchInSubfoldersTglBtn;

        [SerializeField]
        Button commitSearchButton;

        [SerializeField]
        Button searchInSubfoldersInfoButton;

        [SerializeField]
        StaticTooltip searchInSubfoldersInfoTooltip;

        [Header("Table")]

        [SerializeField]
        MainGalleryTableHeader headerView;

        [SerializeField]
        MainGalleryTableView tableView;

        [SerializeField]
        GameObject noItemsHolder;

        [SerializeField]
        ZText noItemsLabel;

        [Header("Loading")]

        [SerializeField]
        GameObject loadingHolder;

        [SerializeField]
        ZText loadingLabel;

        [SerializeField]
        RawImageAnimation loadingAnim;

        [Header("Error")]

        [SerializeField]
        MessageComponent errorMessageComponent;

        /// <summary>
        /// Width passed to the error MessageComponent the first time ShowError initializes it.
        /// </summary>
        [SerializeField]
        float errorMessageWidth;

        /// <summary>
        /// Maximum height passed to the error MessageComponent at the same one-time initialization.
        /// </summary>
        [SerializeField]
        float errorMessageMaxHeight;

        [Header("Offline")]

        [SerializeField]
        GameObject offlineElement;

        [SerializeField]
        GameObject offlineBg;
        #endregion

        /// <summary>
        /// Multi-operation currently shown. RefreshMultiOperations writes it, and the observers
        /// built in InitMultiOperationConnections compare it against fixed MultiOperationType
        /// values.
        /// </summary>
        [NonSerialized]
        EventedProperty<MultiOperationType> currentMultiopProp = new EventedProperty<MultiOperationType>();

        /// <summary>
        /// Set by SetSecondaryContextData. It drives the status-bar loading animation and, together
        /// with the subfolder flag of the search data, the subfolder warning label.
        /// </summary>
        [NonSerialized]
        EventedProperty<bool> isWaitingForAdditionalDataProp = new EventedProperty<bool>();

        /// <summary>
        /// Folder name shown in the search-results label. Null or empty keeps that label hidden.
        /// </summary>
        [NonSerialized]
        EventedProperty<string> currentFolderNameProp = new EventedProperty<string>();

        /// <summary>
        /// Search parameters last given through SetSearchData. Null means no active search.
        /// </summary>
        [NonSerialized]
        EventedProperty<SearchParams> currentSearchDataProp = new EventedProperty<SearchParams>();

        /// <summary>
        /// Tooltip text for the subfolder-search info button. HandleSearchInformationClick also
        /// passes it to Trace.Information.
        /// </summary>
        [NonSerialized]
        EventedProperty<string> currentSearchInSubfolderInformation = new EventedProperty<string>();

        [NonSerialized]
        ITreeTraceController treeTraceController = new TreeTraceController(new TreeTraceItemConverter());

        [NonSerialized]
        TableHeaderPresenter headerPresenter;

        [NonSerialized]
        IMainGalleryTablePresenter tablePresenter;

        /// <summary>
        /// Observer of currentMultiopProp against MultiOperationType.None. It is shared by both
        /// toggle-button connections, so it is created before either of them.
        /// </summary>
        [NonSerialized]
        EventedPropObserver<MultiOperationType> hasNoneMultiopProp;

        [NonSerialized]
        IconToggleButtonConnection exportMultiopBtnConnection;

        [NonSerialized]
        IconToggleButtonConnection toSheet2DMultiopBtnConnection;

        /// <summary>
        /// Derived from currentSearchDataProp: false when the search data is null, otherwise its
        /// includeSubfolders flag.
        /// </summary>
        [NonSerialized]
        IGetEventedProperty<bool> hasSubfoldersSearchProp;

        [NonSerialized]
        AllTrueProps shouldShowSearchResultLabelProp;

        [NonSerialized]
        AllTrueProps shouldShowSearchSubfoldersLabelProp;

        /// <summary>
        /// Source for tree-trace paths. While it is null, the tree trace is cleared instead of
        /// filled.
        /// </summary>
        [NonSerialized]
        IPathSourceProvider pathSourceProvider;

        /// <summary>
        /// Hotkey triggers checked on every Consume call. They are built in InitHotkeys.
        /// </summary>
        [NonSerialized]
        List<TriggerData> triggers;

        [NonSerialized]
        BrowserKeysConsumer browserConsumer;

        #region Requests from view

        public event Action<SearchParams> OnBeginSearchRequested;

        public event Action OnClearSearchResultsRequested;

        public event Action<IMainGalleryItemModel, bool> OnChangeSingleItemAvailableOfflineRequested;

        public event Action OnApplyCurrentMultiOpRequested;

        public event Action OnCancelCurrentMultiOpRequested;

        public event Action OnExportMultiOpRequested;

        public event Action OnMAOMultiOpRequested;

        public event Action OnToSheetMultiOpRequested;

        public event Action<List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;

        public event Action OnErrorActionRequested;

        public event Action OnRefreshRequested;

        public event Action OnHistoryGoBackRequested;

        public event Action OnHistoryGoForwardRequested;

        public event Action<NN<IMainGalleryItemModel>> OnOpenItemRequested;

        public event Action<NN<IMainGalleryItemModel>> OnOpenAsDoc;

        public event Action<NN<IMainGalleryItemModel>> OnOpenFileFolder;

        public event Action<NN<IMainGalleryItemModel>, NN<IRevisionItem>> OnOpenItemWithSpecificRevisionRequested;

        public event Action<ITreeTraceElement> OnOpenTreeTraceItemRequested;

        #endregion

        #region Table prefabs

        public IMainGalleryTablePrefabs TablePrefabSource => tableView;

        #endregion

        #region Public API

        /// <summary>
        /// Null when no table presenter is attached, for example right after Clear or while
        /// loading, empty or error content is shown.
        /// </summary>
        public IMainGalleryItemModel SelectedItem => tablePresenter?.SelectedItem;

        #endregion

        #region Unity API

        /// <summary>
        /// InitHotkeys runs first because IConsumer.Consume and Fill use browserConsumer and
        /// triggers without null checks. Input must therefore reach this view only after Start has
        /// run.
        /// </summary>
        void Start()
        {
            InitHotkeys();

            searchInSubfoldersTglBtn.OnClick.AddListener(HandleSearchInSubfoldersToggle);
            refreshBtn.onClick.AddListener(HandleRefreshBtnClick);
            backNavButton.onClick.AddListener(HandleBackBtnClick);
            forwardNavButton.onClick.AddListener(HandleForwardBtnClick);

            // Must come before InitSearchConnection only by convention. The two calls share no
            // state.
            InitMultiOperationConnections();
            InitSearchConnection();

            // The MAO toggle is wired directly through its click callback instead of an
            // IconToggleButtonConnection. RefreshMultiOpViewsByType sets its state and
            // interactability by hand.
            maoTglBtn.clickCallback += MaoTglBtn_clickCallback;
            cancelMultiOpBtn.onClick.AddListener(CancelMultiOpBtn_OnClick);
            applyMultiOpBtn.onClick.AddListener(ApplyMultiOpBtn_OnClick);

            // The controller gets its view before the click subscription, so elements it builds
            // are already attached to treeTrace.
            treeTraceController.InitView(treeTrace);
            treeTraceController.OnElementClick += TreeTraceController_OnElementClick;

            infoRevisionsPanel.Init();

            infoRevisionsPanel.OnChangeSelectedItemAvailableOfflineRequested += InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested;
            infoRevisionsPanel.OnOpenAsDoc += InfoRevisionsPanel_OnOpenAsDoc;
            infoRevisionsPanel.OnOpenFileFolder += InfoRevisionsPanel_OnOpenFileFolder;
            infoRevisionsPanel.OnOpenSelectedItemWithSpecificRevisionRequested += InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested;
        }

        /// <summary>
        /// hasNoneMultiopProp is assigned before the two connection initializers because both
        /// combine it into their visibility properties.
        /// </summary>
        void InitMultiOperationConnections()
        { 
            hasNoneMultiopProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.None, currentMultiopProp);

            InitToSheet2DMultioperationConnection();
            InitExportMultioperationConnection();
        }

        void InitToSheet2DMultioperationConnection()
        {
            // Observer tied to MultiOperationType.To2D. It is also passed to the connection as its
            // toggle-state argument.
            EventedPropObserver<MultiOperationType> expectedTypePropToSheet = new EventedPropObserver<MultiOperationType>(
                MultiOperationType.To2D,
                currentMultiopProp);

            // Visibility rule: the button shows when either no operation is active or To2D is the
            // active one, and in both cases IsCreate2dEnabled must also hold. For example, while
            // Export is active both inner observers are false, so the button hides.
            AllTrueProps shouldShowProp = new AllTrueProps(
                new AnyTrueProps(
                    hasNoneMultiopProp,
                    expectedTypePropToSheet),
                RuntimePropertiesShared.Instance.IsCreate2dEnabled);

            // The first argument is a constant true property here. The export connection passes a
            // platform check in the same position.
            toSheet2DMultiopBtnConnection = new IconToggleButtonConnection(
                aux.TypeHelperShared.CreateTrueProp(),
                shouldShowProp,
                expectedTypePropToSheet,
                ToSheetTglBtn_clickCallback);

            UIConnection.IconTogglePresenter toSheetBtnPresenter = new UIConnection.IconTogglePresenter(toSheetTglBtn);
            toSheetBtnPresenter.Connect(toSheet2DMultiopBtnConnection);
        }

        void InitExportMultioperationConnection()
        {
            EventedPropObserver<MultiOperationType> expectedTypePropExport = new EventedPropObserver<MultiOperationType>(
                MultiOperationType.Export,
                currentMultiopProp);

            // Same pattern as the to-sheet button, but without a feature flag: the button shows
            // while no operation or Export is active.
            AnyTrueProps anyCurrentOperationShouldShowTitle = new AnyTrueProps(
                hasNoneMultiopProp,
                expectedTypePropExport);

            exportMultiopBtnConnection = new IconToggleButtonConnection(
                new AnyTrueProps(
                    RuntimePropertiesShared.IsPcStandalone,
                    RuntimePropertiesShared.IsMacStandalone),
                anyCurrentOperationShouldShowTitle,
                expectedTypePropExport,
                ExportTglBtn_clickCallback);

            UIConnection.IconTogglePresenter exportBtnPresenter = new UIConnection.IconTogglePresenter(exportTglBtn);
            exportBtnPresenter.Connect(exportMultiopBtnConnection);
        }

        void InitSearchConnection()
        {
            // True for any non-empty folder name. Both null and "" count as no folder.
            PredicateProp<string> hasCurrentFolderName = new PredicateProp<string>(
                x => !string.IsNullOrEmpty(x),
                currentFolderNameProp);

            PredicateProp<SearchParams> hasSearchData = new PredicateProp<SearchParams>(
                x => x != null,
                currentSearchDataProp);

            // Reads includeSubfolders only when search data exists, so a null SearchParams maps to
            // false instead of throwing.
            hasSubfoldersSearchProp = new PredicateProp<SearchParams>(
                x => x != null ? x.includeSubfolders : false,
                currentSearchDataProp);

            // The search-results label needs both a folder name and active search data. For
            // example, folder "Docs" with null search data keeps it hidden.
            shouldShowSearchResultLabelProp = new AllTrueProps(
                hasCurrentFolderName,
                hasSearchData);

            // The subfolder warning shows only while a subfolder search is active and additional
            // data is still being awaited.
            shouldShowSearchSubfoldersLabelProp = new AllTrueProps(
                hasSubfoldersSearchProp,
                isWaitingForAdditionalDataProp);

            // subscriptions
            isWaitingForAdditionalDataProp.SetHandlerAndCall(SetStatusLoadingAnimActive);
            // A null SearchParams passes null to the text field through the null-conditional
            // access. TrySetSearchTextFieldValue still skips the write while the field is focused.
            currentSearchDataProp.SetHandlerAndCall(x => TrySetSearchTextFieldValue(x?.ValueStr));
            hasSubfoldersSearchProp.SetHandlerAndCall(SetSearchSubfoldersTglState);

            shouldShowSearchResultLabelProp.SetHandlerAndCall(SetSearchResultsLabelEnabled);
            shouldShowSearchSubfoldersLabelProp.SetHandlerAndCall(SetSearchSubfoldersWarningEnabled);
            // Handlers are registered only after all derived properties exist, so none of them
            // fires against a half-built set of properties.
            currentSearchInSubfolderInformation.SetHandlerAndCall(SetSearchSubfoldersInformation);

            // view
            searchView.OnFilterValueChanged += HandleSearchViewValueChanged;
            // Clearing the field asks the controller to drop results. Typing only changes whether
            // the commit button is interactable, and a search is started only by the button or the
            // Enter hotkey.
            searchView.OnFilterValueCleared += HandleSearchViewCleared;
            searchInSubfoldersInfoButton.onClick.AddListener(HandleSearchInformationClick);
            commitSearchButton.onClick.AddListener(HandleCommitSearchBtnClick);
        }

        #endregion

        #region Public API

        /// <summary>
        /// Clear runs before hiding, so presenters are detached and no longer feed a hidden view.
        /// </summary>
        public void Hide()
        {
            Clear();
            SetVisible(false);
        }

        /// <summary>
        /// Only the header presenter is attached here. The table presenter stays null, so
        /// SelectedItem is null and the status reads a zero count.
        /// </summary>
        public void ShowLoading(TableHeaderPresenter headerPresenter)
        {
            Clear();

            SetHeaderPresenter(headerPresenter);
            SetLoadingView(true);

            SetVisible(true);
        }

        /// <summary>
        /// An override message that is null or empty falls back to UserText.NoItems inside
        /// SetNoItemsView.
        /// </summary>
        public void ShowEmpty(TableHeaderPresenter headerPresenter, string overrideMessage = null)
        {
            Clear();

            SetHeaderPresenter(headerPresenter);
            SetNoItemsView(true, overrideMessage);

            SetVisible(true);
        }

        /// <summary>
        /// The error component is activated before Init, and Clear deactivates it again on the next
        /// Show call.
        /// </summary>
        public void ShowError(TableHeaderPresenter headerPresenter, string errorText, string errorActionText = null)
        {
            Clear();

            SetHeaderPresenter(headerPresenter);

            errorMessageComponent.gameObject.SetActive(true);

            // Init runs only once per component. Later errors reuse the layout from the first
            // call, so changes to errorMessageWidth or errorMessageMaxHeight after that have no
            // effect.
            if (!errorMessageComponent.IsInitialized)
            {
                errorMessageComponent.Init(
                    MessageComponent.DisplayMode.Embedded,
                    errorMessageWidth,
                    errorMessageMaxHeight,
                    new Vector2(0.5f, 0.5f));
            }

            // An action button is added only when action text is given. Its click raises
            // OnErrorActionRequested.
            if (!string.IsNullOrEmpty(errorActionText))
            {
                errorMessageComponent.Refresh(
                    MessageComponent.MessageType.Error,
                    errorText,
                    new ButtonConfig(errorActionText, HandleErrorActionBtnClick));
            }
            else
            {
                errorMessageComponent.Refresh(
                    MessageComponent.MessageType.Error,
                    errorText);
            }

            SetVisible(true);
        }

        /// <summary>
        /// Clear has already written a zero count with no presenter. SetDefaultStatusText is called
        /// again after SetTablePresenter so the label shows the new presenter's ItemsCount.
        /// </summary>
        public void ShowItems(
            TableHeaderPresenter headerPresenter,
            IMainGalleryTablePresenter tablePresenter)
        {
            Clear();

            SetHeaderPresenter(headerPresenter);
            SetTablePresenter(tablePresenter);

            SetDefaultStatusText();
            SetVisible(true);
        }

        /// <summary>
        /// Does nothing on the table while no presenter is attached.
        /// </summary>
        public void RefreshSingleItemByData(IMainGalleryItemModel model)
        {
            tablePresenter?.TryRefreshSingleItemByData(model);

            // Reference comparison against the selected item. The info panel is refreshed only
            // when the changed model is the one being shown, and a null model with no selection
            // also matches.
            if (tablePresenter?.SelectedItem == model)
            {
                infoRevisionsPanel.RefreshInfoIfVisible();
            }
        }

        /// <summary>
        /// Defaults describe the state with nothing selected: an empty selection, the default
        /// item-count status and no selection checker.
        /// </summary>
        public void RefreshMultiOperations(
            MultiOperationType opType,
            bool isSelectionEmpty = true,
            string selectionText = null,
            IMultiOperationSelectionChecker dataProvider = null)
        {
            // Assigned first so the derived visibility properties of the export and to-sheet
            // buttons update before the remaining views are adjusted.
            currentMultiopProp.Value = opType;

            RefreshMultiOpViewsByType(opType);

            // Non-empty selection text replaces the item-count status. Null or "" restores the
            // count.
            if (!string.IsNullOrEmpty(selectionText))
            {
                statusLabel.text = selectionText;
            }
            else
            {
                SetDefaultStatusText();
            }

            // The apply button is made passive while the selection is empty, but it stays visible
            // as long as an operation is active.
            applyMultiOpBtn.SetPassive(isSelectionEmpty);

            // When no table presenter is attached, the header receives the default value of the
            // presenter's return type instead of per-table data.
            headerPresenter?.SetMultiOperationData(
                opType,
                tablePresenter?.RefreshMultiOperations(opType, dataProvider) ?? default);
        }

        public void SetNavHistoryAvailability(bool canGoBack, bool canGoForward)
        {
            backNavButton.interactable = canGoBack;
            forwardNavButton.interactable = canGoForward;
        }

        /// <summary>
        /// The tree trace refreshes at once, using the currently selected item if there is one.
        /// </summary>
        public void SetTreeTraceDataProvider(IPathSourceProvider provider)
        {
            pathSourceProvider = provider;

            TryRefreshTreeTraceData();
        }

        /// <summary>
        /// Three cases: with no provider the trace is cleared; with a provider but no selection it
        /// shows the provider's own path; with both it shows the path the selected item derives
        /// from the provider.
        /// </summary>
        void TryRefreshTreeTraceData()
        {
            IMainGalleryItemModel selectedItem = tablePresenter?.SelectedItem;

            if (pathSourceProvider == null)
            {
                SetPathSource(null);
            }
            else if (selectedItem == null)
            {
                SetPathSource(pathSourceProvider.GetOwnPathSource());
            }
            else
            {
                SetPathSource(selectedItem.GetPathSource(pathSourceProvider));
            }

            // Called in every case, including with a null selection, so the controller's
            // highlighted item always follows the table selection.
            treeTraceController.ShowSelectedItem(selectedItem);
        }

        /// <summary>
        /// Each assignment can fire the derived label properties. For example, setting the folder
        /// name to "Docs" while search data is present makes the search-results label appear with
        /// that name.
        /// </summary>
        public void SetSecondaryContextData(
            string currentFolderName,
            bool isWaitingForAdditionalData,
            string searchInSubfolderInformation)
        {
            currentFolderNameProp.Value = currentFolderName;
            isWaitingForAdditionalDataProp.Value = isWaitingForAdditionalData;
            currentSearchInSubfolderInformation.Value = searchInSubfolderInformation;
        }

        /// <summary>
        /// Assigning the property already triggers the text-field handler. The extra reset below
        /// runs only when the search is cleared while the field still holds a value.
        /// </summary>
        public void SetSearchData(SearchParams searchData)
        {
            currentSearchDataProp.Value = searchData;

            bool shouldResetTextField = searchData == null && searchView.Value != null;
            if (shouldResetTextField)
            {
                TrySetSearchTextFieldValue(null);
            }
        }

        /// <summary>
        /// Both offline elements are toggled together, and then the tree trace controller is told
        /// to handle its available width again.
        /// </summary>
        public void SetOffline(bool isOffline)
        {
            offlineElement.SetActive(isOffline);
            offlineBg.SetActive(isOffline);

            treeTraceController.HandleAvailableWidthChanged();
        }

        /// <summary>
        /// Ignored while no table presenter is attached.
        /// </summary>
        public void TrySelectItemById(NN<IMainGalleryItemId> id)
        {
            tablePresenter?.TrySelectItemById(id);
        }

        #endregion

        #region Private Implementation

        void SetNoItemsView(bool active, string overrideText = null)
        {
            noItemsHolder.SetActive(active);
            // Falls back to UserText.NoItems for null or empty override text. The label is set
            // even when the view is being hidden.
            noItemsLabel.text = string.IsNullOrEmpty(overrideText) ? UserText.NoItems : overrideText;
        }

        /// <summary>
        /// The animation starts or stops together with its holder. The label text is rewritten on
        /// every call, including when hiding.
        /// </summary>
        void SetLoadingView(bool active)
        {
            if (active)
                loadingAnim.Play();
            else
                loadingAnim.Stop();

            loadingHolder.SetActive(active);
            loadingLabel.text = UserText.LoadingFilesList;
        }

        void HeaderPresenter_OnSortingToggled()
        {
            tablePresenter?.ReSortPresenters();
        }

        void HeaderPresenter_OnMultiOpSelectionStateClick()
        {
            tablePresenter?.ToggleCommonMultiSelectionState();
        }

        void TablePresenter_OnSelectedItemChanged()
        {
            TryRefreshTreeTraceData();
            infoRevisionsPanel.RefreshSelectedItem(tablePresenter?.SelectedItem);
        }

        /// <summary>
        /// The event is raised only when a presenter exists and the wrapper from
        /// GeneralHelper.CreateNN has a value.
        /// </summary>
        void TablePresenter_OnOpenSelectedItemRequested()
        {
            NN<IMainGalleryItemModel>? selected = tablePresenter != null ? GeneralHelper.CreateNN(tablePresenter.SelectedItem) : null;
            if (selected.HasValue)
            {
                OnOpenItemRequested?.Invoke(selected.Value);
            }
        }

        void TablePresenter_OnMultiSelectItemsRequested(List<IMainGalleryItemModel> items, bool state)
        {
            OnMultiSelectItemsRequested?.Invoke(items, state);
        }

        /// <summary>
        /// Keeps the status bar count in step with the table. While a multi-operation shows
        /// selection text, this overwrites it with the item count.
        /// </summary>
        void TablePresenter_OnItemsCountChanged() => SetDefaultStatusText();

        /// <summary>
        /// The old presenter is unbound and unsubscribed before the new one is stored, so it can no
        /// longer drive headerView or call back into this view. Passing the same instance again
        /// leaves it subscribed exactly once.
        /// </summary>
        void SetHeaderPresenter(TableHeaderPresenter headerPresenter)
        {
            if (this.headerPresenter != null)
            {
                this.headerPresenter.SetView(null);
                this.headerPresenter.OnMultiOpSelectionStateClick -= HeaderPresenter_OnMultiOpSelectionStateClick;
                this.headerPresenter.OnSortingToggled -= HeaderPresenter_OnSortingToggled;
            }

            this.headerPresenter = headerPresenter;

            if (headerPresenter != null)
            {
                headerPresenter.SetView(headerView);
                headerPresenter.OnMultiOpSelectionStateClick += HeaderPresenter_OnMultiOpSelectionStateClick;
                headerPresenter.OnSortingToggled += HeaderPresenter_OnSortingToggled;
            }
        }

        /// <summary>
        /// Same detach-then-attach order as SetHeaderPresenter, covering all four table events.
        /// Passing null simply detaches.
        /// </summary>
        void SetTablePresenter(IMainGalleryTablePresenter tablePresenter)
        {
            if (this.tablePresenter != null)
            {
                this.tablePresenter.SetView(null);
                this.tablePresenter.OnMultiSelectItemsRequested -= TablePresenter_OnMultiSelectItemsRequested;
                this.tablePresenter.OnOpenSelectedItemRequested -= TablePresenter_OnOpenSelectedItemRequested;
                this.tablePresenter.OnSelectedItemChanged -= TablePresenter_OnSelectedItemChanged;
                this.tablePresenter.OnItemsCountChanged -= TablePresenter_OnItemsCountChanged;
            }

            this.tablePresenter = tablePresenter;

            if (tablePresenter != null)
            {
                tablePresenter.SetView(tableView);
                tablePresenter.OnMultiSelectItemsRequested += TablePresenter_OnMultiSelectItemsRequested;
                tablePresenter.OnOpenSelectedItemRequested += TablePresenter_OnOpenSelectedItemRequested;
                tablePresenter.OnSelectedItemChanged += TablePresenter_OnSelectedItemChanged;
                tablePresenter.OnItemsCountChanged += TablePresenter_OnItemsCountChanged;
            }
        }

        /// <summary>
        /// A null source clears the trace widget directly. Otherwise the source fills the
        /// controller itself.
        /// </summary>
        void SetPathSource(PathSource pathSource)
        {
            if (pathSource == null)
            {
                treeTrace.Clear();
            }
            else
            {
                pathSource.ShowIn(treeTraceController);
            }
        }

        /// <summary>
        /// The text is built only when enabled, from the current folder name through
        /// UserText.SearchResultsInFormat.
        /// </summary>
        void SetSearchResultsLabelEnabled(bool enabled)
        {
            searchingInsideLabel.gameObject.SetActive(enabled);

            if (enabled)
            {
                searchingInsideLabel.text = string.Format(UserText.SearchResultsInFormat, currentFolderNameProp.Value);
            }
        }

        void SetSearchSubfoldersTglState(bool enabled)
        {
            searchInSubfoldersTglBtn.SetState(enabled);
        }

        void SetSearchSubfoldersWarningEnabled(bool enabled)
        {
            searchWarningLabel.gameObject.SetActive(enabled);
            if (enabled)
            {
                searchWarningLabel.text = UserText.SearchInSubfoldersMayTakeAWhile;
            }
        }

        void SetSearchSubfoldersInformation(string infoMessage)
        {
            searchInSubfoldersInfoTooltip.SetText(infoMessage);
        }

        /// <summary>
        /// The value is dropped, not deferred, while the field is focused, so an external update
        /// made during typing is not shown later.
        /// </summary>
        void TrySetSearchTextFieldValue(string value)
        {
            // UI-bug: when focused value setting lead to the caret "/" placed to the end of line
            if (!searchView.IsFocused)
            {
                searchView.Value = value;
            }
        }

        void SetStatusLoadingAnimActive(bool active)
        {
            if (active)
                statusLoadingAnim.Play();
            else
                statusLoadingAnim.Stop();

            statusLoadingAnimHolder.SetActive(active);
        }

        /// <summary>
        /// The MAO toggle can be clicked only while no operation is active. Apply and cancel show
        /// for any active operation. The apply label reads Attach only for the Attach operation and
        /// Done for all others.
        /// </summary>
        void RefreshMultiOpViewsByType(MultiOperationType type)
        {
            maoTglBtn.SetInteractable(type == MultiOperationType.None);

            applyMultiOpBtn.gameObject.SetActive(type != MultiOperationType.None);
            cancelMultiOpBtn.gameObject.SetActive(type != MultiOperationType.None);

            applyMultiOpBtnLabel.text = type == MultiOperationType.Attach ? UserText.Attach : UserText.Done;

            maoTglBtn.SetState(type == MultiOperationType.MAO);
        }

        void ApplyMultiOpBtn_OnClick()
        {
            OnApplyCurrentMultiOpRequested?.Invoke();
        }

        void CancelMultiOpBtn_OnClick()
        {
            OnCancelCurrentMultiOpRequested?.Invoke();
        }

        void ToSheetTglBtn_clickCallback()
        {
            OnToSheetMultiOpRequested?.Invoke();
        }

        void MaoTglBtn_clickCallback()
        {
            OnMAOMultiOpRequested?.Invoke();
        }

        void ExportTglBtn_clickCallback()
        {
            OnExportMultiOpRequested?.Invoke();
        }

        void TreeTraceController_OnElementClick(ITreeTraceElement element)
        {
            OnOpenTreeTraceItemRequested?.Invoke(element);
        }

        void InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested(NN<IRevisionItem> revision)
        {
            // Unlike the other panel handlers, a missing selection is logged as an error instead
            // of being ignored silently.
            NN<IMainGalleryItemModel>? item = tablePresenter != null ? GeneralHelper.CreateNN(tablePresenter.SelectedItem) : null;
            if (item.HasValue)
            {
                OnOpenItemWithSpecificRevisionRequested?.Invoke(item.Value, revision);
            }
            else
            {
                Debug.LogError("Exception InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested selected item null");
            }
        }

        void InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested(bool shouldBeAvailableOffline)
        {
            // The `is var` pattern always matches, so the null check that follows is what filters
            // out a missing presenter or selection.
            if (tablePresenter?.SelectedItem is var selectedItem && selectedItem != null)
            {
                OnChangeSingleItemAvailableOfflineRequested?.Invoke(selectedItem, shouldBeAvailableOffline);
            }
        }

        void InfoRevisionsPanel_OnOpenAsDoc()
        {
            NN<IMainGalleryItemModel>? selected = tablePresenter != null ? GeneralHelper.CreateNN(tablePresenter.SelectedItem) : null;
            if (selected.HasValue)
            {
                OnOpenAsDoc?.Invoke(selected.Value);
            }
        }

        void InfoRevisionsPanel_OnOpenFileFolder()
        {
            NN<IMainGalleryItemModel>? selected = tablePresenter != null ? GeneralHelper.CreateNN(tablePresenter.SelectedItem) : null;
            if (selected.HasValue)
            {
                OnOpenFileFolder?.Invoke(selected.Value);
            }
        }

        void HandleErrorActionBtnClick()
        {
            OnErrorActionRequested?.Invoke();
        }

        void HandleBackBtnClick()
        {
            OnHistoryGoBackRequested?.Invoke();
        }

        void HandleForwardBtnClick()
        {
            OnHistoryGoForwardRequested?.Invoke();
        }

        void HandleRefreshBtnClick()
        {
            OnRefreshRequested?.Invoke();
        }

        /// <summary>
        /// Flips the toggle's current state locally. No search is started until it is committed.
        /// </summary>
        void HandleSearchInSubfoldersToggle()
        {
            searchInSubfoldersTglBtn.SetState(!searchInSubfoldersTglBtn.IsOn.Value);
        }

        /// <summary>
        /// The commit button is interactable only while the field holds at least one character.
        /// </summary>
        void HandleSearchViewValueChanged()
        {
            string searchValue = searchView.Value;
            commitSearchButton.interactable = !string.IsNullOrEmpty(searchValue);
        }

        void HandleSearchViewCleared()
        {
            OnClearSearchResultsRequested?.Invoke();
        }

        void HandleSearchInformationClick()
        {
            string info = currentSearchInSubfolderInformation.Value;
            Trace.Information(info);
        }

        void HandleCommitSearchBtnClick()
        {
            DispatchBeginSearchWithCurrentParams();
        }

        void HandleEnterHotkeyOnSearchField()
        {
            DispatchBeginSearchWithCurrentParams();
        }

        /// <summary>
        /// Builds fresh parameters from the current field text and subfolder toggle. The commit
        /// button and the Enter hotkey both use this, so they always send the same values.
        /// </summary>
        void DispatchBeginSearchWithCurrentParams()
        {
            SearchParams searchParams = new SearchParams
            {
                ValueStr = searchView.Value,
                includeSubfolders = searchInSubfoldersTglBtn.IsOn.Value,
            };
            OnBeginSearchRequested?.Invoke(searchParams);
        }

        /// <summary>
        /// The canvas and the table view are toggled together. IToggleConsumer.IsActive reads
        /// canvas.enabled, so a hidden view reports itself inactive.
        /// </summary>
        void SetVisible(bool value)
        {
            canvas.enabled = value;
            tableView.SetVisible(value);
        }

        void SetDefaultStatusText()
        {
            // With no presenter the count is 0. For example, a table presenter with 12 items gives
            // UserText.XItemsFormat formatted with 12.
            int count = tablePresenter?.ItemsCount ?? 0;
            statusLabel.text = string.Format(UserText.XItemsFormat, count);
        }

        /// <summary>
        /// Detaching both presenters first means SetDefaultStatusText below always writes a zero
        /// count, and the info panel is emptied before the loading, no-items and error views are
        /// hidden.
        /// </summary>
        void Clear()
        {
            SetHeaderPresenter(null);
            SetTablePresenter(null);

            infoRevisionsPanel.RefreshSelectedItem(null);

            SetDefaultStatusText();

            SetLoadingView(false);
            SetNoItemsView(false, null);

            errorMessageComponent.gameObject.SetActive(false);
        }

        #endregion

        #region IToggleConsumer

        bool IToggleConsumer.IsActive => canvas.enabled;

        #endregion

        #region Input2 Hotkeys

        void InitHotkeys()
        {
            browserConsumer = new BrowserKeysConsumer();
            browserConsumer.HandleBack += HandleBackBtnClick;
            browserConsumer.HandleForward += HandleForwardBtnClick;

            // A single trigger: Return starts a search with the current parameters, but only when
            // UIHelperShared reports no input field focused in the last two frames.
            triggers = new List<TriggerData>
            {
                new TriggerData(
                    name: "Enter - On Gallery Search Field",
                    callback: HandleEnterHotkeyOnSearchField,
                    additionalConditions: () => !UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames,
                    key: new HotKeyConfig(KeyCode.Return)
                ),
            };
        }

        /// <summary>
        /// Input goes to the table presenter first, when one exists, then to the browser back and
        /// forward keys, then to the trigger list.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            tablePresenter?.Consume(inputData);
            browserConsumer.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Writes a heading, then log entries from the same consumers in the same order as Consume.
        /// </summary>
        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Main Gallery Mode View");

            tablePresenter?.Fill(log);
            browserConsumer.Fill(log);

            UIHelperShared.Fill(log, triggers, true);
        }

        #endregion
    }
}
