/*
 * Coordinates the issue tracker's marker list with its chat, info and filters panels, plus the
 * filters panel's optional second panel. Init wires marker-store events, list, chat and info
 * callbacks, and toolbar buttons, so that selection and data changes in the list are pushed into
 * the chat and info panels through RefreshChatPanel and RefreshInfoPanel. Panel visibility lives
 * in evented bool properties. Each toggle flips one property, refreshes that panel, closes or
 * collapses another panel when the visible panels need more than 256 pixels each, and reports the
 * new panel count. Toolbar list modes such as delete, export, metatag, select objects, QR codes
 * and multi-select each have a Show and Hide pair. Hotkeys, a gamepad D-pad and a VR pad open or
 * close panels one step at a time.
 */
using aux;
using info;
using input2;
using input2.tools;
using issue;
using issue.filter;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using vim;
using static vim.Marker;
using static GUIMarkersList6;

public class GUIMarkers : MonoBehaviour, IToggleConsumer, IConsumer
{
    /// <summary>
    /// Shared instance resolved through the Singleton helper, so other code reaches this component
    /// without holding a reference.
    /// </summary>
    public static GUIMarkers Instance => Singleton<GUIMarkers>.Instance;

    /// <summary>
    /// Width in pixels that each visible panel is assumed to take; AllPanelsHasSpaceOnScreen
    /// multiplies it by VisiblePanelsCount.
    /// </summary>
    private const int ExpectedPanelWidth = 256;
    private const int MinSupportedScreenWidth = 1024;

    /// <summary>
    /// Null until SetCurrentToolBar is called, which is why every use below checks it first.
    /// </summary>
    private IssueTrackerToolbar6 currentToolbar;

    [SerializeField] private IssueTrackerPanelsToolbar6 panelsToolbar;
    [SerializeField] public GUIMarkerChat markerChat;
    [SerializeField] public GUIMarkersList6 markersList;
    [SerializeField] private IssueInfoController6 markerInfo;
    [SerializeField] public IssueFiltersPanel6 markerFilters;
    private BaseVRControllersInput vrInput;
    private Markers2 _markers2;

    /// <summary>
    /// Panel visibility flags; their handlers drive the panels toolbar buttons and the
    /// collapse/expand button state, and VisiblePanelsCount counts them.
    /// </summary>
    public EventedProperty<bool> IsInfoVisible = new();
    public EventedProperty<bool> IsFiltersVisible = new();
    public EventedProperty<bool> IsFilterRightPanelVisible = new();
    /// <summary>
    /// Read-only view of chatPanelVisible; chat visibility changes only through ToggleChat and
    /// ShowAll.
    /// </summary>
    public IGetEventedProperty<bool> IsChatVisible => chatPanelVisible;

    /// <summary>
    /// Used only as the source argument of RefreshPanelsVisibility, where FILTERS and FILTERS_2 are
    /// handled one way and every other value the other way.
    /// </summary>
    public enum ePanel
    {
        NONE = 0,
        LIST = 1,
        CHAT = 2,
        INFO = 4,
        FILTERS = 5,
        FILTERS_2 = 6
    }

    public event Action<MarkerComponent, vim.Marker.Field> OnSelectedMarkerPropsChanged;
    /// <summary>
    /// Initialized with an empty handler so the forwarding lambdas in Init can invoke these events
    /// without a null check.
    /// </summary>
    public event Action<vim.Marker.Comment> OnCommentClicked = (a) => { };
    public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked = (a) => { };
    public event Action<int> OnOpenedPanelsCountChanged;
    public event Action<ChangeData> OnListStateChanged;
    /// <summary>
    /// Clash filter created once with the hard test type and connected in Init to both the
    /// filtering host and the marker list, so both share one request object.
    /// </summary>
    private CustomClashFilterRequest customClashFilter = new CustomClashFilterRequest((int)Evvirel.Clashes.TestTypeEnum.Hard);
    /// <summary>
    /// Passed to the chat in Init before its second value is set to chatPanelVisible, so the chat
    /// gets the object first and the visibility source is attached afterwards.
    /// </summary>
    public LateInitializationProps chatIsVisibleOnScreen = new LateInitializationProps();
    
    private EventedProperty<bool> chatPanelVisible = new EventedProperty<bool>();

    /// <summary>
    /// Search box that belongs to the marker list; Init syncs it both ways with the filtering host.
    /// </summary>
    [SerializeField] private SimpleFilterViewImpl6 filterInput => markersList.IssuesFilter;
    private IssueFilteringHost issueFilteringHost => LSingleton<IssueFilteringHost>.Instance;

    void FirePanelsChanged()
    {
        OnOpenedPanelsCountChanged?.Invoke(VisiblePanelsCount());
    }

    /// <summary>
    /// Counts the four optional panels whose flag is true and adds one for the list. Example:
    /// filters and chat open gives 2 + 1 = 3.
    /// </summary>
    public int VisiblePanelsCount()
    {
        static int countOfPropWithValueTrue(IGetEventedProperty<bool>[] array)
        {
            return array.Count(p => p.Value);
        }

        return countOfPropWithValueTrue(new IGetEventedProperty<bool>[] { IsFiltersVisible, IsFilterRightPanelVisible,
            IsChatVisible, IsInfoVisible }) + 1; // list is always visible
    }

    /// <summary>
    /// Enables the toolbar operations and routes its buttons to the Show views and the import and
    /// export handlers below. Handlers are added on every call and never removed here.
    /// </summary>
    public void SetCurrentToolBar(IssueTrackerToolbar6 toolbar)
    {
        currentToolbar = toolbar;
        currentToolbar.ToggleOperationsActive(true);
        currentToolbar.OnDeleteClicked += ShowDeleteView;
        currentToolbar.OnMetatagClicked += ShowMetatagView;
        currentToolbar.OnSelectObjectsClicked += ShowSelectObjectsView;
        currentToolbar.OnMultiSelectClicked += ShowMultiSelectView;
        currentToolbar.OnGenerateQrCodesClicked += ShowGenerateQrCodesView;
        currentToolbar.OnExportClicked += OnExportClicked;
        currentToolbar.OnImportClicked += OnImportClicked;
        currentToolbar.OnUpdateBCFClicked += OnUpdateBCFClicked;
    }

    public void SetChatFocusAttach(Chat.IAttachId attach)
    {
        markerChat.attachIdToSelect = attach;
    }

    /// <summary>
    /// Resolves the Markers2 singleton on first use and caches it in _markers2.
    /// </summary>
    private Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
                _markers2 = Singleton<Markers2>.Instance;
            return _markers2;
        }
    }
 
    /// <summary>
    /// Must run before Consume or Fill is used, because the hotkey queue is created at its end. The
    /// button handlers registered through SetHandlerAndCall apply the current value immediately and
    /// then follow every change.
    /// </summary>
    public void Init()
    {
        // Not stored in a field; the OnChanged handlers it adds to these three properties hold the
        // only references to it.
        new CollapseExpandButtonStateChanger(panelsToolbar.CollapseExpandButton,
            chatPanelVisible, IsInfoVisible, IsFiltersVisible);

        issueFilteringHost
            .ConnectCustomClashFilter(customClashFilter);

        markersList.Init(issueFilteringHost);
        markerFilters.Init(issueFilteringHost);
        // The filter button shows whether the host currently has filter changes.
        issueFilteringHost.OnFiltersChanged += () =>
        {
            panelsToolbar.FilterButtonVisual.Refresh(issueFilteringHost.HasChanges());
        };
        markerChat.Init(chatIsVisibleOnScreen);
        markerChat.SetChatType(MarkersHelper.eGoBackToChatModes.IssueTracker);
        chatIsVisibleOnScreen.SetSecond(chatPanelVisible);

        Singleton<Markers2>.Instance.OnMarkersClosedWhenProjectClosed += HandleMarkersClosedWhenProjectClosed;
        markers2.OnMarkersLoaded += Markers2_OnMarkersLoaded;
        // A marker the user just created is selected and the info panel is opened if hidden; the
        // chat is not opened.
        markers2.OnMarkerCreatedByUser += m => OpenMarkersAndPanels(m, false, true);
        MarkersHelper.OnMarkerClicked += Markers2_OnMarkerClicked;
        MarkersHelper.OnMarkerDoubleClickedInGUI += HandleMarkerDoubleClickedInGUI;
        MarkersHelper.OnMarkerClashGroupIconClickedInGUI += Markers2_OnMarkerClashGroupIconClickedInGUI;
        markers2.OnMarkersDeleted += OnMarkersDeleted;
        markers2.OnMarkersAdded += HandleMarkersAdded;
        markers2.OnMarkersChanged += HandleMarkersChanged;
        markers2.OnCommentsReaded += HandleCommentsReaded;
        markers2.OnMarkersSynced += HandleMarkersSynced;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
        markerChat.OnCommentClicked += c => OnCommentClicked(c);
        markerChat.OnMarkupsImageCommentClicked += c => OnMarkupsImageCommentClicked(c);
        markerChat.OnAttachClicked += MarkerChat_OnAttachImageClicked;
        markerChat.OnCdeAttachClicked += MarkerChat_OnCdeAttachClicked;
        markersList.OnDeleteDone += HideDeleteView;
        markersList.OnMetatagDone += HideMetatagView;
        markersList.OnSelectObjectsDone += HideSelectObjectsView;
        markersList.OnGenerateQrCodesDone += HideGenerateQrCodesView;
        markersList.OnMultiSelectStartEdit += HandleStartedMultiSelect;
        markersList.OnMultiSelectCancel += HideMultiSelectView;
        markersList.OnStateChanged += HandleListStateChanged;
        markersList.OnMultiSelectedMarkersChanged += () => RefreshInfoPanel();
        markerInfo.OnTogglingSingleEditGUI += OnSingleInfoEditToggle;
        markerInfo.OnAppliedMultiEdit += HandleAppliedMultiEdit;
        markerInfo.OnCanceledMultiEdit += HandleCanceledMultiEdit;
        markerInfo.OnIssueLocationClick += HandleIssueLocationClick;
        markerInfo.OnGridsClick += HandleGridsClick;
        markersList.ConnectClashFilerRequest(customClashFilter);
        markerFilters.OnSecondPanelNeedChanged += MarkerFilters_SecondPanelNeedChanged;

        // Edits in the search box are pushed to the host. Search changes coming from the host are
        // written back through ValueSilent instead of Value.
        filterInput.OnFilterValueChanged += () =>
        {
            issueFilteringHost.SetCustomSearchFilter(filterInput.Value, true);
        };

        issueFilteringHost.OnSearchFilterChanged += value => filterInput.ValueSilent = value;

        panelsToolbar.FiltersButton.OnClick.AddListener(HandleFlitersClicked);
        panelsToolbar.ChatButton.OnClick.AddListener(HandleChatClicked);
        panelsToolbar.InfoButton.OnClick.AddListener(HandleInfoClicked);
        
        chatPanelVisible.SetHandlerAndCall(value => panelsToolbar.ChatButton.SetState(value));
        IsFiltersVisible.SetHandlerAndCall(value => panelsToolbar.FiltersButton.SetState(value));
        IsInfoVisible.SetHandlerAndCall(value => panelsToolbar.InfoButton.SetState(value));

        panelsToolbar.CollapseExpandButton.OnClick.AddListener(ToggleMarkersClicked);

        vrInput = VRManagerShared.Instance.Controllers;
        RuntimeProperties.Instance.IsProcoreRfiIntegrationActive.OnChanged +=
            HandleProcoreIntegrationActiveChanged;
        RuntimeProperties.Instance.CanOperateWithIntegrations.OnChanged += 
            c => RefreshInfoPanel();
        CustomStatusHelper.IssueTypeEnabled.OnChanged += HandleIssueTypeEnabledChanged;
        api.OnWorkflowSynced += HandleWorkflowSynced;
        InitHotkeys();
    }

    /// <summary>
    /// After the project closes the list is rebuilt so it stops showing the previous project's
    /// markers.
    /// </summary>
    private void HandleMarkersClosedWhenProjectClosed()
    {
        markersList.RebuildList();
        //clear data in list (no data loaded on cde so)
    }

    /// <summary>
    /// This consumer always reports itself active; all hotkey handling is delegated to the queue
    /// built in InitHotkeys.
    /// </summary>
    bool IToggleConsumer.IsActive => true;
    private ConsumersQueueAll queue;
    
    /// <summary>
    /// The queue receives input for the info panel, chat and list in registration order, followed
    /// by the common Tab trigger.
    /// </summary>
    private void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Markers", true);
        queue.Register(markerInfo);
        queue.Register(markerChat);
        queue.Register(markersList);
        queue.Register(GenerateCommonConsumer());
    }

    /// <summary>
    /// Binds the Tab key to the collapse/expand button's hotkey area, with a tooltip when the
    /// helper can make one.
    /// </summary>
    private IToggleConsumer GenerateCommonConsumer()
    {
        var triggers = new List<TriggerData>
        {
            UIHelperShared.TryGenerateWithTooltip(panelsToolbar.CollapseExpandButton.GetAreaForHotKey(), new HotKeyConfig(KeyCode.Tab)),
        };
        return new TriggersContainer("Common", triggers);
    }
    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }
    
    /// <summary>
    /// After markers load, the list is rebuilt and both side panels are refreshed even if hidden,
    /// so they hold current content when opened later.
    /// </summary>
    private void Markers2_OnMarkersLoaded()
    {
        markersList.RebuildList();
        RefreshInfoPanel(true);
        RefreshChatPanel(true);
    }

    /// <summary>
    /// Acts only when the filters panel's wish for a second panel differs from the current flag. It
    /// then sets the flag, runs the space check as the FILTERS_2 source and reports the new panel
    /// count.
    /// </summary>
    private void MarkerFilters_SecondPanelNeedChanged()
    {
        var value = IsFilterRightPanelVisible.Value;
        if (markerFilters.NeedSecondPanelOpened != value)
        {
            IsFilterRightPanelVisible.Value = markerFilters.NeedSecondPanelOpened;
            RefreshPanelsVisibility(ePanel.FILTERS_2, markerFilters.NeedSecondPanelOpened);
            FirePanelsChanged();
        }
    }

    /// <summary>
    /// A click in the scene keeps the list's current clash mode if the issue is already selected. A
    /// click elsewhere passes the clash mode and clash id carried by the click.
    /// </summary>
    private void Markers2_OnMarkerClicked(IssueClick clickData)
    {
        if (clickData.inScene)
        {
            markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(clickData.issue);
        }
        else
        {
            markersList.SelectMarker(clickData.issue, clickData.InClashMode, clickData.clashId);
        }
    }

    /// <summary>
    /// The list and the filtering host are both switched, so the list view and the filters stay in
    /// the same clash mode.
    /// </summary>
    private void Markers2_OnMarkerClashGroupIconClickedInGUI(MarkerComponent comp, bool openClashMode)
    {
        markersList.ToggleClashMode(comp, openClashMode);
        issueFilteringHost.ToggleClashMode(openClashMode);
    }

    private MarkerComponent selectedIssue => markersList.selectedIssue;

    public string GetFiltersString() => MarkersHelperShared.GetNoMatchesFilterCaption(!string.IsNullOrEmpty(filterInput.Value));

    /// <summary>
    /// Selects the marker, then opens at most one panel. Chat is checked first, so if both flags
    /// are set an error is logged and only the chat opens. Example: openChat false and openInfo
    /// true with info hidden runs ToggleInfo.
    /// </summary>
    public void OpenMarkersAndPanels(MarkerComponent comp, bool openChat, bool openInfo = false)
    {
        markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(comp);
        if (openChat && openInfo)
        {
            Debug.LogError("animation wont work");
        }

        if (openChat && !chatPanelVisible.Value)
        {
            ToggleChat();
        }
        else if (openInfo && !IsInfoVisible.Value)
        {
            ToggleInfo();
        }
    }

    /// <summary>
    /// A hidden chat is opened by ToggleChat, which fills the input while refreshing. An already
    /// visible chat only gets the input data, and only if some was given.
    /// </summary>
    public void OpenChatPanel(ChatData? inputData = null)
    {
        if (!chatPanelVisible.Value)
        {
            ToggleChat(inputData);
        }
        else if (inputData.HasValue)
        {
            markerChat.FillInputData(inputData.Value);
        }
    }

    /// <summary>
    /// The order matters: the list enters multi-select mode first, then the issues are selected,
    /// then HandleStartedMultiSelect blocks the list and unblocks info, and finally info shows the
    /// multiple-issue view. ShowMultiSelectView returns early in clash group mode or if
    /// multi-select is already on.
    /// </summary>
    public void OpenInfoPanelInMultiselectionMode(MultiEditIssuesOpenData openData)
    {
        ShowMultiSelectView();
        markersList.SelectMarkersForMultiEdit(openData.SelectedIssues);
        HandleStartedMultiSelect();
        markerInfo.OpenWithMultipleView(openData);
    }

    public void ClearFilterInput()
    {
        filterInput.Value = null;
    }

    /// <summary>
    /// The list is told the marker changed, with no position change for all issues, before the new
    /// comments are handed to the chat.
    /// </summary>
    public void HandleCurrentMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> comments)
    {
        markersList.HandleMarkersChanged(new List<IssueChange> { new IssueChange(marker) }, false);
        markerChat.HandleCurrentMarkerCommentsAdded(marker, comments);
    }

    public void HandleMarkerCommentsAdded(MarkerComponent marker)
    {
        markersList.HandleMarkersChanged(new List<IssueChange> { new IssueChange(marker) }, false);
    }

    /// <summary>
    /// Resets the screen: the filters panel is told it closed, any edit panel in info is closed,
    /// any list mode is left, and the panels toolbar is shown again.
    /// </summary>
    public void Clean()
    {
        markerFilters.HandleThisPanelClosed();
        markerInfo.ForceCloseAnyEditPanel();
        HideCurrentModeView();

        panelsToolbar.gameObject.SetActive(true);
    }

    /// <summary>
    /// Calls the Hide method that matches the list's current mode. NORMAL needs nothing, and any
    /// state without a case only logs an error.
    /// </summary>
    private void HideCurrentModeView()
    {
        switch (markersList.currentMode)
        {
            case MarkerElement6.State.EXPORT:
                HideExportView();
                break;
            case MarkerElement6.State.DELETE:
                HideDeleteView();
                break;
            case MarkerElement6.State.MULTI_EDIT:
                HideMultiSelectView();
                break;
            case MarkerElement6.State.METATAG:
                HideMetatagView();
                break;
            case MarkerElement6.State.SELECT_OBJECTS:
                HideSelectObjectsView();
                break;
            case MarkerElement6.State.GENERATE_QR_CODES:
                HideGenerateQrCodesView();
                break;
            case MarkerElement6.State.NORMAL:
                break;
            default: 
                Debug.LogError($"You need to implement hiding for {markersList.currentMode}");
                break;
        }
    }

    /// <summary>
    /// Side panels are refreshed only when the selection changed. Every change is still forwarded
    /// to OnListStateChanged listeners.
    /// </summary>
    private void HandleListStateChanged(ChangeData change)
    {
        if (change.SelectedChanged)
        {
            RefreshVisiblePanels();
        }
        OnListStateChanged?.Invoke(change);
    }

    /// <summary>
    /// Re-sorting is skipped while the screen or list is hidden. The selected issue's comments are
    /// synced after every sync regardless.
    /// </summary>
    private void HandleMarkersSynced()
    {
        if (Singleton<IssueTrackerScreen>.Instance.Visible &&
            markersList.isVisible()) //filters may have changed - so list too and needs re-build
        {
            //offset, checkboxes, handles etc will be applied in rebuild
            markersList.SortMarkers(true);
        }

        if (selectedIssue != null)
        {
            markers2.SyncComments(selectedIssue.data, null);
        }
    }

    private void RefreshVisiblePanels()
    {
        RefreshChatPanel();
        RefreshInfoPanel();
    }
    
    private void HandleMarkerDoubleClickedInGUI(MarkerComponent comp)
    {
        if (!chatPanelVisible.Value)
            ToggleChat();
    }

    /// <summary>
    /// New markers are only added to the list here; selection and panels stay as they are.
    /// </summary>
    private void HandleMarkersAdded(List<MarkerComponent> comps)
    {
        markersList.AddNewMarkers(comps);
    }

    /// <summary>
    /// The list always gets the changes. If one of them is for the selected issue, found by GUID,
    /// info is refreshed only when its field flags include WORKFLOW_COUNT, and
    /// OnSelectedMarkerPropsChanged is raised with those flags either way.
    /// </summary>
    private void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
    {
        markersList.HandleMarkersChanged(changes, allIssuesPositionChanged);

        if (selectedIssue != null)
        {
            var curIssueGuid = selectedIssue.data.GUID;
            var changerOfCurIssue = changes.Find(ch => ch.issue.data.GUID == curIssueGuid);
            if (changerOfCurIssue != null)
            {
                // Bit test on the flags value cast to long. Example: a change carrying
                // WORKFLOW_COUNT together with other fields is non-zero and triggers the refresh.
                if (((long)changerOfCurIssue.fields & (long)vim.Marker.Field.WORKFLOW_COUNT) != 0)
                {
                    RefreshInfoPanel();
                }
                OnSelectedMarkerPropsChanged?.Invoke(changerOfCurIssue.issue, changerOfCurIssue.fields);
            }
        }
    }

    /// <summary>
    /// If the selected issue is among the deleted markers, the next marker is selected while the
    /// deleted ones are still in the list, and only then are they removed.
    /// </summary>
    private void OnMarkersDeleted(List<MarkerComponent> comps)
    {
        if (selectedIssue != null)
        {
            var guid = selectedIssue.data.GUID;
            if (comps.Exists(m => m.data.GUID == guid))
            {
                //set selected-next and preserve clash filter opened
                markersList.SelectNextMarker(comps);
            }
        }

        markersList.DeleteMarkers(comps);
    }

    /// <summary>
    /// A new project clears the search text and re-enables the toolbar operations, which any list
    /// mode may have disabled.
    /// </summary>
    private void HandleLoadedProjectChanged(ralveto.Project obj)
    {
        filterInput.Value = null;
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
        }
    }

    private void HandleCommentsReaded(MarkerComponent comp)
    {
        markersList.HandleCommentsReaded(comp);
    }

    private void MarkerChat_OnAttachImageClicked(MarkerAttach clickData)
    {
        GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, MarkersHelper.eGoBackToChatModes.IssueTracker));
    }
    private void MarkerChat_OnCdeAttachClicked(GUIMarkerChatCdeAttachClick clickData)
    {
        GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, MarkersHelper.eGoBackToChatModes.IssueTracker));
    }

    /// <summary>
    /// When single-issue editing starts, any list mode other than NORMAL or MULTI_EDIT is left. The
    /// list, filters and chat are then blocked while editing and unblocked when it ends; info
    /// itself is not blocked.
    /// </summary>
    private void OnSingleInfoEditToggle(bool editEnabled)
    {
        if (editEnabled)
        {
            if (markersList.currentMode != MarkerElement6.State.NORMAL &&
                markersList.currentMode != MarkerElement6.State.MULTI_EDIT)
            {
                markersList.HideCurrentMode();
            }
        }

        markersList.ToggleBlock(editEnabled);
        markerFilters.ToggleBlock(editEnabled);
        markerChat.ToggleBlock(editEnabled);
    }
    
    /// <summary>
    /// Opens a multi-file dialog and imports each chosen file by extension. Example:
    /// "Issues.BCFZIP" gives "bcfzip", which is treated as BCF.
    /// </summary>
    private void OnImportClicked()
    {
        Action<string[]> do_act = (paths) =>
        {
            foreach (var path in paths)
            {
                string extension = path.GetFileExtensionNoDot().ToLower();
                var isBCF = extension == "bcfzip" || extension == "bcf";
                if (isBCF)
                {
                    // A BCF import needs the 3D scene. When the project has one that is not loaded
                    // yet, the user is asked first, and on yes the import starts only after
                    // loading reaches Loaded. On no nothing is imported.
                    if (LoadedProject.HasScene() &&
                        SceneLoader.State == SceneLoader.StateEnum.NotLoaded) // no scene - but need one for BCF import
                    {
                        Action<bool> onUserChoice = yes =>
                        {
                            if (yes)
                            {
                                Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
                                {
                                    if (state == SceneLoader.StateEnum.Loaded)
                                        LaunchBCFImport(path);
                                });
                            }
                        };
                        Scene3DHelper.ShowBCFActionRequires3D(UserText.BCFImport, onUserChoice);
                    }
                    else
                    {
                        LaunchBCFImport(path);
                    }
                }
                else
                {
                    LaunchRegularImport(path);
                }

                // Recorded for each path right after it is dispatched, including BCF paths still
                // waiting for the user's answer or for the scene load.
                Statistics.AddStat(StatActionType.IssueImport, "type", isBCF ? "BCF" : "Vimmrk");
            }
        };
        Action<bool, string[]> after_select_multiple = (chosen, paths) =>
        {
            if (chosen)
                do_act(paths);
        };

        // Keys are the dialog captions and values are semicolon-separated patterns; the first
        // entry combines all accepted types.
        Dictionary<string, string> exts = new Dictionary<string, string>();
        exts.Add("All (*.vimmrk, *.bcf, *.bcfzip)", "*.vimmrk;*.bcf;*.bcfzip");
        exts.Add("Evvirel (*.vimmrk)", "*.vimmrk");
        exts.Add($"BCF (*.bcf, *.bcfzip)", $"*.bcf;*.bcfzip");
        NativeDialogs.OpenSelectFileDialog(after_select_multiple, exts, true);
    }

    private static void LaunchRegularImport(string path)
    {
        var issuesImporter = new JSONMessages.IssuesImporters.IssuesImporterRegular();
        issuesImporter.Import(path);
    }

    private static void LaunchBCFImport(string path)
    {
        var issuesImporter = new JSONMessages.IssuesImporters.IssuesImporterBCF();
        issuesImporter.Import(path);
    }

    /// <summary>
    /// With more than two visible panels counting the list, every open side panel is closed through
    /// its toggle; closing filters also hides the second filter panel. Otherwise ShowAll opens
    /// them. Example: list plus info is 2, so panels expand; list, info and chat is 3, so they
    /// collapse.
    /// </summary>
    private void ToggleMarkersClicked()
    {
        if (VisiblePanelsCount() > 2)
        {
            if (chatPanelVisible.Value)
            {
                ToggleChat();
            }

            if (IsFiltersVisible.Value)
            {
                ToggleFilters();
            }

            if (IsInfoVisible.Value)
            {
                ToggleInfo();
            }
        }
        else
        {
            var chatEnabled = IsChatVisible.Value;
            var infoEnabled = IsInfoVisible.Value;
            ShowAll();
            // ShowAll sets the flags directly without going through the toggles, so a panel that
            // just became visible is refreshed here.
            if (!chatEnabled && IsChatVisible.Value)
                RefreshChatPanel();
            if (!infoEnabled && IsInfoVisible.Value)
                RefreshInfoPanel();
        }

        FirePanelsChanged();
    }

    /// <summary>
    /// Without a second filter panel, info, chat and filters are opened. With one, all five panels
    /// fit only from width 1280, which is 5 × 256; narrower screens collapse the second panel first
    /// and open the other three.
    /// </summary>
    private void ShowAll()
    {
        if (!markerFilters.NeedSecondPanelOpened)
        {
            IsInfoVisible.Value = true;
            chatPanelVisible.Value = true;
            IsFiltersVisible.Value = true;
            return;
        }

        if (UnityHelpersShared.ui3ScreenWidth >= 1280)
        {
            IsInfoVisible.Value = true;
            IsFiltersVisible.Value = true;
            IsFilterRightPanelVisible.Value = true;
            chatPanelVisible.Value = true;
        }
        else
        {
            markerFilters.CollapseCustomFilterSecondPanel();
            IsInfoVisible.Value = true;
            chatPanelVisible.Value = true;
            IsFiltersVisible.Value = true;
        }
    }

    /// <summary>
    /// Typical Show pattern: skip when not allowed or already in the mode, close info edit panels,
    /// hide the panels toolbar, leave the list's current mode, disable the toolbar operations while
    /// marking this mode, enter the mode, and block the other panels. Here the info panel is also
    /// opened if its button is off, or refreshed otherwise.
    /// </summary>
    private void ShowMultiSelectView()
    {
        if (markersList.isClashGroupMode)
            return;
        if (markersList.IsInMultiSelectMode())
        {
            return;
        }
        markerInfo.ForceCloseAnyEditPanel();
        panelsToolbar.gameObject.SetActive(false);
        markersList.HideCurrentMode();
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(false);
            currentToolbar.ToggleMultiselect(true);
        }
        markersList.ShowMultiSelectView();
        if (panelsToolbar.InfoButton.IsOn.Value)
        {
            RefreshInfoPanel();
        }
        else
        {
            ToggleInfo();
        }
        ToggleBlockNoList(true);
    }

    /// <summary>
    /// Reverses ShowMultiSelectView. The list is unblocked explicitly because
    /// HandleStartedMultiSelect may have blocked it, and info is refreshed to leave the
    /// multiple-issue view.
    /// </summary>
    private void HideMultiSelectView()
    {
        if (!markersList.IsInMultiSelectMode())
        {
            return;
        }

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.ToggleMultiselect(false);
        }
        ToggleBlockNoList(false);
        markersList.ToggleBlock(false);
        markersList.HideCurrentMode();
        panelsToolbar.gameObject.SetActive(true);
        RefreshInfoPanel();
    }

    /// <summary>
    /// Once editing of the multi-selection starts, info becomes editable while the list and its
    /// multi-select bar are locked.
    /// </summary>
    private void HandleStartedMultiSelect()
    {
        markerInfo.ToggleBlock(false);
        markersList.ToggleBlock(true);
        markersList.ToggleMultiSelectBar(false);
    }

    /// <summary>
    /// Returns to choosing issues: info is blocked again and its multi-edit data cleared, and the
    /// list and its bar come back.
    /// </summary>
    private void HandleCanceledMultiEdit()
    {
        markerInfo.ToggleBlock(true);
        markerInfo.ClearMultieditData();
        markersList.ToggleBlock(false);
        markersList.ToggleMultiSelectBar(true);
    }

    private void HandleAppliedMultiEdit()
    {
        HideMultiSelectView();
    }
    private void HandleIssueLocationClick(IssueLocationPropType type, string value)
    {
        issueFilteringHost.SetFilterByIssueLocation(type, value);
    }
    
    private void HandleGridsClick(string gridX, string gridY)
    {
        issueFilteringHost.SetFilterByGrids(gridX, gridY);
    }
    
    /// <summary>
    /// Needs a 3D scene, shows an information popup otherwise, and also stops when the warning
    /// helper returns true or the list is in clash group mode.
    /// </summary>
    private void ShowMetatagView()
    {
        if (!LoadedProject.HasScene())
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.MetatagIssuesOnlyOn3d);
            return;
        }
        
        if (HelperV5.TryShowNoEvvirelPlusWarning(UserText.IssueLocationTagging_NoEvvirelPlusCaption))
            return;
        
        if (markersList.isClashGroupMode)
            return;
        if (markersList.IsInMetatagMode())
        {
            return;
        }
        markerInfo.ForceCloseAnyEditPanel();
        panelsToolbar.gameObject.SetActive(false);
        markersList.HideCurrentMode();
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(false);
            currentToolbar.ToggleMetatag(true);
        }

        markersList.ShowMetatagView();
        ToggleBlockNoList(true);
    }

    private void HideMetatagView()
    {
        if (!markersList.IsInMetatagMode())
        {
            return;
        }

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.ToggleMetatag(false);
        }
        ToggleBlockNoList(false);
        markersList.HideCurrentMode();
        panelsToolbar.gameObject.SetActive(true);
    }
    
    /// <summary>
    /// Same Show pattern, guarded by the mode check and the warning helper.
    /// </summary>
    private void ShowSelectObjectsView()
    {
        if (markersList.IsInSelectObjectsMode())
        {
            return;
        }
        
        if (HelperV5.TryShowNoEvvirelPlusWarning(UserText.SomeFeature_NoEvvirelPlusCaption))
            return;
        
        markerInfo.ForceCloseAnyEditPanel();
        panelsToolbar.gameObject.SetActive(false);
        markersList.HideCurrentMode();
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(false);
            currentToolbar.ToggleSelectObjects(true);
        }

        markersList.ShowSelectObjectsView();
        ToggleBlockNoList(true);
    }

    private void HideSelectObjectsView()
    {
        if (!markersList.IsInSelectObjectsMode())
        {
            return;
        }

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.ToggleSelectObjects(false);
        }
        ToggleBlockNoList(false);
        markersList.HideCurrentMode();
        panelsToolbar.gameObject.SetActive(true);
    }

    private void ShowGenerateQrCodesView()
    {
        if (markersList.IsInGenerateQrCodesMode())
        {
            return;
        }
        markerInfo.ForceCloseAnyEditPanel();
        panelsToolbar.gameObject.SetActive(false);
        markersList.HideCurrentMode();
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(false);
            currentToolbar.ToggleGenerateQrCodes(true);
        }

        markersList.ShowGenerateQrCodesView();
        ToggleBlockNoList(true);
    }

    private void HideGenerateQrCodesView()
    {
        if (!markersList.IsInGenerateQrCodesMode())
        {
            return;
        }

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.ToggleGenerateQrCodes(false);
        }
        ToggleBlockNoList(false);
        markersList.HideCurrentMode();
        panelsToolbar.gameObject.SetActive(true);
    }

    private void OnUpdateBCFClicked()
    {
        ShowExportView(isUpdateBCF: true);
    }

    private void OnExportClicked()
    {
        ShowExportView(isUpdateBCF: false);
    }

    /// <summary>
    /// Export and update-BCF share the list's export mode; the toolbar marks exactly one of them.
    /// Both OnExportDone handlers are removed before one is added, so reopening the view never
    /// leaves more than one handler subscribed.
    /// </summary>
    private void ShowExportView(bool isUpdateBCF)
    {
        if (markersList.isClashGroupMode)
            return;
        if (!markersList.IsInExportMode())
        {
            markerInfo.ForceCloseAnyEditPanel();
            panelsToolbar.gameObject.SetActive(false);
            markersList.HideCurrentMode();
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.ToggleUpdateBFF(isUpdateBCF);
                currentToolbar.ToggleExport(!isUpdateBCF);
            }
            markersList.OnExportDone -= HandleStandardExport;
            markersList.OnExportDone -= HandleBCFExport;
            if (isUpdateBCF)
                markersList.OnExportDone += HandleBCFExport;
            else
                markersList.OnExportDone += HandleStandardExport;
            markersList.ShowExportView();
            ToggleBlockNoList(true);
        }
    }

    /// <summary>
    /// Reverses ShowExportView and clears both toolbar marks, since either one may have been set.
    /// </summary>
    private void HideExportView()
    {
        if (!markersList.IsInExportMode())
        {
            return;
        }

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.ToggleUpdateBFF(false);
            currentToolbar.ToggleExport(false);
        }
        ToggleBlockNoList(false);
        markersList.HideCurrentMode();
        panelsToolbar.gameObject.SetActive(true);
    }

    /// <summary>
    /// The selection is read and the view closed first. With nothing selected no dialog opens;
    /// otherwise a single-file save dialog limited to .bcf is shown and the first chosen path is
    /// used.
    /// </summary>
    private void HandleBCFExport()
    {
        var selected = GetSelectedMarkersAndCloseExportView();
        if (selected.Any())
        {
            Action<bool, string[]> on_select = (chosen, paths) =>
            {
                OnExportFileChosen(chosen, chosen ? paths[0] : null, selected, isBCF: true);
            };
            Dictionary<string, string> exts = new Dictionary<string, string>();
            exts.Add($"BCF (*.bcf)", $"*.bcf");
            NativeDialogs.OpenSelectFileDialog(on_select, exts, false);
        }
    }

    /// <summary>
    /// Nothing is exported when the dialog was cancelled; the path is only meaningful when chosen
    /// is true.
    /// </summary>
    private static void OnExportFileChosen(bool chosen, string path, List<Marker> selected, bool isBCF)
    {
        if (chosen)
        {
            IssuesExporter.Export(path, selected, isBCF).HandleExceptions();
        }
    }

    private void HandleStandardExport()
    {
        var selected = GetSelectedMarkersAndCloseExportView();
        IssuesExporter.StandardExport(selected, false);
    }

    /// <summary>
    /// The selected markers' data is captured into a new list before HideExportView takes the list
    /// out of export mode.
    /// </summary>
    private List<Marker> GetSelectedMarkersAndCloseExportView()
    {
        var selected = markersList.GetSelected()
            .ConvertAll(m => (m.markerComponent.data));
        HideExportView();
        return selected;
    }

    /// <summary>
    /// Panel input from the gamepad and VR controllers is handled only while the issue tracker
    /// screen is visible.
    /// </summary>
    private void Update()
    {
        if (!Singleton<IssueTrackerScreen>.Instance.Visible)
            return;

        TogglePanelsWithXboxUpdate();
        TogglePanelsWithXRControllersUpdate();
    }

    /// <summary>
    /// Runs only when a VR input exists and its right pad is used for GUI scrolling: right closes
    /// one panel and left opens one.
    /// </summary>
    private void TogglePanelsWithXRControllersUpdate()
    {
        if (vrInput != null && vrInput.UseRightPadForGuiScroll)
        {
            if (vrInput.IsRightPadRight_Down())
            {
                ShowLessIssueInfo();
            }
            else if (vrInput.IsRightPadLeft_Down())
            {
                ShowMoreIssueInfo();
            }
        }
    }

    /// <summary>
    /// Remembers whether the D-pad axis was pressed on the previous frame so that a held press acts
    /// once.
    /// </summary>
    private bool wasDpadX = false;
    /// <summary>
    /// Edge-triggered D-pad handling: the axis is ignored while IsSpinningBugPresent is set. Values
    /// under 0.01 in magnitude count as released and reset wasDpadX. Only the first pressed frame
    /// acts, left opening and right closing. Example: holding left at -1 for 30 frames calls
    /// ShowMoreIssueInfo once.
    /// </summary>
    private void TogglePanelsWithXboxUpdate()
    {
        var horizontal = 0f;
        if (!InputSpaceWare.IsSpinningBugPresent)
            horizontal = Input.GetAxis("360DpadX");

        if (Mathf.Abs(horizontal) < 0.01)
        {
            wasDpadX = false;
            return;
        }

        if (!wasDpadX)
        {
            if (horizontal < 0)
            {
                ShowMoreIssueInfo();
            }
            else
            {
                ShowLessIssueInfo();
            }
        }

        wasDpadX = true;
    }

    /// <summary>
    /// Opens the first hidden panel in the order info, chat, filters, one per call. Example: only
    /// info open, so chat opens.
    /// </summary>
    private void ShowMoreIssueInfo()
    {
        bool isAllPanelsOpened() => IsFiltersVisible.Value && IsChatVisible.Value && IsInfoVisible.Value;
        if (!isAllPanelsOpened())
        {
            if (!IsInfoVisible.Value)
            {
                ToggleInfo();
            }
            else if (!IsChatVisible.Value)
            {
                ToggleChat();
            }
            else if (!IsFiltersVisible.Value)
            {
                ToggleFilters();
            }
        }
    }

    /// <summary>
    /// Closes in the reverse order, filters, chat, info, one per call.
    /// </summary>
    private void ShowLessIssueInfo()
    {
        if (IsFiltersVisible.Value)
        {
            ToggleFilters();
        }
        else if (IsChatVisible.Value)
        {
            ToggleChat();
        }
        else if (IsInfoVisible.Value)
        {
            ToggleInfo();
        }
    }

    private void ShowDeleteView()
    {
        if (markersList.isClashGroupMode)
            return;
        if (!markersList.IsInDeleteMode())
        {
            markerInfo.ForceCloseAnyEditPanel();
            panelsToolbar.gameObject.SetActive(false);
            markersList.HideCurrentMode();
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.ToggleDelete(true);
            }
            markersList.ShowDeleteView();
            ToggleBlockNoList(true);
        }
    }

    private void HideDeleteView()
    {
        if (markersList.IsInDeleteMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.ToggleDelete(false);
            }
            ToggleBlockNoList(false);
            markersList.HideCurrentMode();
            panelsToolbar.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Blocks or unblocks every panel except the list, which stays usable in the list modes.
    /// </summary>
    private void ToggleBlockNoList(bool block)
    {
        markerFilters.ToggleBlock(block);
        markerInfo.ToggleBlock(block);
        markerChat.ToggleBlock(block);
    }

    private void HandleFlitersClicked()
    {
        ToggleFilters();
    }

    /// <summary>
    /// Closing filters tells the panel it closed and hides the second filter panel with it. Opening
    /// filters restores the second panel only if the filters panel still needs it.
    /// </summary>
    private void ToggleFilters()
    {
        IsFiltersVisible.Value = !IsFiltersVisible.Value;
        if (!IsFiltersVisible.Value)
        {
            markerFilters.HandleThisPanelClosed();
            IsFilterRightPanelVisible.Value = false;
        }
        else
            IsFilterRightPanelVisible.Value = markerFilters.NeedSecondPanelOpened;

        RefreshPanelsVisibility(ePanel.FILTERS, IsFiltersVisible.Value);
        FirePanelsChanged();
    }

    private void HandleChatClicked()
    {
        ToggleChat();
    }

    /// <summary>
    /// The flag is flipped before the refresh, so RefreshChatPanel sees the new visibility. Input
    /// data forces a refresh even while closing.
    /// </summary>
    private void ToggleChat(ChatData? inputData = null)
    {
        chatPanelVisible.Value = !chatPanelVisible.Value;
        RefreshChatPanel(inputData.HasValue, inputData);
        RefreshPanelsVisibility(ePanel.CHAT, chatPanelVisible.Value);
        FirePanelsChanged();
    }

    /// <summary>
    /// Runs only when a panel has just opened and the panels no longer fit. Opening either filters
    /// panel closes the chat; opening anything else collapses the second filter panel. Example:
    /// width 1024 with list, filters, second panel and info open is 4 × 256 = 1024 and fits;
    /// opening chat makes 1280 and collapses the second panel.
    /// </summary>
    private void RefreshPanelsVisibility(ePanel source, bool isVisible)
    {
        if (isVisible && !AllPanelsHasSpaceOnScreen())
        {
            if (source == ePanel.FILTERS || source == ePanel.FILTERS_2)
            {
                if (IsChatVisible.Value)
                {
                    ToggleChat(); //close chat
                }
            }
            else
            {
                markerFilters.CollapseCustomFilterSecondPanel();
            }
        }
    }

    private bool AllPanelsHasSpaceOnScreen()
    {
        return (VisiblePanelsCount() * ExpectedPanelWidth <= UnityHelpersShared.ui3ScreenWidth);
    }
    
    private void HandleInfoClicked()
    {
        ToggleInfo();
    }

    /// <summary>
    /// Info is refreshed even when being closed, and the count is reported before the space check.
    /// </summary>
    private void ToggleInfo()
    {
        IsInfoVisible.Value = !IsInfoVisible.Value;
        RefreshInfoPanel(true);
        FirePanelsChanged();
        RefreshPanelsVisibility(ePanel.INFO, IsInfoVisible.Value);
    }

    /// <summary>
    /// Multi-select mode shows all selected list entries. Otherwise the selected issue with the
    /// list's clash id is shown, or the view is cleared with nulls when nothing is selected.
    /// </summary>
    private void RefreshInfoPanel(bool evenIfHidden = false)
    {
        if (IsInfoVisible.Value || evenIfHidden)
        {
            if (markersList.IsInMultiSelectMode())
            {
                markerInfo.RefreshMultipleView(markersList.GetSelected()
                    .ConvertAll(m => m.markerComponent));
            }
            else if (selectedIssue != null)
            {
                markerInfo.RefreshSingleView(selectedIssue, markersList.selectedClashId);
            }
            else
            {
                markerInfo.RefreshSingleView(null, null);
            }
        }
    }

    /// <summary>
    /// Input data is applied only when an issue is selected; with no selection the chat is cleared.
    /// </summary>
    private void RefreshChatPanel(bool evenIfHidden = false, ChatData? inputData = null)
    {
        if (chatPanelVisible.Value || evenIfHidden)
        {
            if (selectedIssue != null)
            {
                markerChat.Refresh(selectedIssue, markersList.selectedClashId);
                if (inputData.HasValue)
                {
                    markerChat.FillInputData(inputData.Value);
                }
            }
            else
            {
                markerChat.Clear();
            }
        }
    }

    private void HandleProcoreIntegrationActiveChanged(bool active)
    {
        RefreshInfoPanel();
    }
    
    private void HandleIssueTypeEnabledChanged(bool active)
    {
        RefreshInfoPanel();
    }
    
    private void HandleIsOnlyOneIssueTypeVisible(bool onlyOneVisible)
    {
        RefreshInfoPanel();
    }

    private void HandleWorkflowSynced()
    {
        RefreshInfoPanel();
    }

    /// <summary>
    /// Keeps the collapse/expand button state in sync with the given visibility properties by
    /// recounting on every change.
    /// </summary>
    private class CollapseExpandButtonStateChanger
    {
        private IGetEventedProperty<bool>[] props;
        private ToggleButton6 button;

        public CollapseExpandButtonStateChanger(ToggleButton6 button, params IGetEventedProperty<bool>[] props)
        {
            this.props = props;
            this.button = button;
            foreach (var prop in props)
            {
                prop.OnChanged += value => Refresh();
            }
            Refresh();
        }

        /// <summary>
        /// The button is on when more than one of the watched properties is true. Example: chat and
        /// info open gives 2, so on; only info gives 1, so off.
        /// </summary>
        private void Refresh()
        {
            var visibleCount = props.Count(p => p.Value);
            button.SetState(visibleCount > 1);
        }
    }
}
