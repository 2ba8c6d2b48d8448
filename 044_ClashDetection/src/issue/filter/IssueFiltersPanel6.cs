/*
 * Drives the issue filter side panel. It has a presets tab, a custom-filters tab with filter
 * headers and a sorting header, and a second panel for editing one filter or the sorting. Init
 * binds the panel to an IssueFilteringHost, builds the filter headers, filter editors, sorting
 * element and presets list, and hooks each control. Host and preset-list change notifications only
 * set a dirty flag; Update then applies the pending refresh by reading the host's change
 * accumulator and consuming it. User actions are turned into calls on the host, and imported
 * presets are merged through the preset API.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ViewerData.GUI_5.Common.DragNDrop;
using aux;

namespace issue.filter
{
  public class IssueFiltersPanel6 : MonoBehaviour
  {
    [SerializeField]
    private ToggleButton6 togglePresetsBtn;
    [SerializeField]
    private ToggleButton6 toggleCustomBtn;

    [SerializeField]
    private GameObject containerCustomFilters;
    [SerializeField]
    private GameObject containerPresets;

    [SerializeField]
    private Button SaveAsPresetBtn;
    [SerializeField]
    private Button ResetFiltersBtn;

    [SerializeField]
    private ToggleButton6 sortingHeader;


    [SerializeField]
    private sorting.IssueSortingPanel sortingElement;


    [SerializeField]
    private IssuePresetsListView6 presetsListView;

    [SerializeField]
    private BlockArea blockArea;
    [SerializeField]
    private BlockArea blockAreaRightPanel;
    [SerializeField]
    private FilterElementPrefabs filterElementPrefabs;
    [SerializeField]
    private FilterEditViews6 filterEditViews;
    [SerializeField]
    private CustomHeightListBuilder5 headersListBuilder;
    [SerializeField]
    private SimpleFilterViewImpl6 searchField;
    [SerializeField]
    private GestureSystem gestureSystem;

    /// <summary>
    /// Blocking overlay. Turning Interactable off disables the canvas group and enables the image,
    /// and turning it on does the reverse, so the image is visible exactly while input is blocked.
    /// </summary>
    [System.Serializable]
    class BlockArea
    {
      [SerializeField]
      private CanvasGroup canvasGroup;
      [SerializeField]
      private Image image;

      public bool Interactable
      {
        get { return canvasGroup.interactable; }
        set
        {
          canvasGroup.interactable = value;
          image.enabled = !value;
        }
      }
    }

    public event System.Action OnSecondPanelNeedChanged;
    private bool _needSecondPanelOpened;
    /// <summary>
    /// OnSecondPanelNeedChanged fires only when the value actually flips; assigning the same value
    /// again is silent.
    /// </summary>
    public bool NeedSecondPanelOpened
    {
      get { return _needSecondPanelOpened; }
      private set
      {
        if (_needSecondPanelOpened != value)
        {
          _needSecondPanelOpened = value;
          OnSecondPanelNeedChanged?.Invoke();
        }
      }
    }

    FilteringComponent filteringComponent;
    FilterHeadersList filterHeaderList;

    private IssueFilterPresetPresenter currentPresetPresenter;
    /// <summary>
    /// Collects filter changes from the host between refreshes. ApplyChanges reads it twice and
    /// then consumes it.
    /// </summary>
    private IssueFilteringHost.IChangeAccumulator filterChangeAccumulator;

    private IssueFilteringHost filteringHost;

    /// <summary>
    /// Blocks or unblocks the left panel, the right panel and the presets list together.
    /// </summary>
    public void ToggleBlock(bool blocked)
    {
      blockAreaRightPanel.Interactable = !blocked;
      blockArea.Interactable = !blocked;
      presetsListView.ToggleBlock(blocked);
    }

    public void Init(IssueFilteringHost filteringHost)
    {
      this.filteringHost = filteringHost;
      // Every host and preset-list notification only marks the panel dirty, so several changes in
      // one frame lead to a single refresh in Update.
      filteringHost.OnFiltersChanged += SetNeedRefresh;
      filteringHost.OnSortingChanged += SetNeedRefresh;

      filterChangeAccumulator = filteringHost.ConnectChangeAccumulatorHandler();

      filteringHost.presetsList.OnAdded += x => SetNeedRefresh();
      filteringHost.presetsList.OnChanged += x => SetNeedRefresh();
      filteringHost.presetsList.OnRemoved += x => SetNeedRefresh();
      filteringHost.presetsList.OnFullReload += SetNeedRefresh;

      // Filter headers, filter editors and the sorting element are all built here, before the
      // SetNeedRefresh call below, because the ApplyChanges run it triggers in Update uses each of
      // them.
      this.filterHeaderList = new FilterHeadersList(filteringHost);
      this.filterHeaderList.Init(headersListBuilder, filterElementPrefabs, searchField);
      this.filterHeaderList.OnFilterHeaderClick += HandleFilterHeaderClicked;


      var factory = new FilterFactoryFull();
      this.filteringComponent = new FilteringComponent(filteringHost, filterEditViews);
      factory.CreateFilters(filteringHost.coreReadonlyAccess, this.filteringComponent, filterElementPrefabs);
      sortingElement.Init();
      CreatePresets(filteringHost.presetsList);

      togglePresetsBtn.OnClick.AddListener(TogglePresetMode);
      toggleCustomBtn.OnClick.AddListener(ToggleFiltersMode);

      SaveAsPresetBtn.onClick.AddListener(SaveAsPresetBtn_OnClick);
      ResetFiltersBtn.onClick.AddListener(ResetFiltersBtn_OnClick);
      SetNeedRefresh();

      // Only the presets list's gesture handler is registered with the gesture system.
      gestureSystem.Refresh(new List<IGestureHandler>(){presetsListView.GestureHandler});
      gestureSystem.SetActive(true);
      sortingHeader.OnClick.AddListener(SortingHeader_OnClick);

      sortingElement.OnPrimaryAscendingClick += SortingElement_OnPrimaryAscendingClick;
      sortingElement.OnSecondaryAscendingClick += SortingElement_OnSecondaryAscendingClick;
      sortingElement.OnPrimarySortingTypeClick += SortingElement_OnPrimarySortingTypeClick;
      sortingElement.OnSecondarySortingTypeClick += SortingElement_OnSecondarySortingTypeClick;
      sortingElement.OnUnreadFirstToggleClick += SortingElement_OnUnreadFirstToggleClick;
      
      // Sorting is drawn from the host right away here; later changes reach it through
      // ApplyChanges. TogglePresetMode then opens the panel on the presets tab with the second
      // panel collapsed.
      sortingElement.Refresh(filteringHost.GetCurrentSortingAsPreset());
      TogglePresetMode();
    }

    /// <summary>
    /// Each sorting handler updates the host first, then marks the panel dirty and records a
    /// sorting statistic. The sorting element is therefore redrawn from the host's state on the
    /// next Update rather than from the clicked value.
    /// </summary>
    private void SortingElement_OnPrimaryAscendingClick(bool ascending)
    {
      filteringHost.SetPrimarySortingAscending(ascending);
      HandleSomeSortingOptionClicked();
    }

    private void SortingElement_OnSecondaryAscendingClick(bool ascending)
    {
      filteringHost.SetSecondarySortingAscending(ascending);
      HandleSomeSortingOptionClicked();
    }
    
    private void SortingElement_OnPrimarySortingTypeClick(sorting.SortingType sortingType)
    {
      filteringHost.SetPrimarySortingType(sortingType);
      HandleSomeSortingOptionClicked();
    }
    
    private void SortingElement_OnSecondarySortingTypeClick(sorting.SortingType sortingType)
    {
      filteringHost.SetSecondarySortingType(sortingType);
      HandleSomeSortingOptionClicked();
    }
    
    private void SortingElement_OnUnreadFirstToggleClick()
    {
      filteringHost.ToggleUnreadFirstSorting();
      HandleSomeSortingOptionClicked();
    }

    private void CreatePresets(IssuePresetListCore core)
    {
      presetsListView.Init(core);
      presetsListView.OnPresetClicked += HandlePresetClicked;
      presetsListView.OnPresetDragged += HandlePresetDragged;
      presetsListView.OnImportReady += HandleImportReady;
      presetsListView.OnFinishedRename += HandlePresetFinishedRename;
    }

    void HandlePresetClicked(IssueFilterPresetPresenter presetModel)
    {
      filteringHost.ApplyPreset(presetModel.core);
      Statistics.AddStat(StatActionType.IssuePresetApplied);
    }

    /// <summary>
    /// A drag both applies the dragged preset and moves it to toIndx in the preset list, and it is
    /// counted as an applied preset.
    /// </summary>
    void HandlePresetDragged(IssueFilterPresetPresenter presetModel, int toIndx)
    {
      filteringHost.ApplyPreset(presetModel.core);
      filteringHost.presetsList.MoveElementToIndex(presetModel.core, toIndx);
      Statistics.AddStat(StatActionType.IssuePresetApplied);
    }

    void HandlePresetFinishedRename(IssueFilterPresetPresenter model, string newName)
    {
      filteringHost.presetsList.HandleRenamePreset(model.core, newName);
    }

    void HandleImportReady(List<MarkerFilterPreset> notConflicted, List<IssuePresetsListView6.PresetConflict> conflicts, Dictionary<System.Guid, int> orderMap)
    {
      ImportPresets(notConflicted, conflicts, orderMap);
      Statistics.AddStat(StatActionType.IssuePresetImportCompleted);
    }

    /// <summary>
    /// Builds the import set from the non-conflicting presets plus conflicts resolved as KEEP_BOTH.
    /// UPDATE resolutions overwrite the name and rules of the loaded preset in place and are sent
    /// through Change; SKIP and unresolved conflicts are dropped.
    /// </summary>
    void ImportPresets(List<MarkerFilterPreset> notConflicted, List<IssuePresetsListView6.PresetConflict> conflicts, Dictionary<System.Guid, int> orderMap)
    {
      var forImport = new List<MarkerFilterPreset>();
      var listToUpdate = new List<MarkerFilterPreset>();

      forImport.AddRange(notConflicted);

      foreach (var c in conflicts)
      {
        if (!c.resolved) continue;

        switch (c.resolution)
        {
          case PresetsImportConflictsMessageBox.State.SKIP:
            continue;
          case PresetsImportConflictsMessageBox.State.KEEP_BOTH:
            forImport.Add(c.importData);
            continue;
          case PresetsImportConflictsMessageBox.State.UPDATE:
            // UPDATE applies only to a preset that is loaded and Personal. In any other case the
            // conflict is logged and nothing is imported for it.
            var presetToUpdate = Marker.api.FilterPresets.GetLoaded(c.current.GUID);
            if (presetToUpdate != null && presetToUpdate.Share == MarkerFilterPreset.ShareEnum.Personal)
            {
              presetToUpdate.Name = c.importData.Name;
              presetToUpdate.Rules = c.importData.Rules;
              listToUpdate.Add(presetToUpdate);
            }
            else
            {
              UnityEngine.Debug.LogError("HandleImportReady something wrong with import presets alg");
            }
            continue;
        }
      }
      // The updates are sent before the new presets are added.
      Marker.api.FilterPresets.Change(listToUpdate);
      
      //sort imported
      IssueFiltersHelper.SortListByOrderMap(ref forImport, orderMap);
      
      // Each imported preset gets a new GUID and Personal share status, so a KEEP_BOTH copy
      // becomes a separate preset rather than replacing the one it conflicted with. Its name is
      // made unique against both the other imports and the current list.
      var current = filteringHost.presetsList.GetPresetsListLink();
      foreach (var p in forImport)
      {
        p.AssignNewGuid();
        p.Share = MarkerFilterPreset.ShareEnum.Personal; //reset share status
        IssueFiltersHelper.AssignUniqueName(p, forImport, current);
      }
      // Tags used by imported ByTag rules but missing in the project are created before the
      // presets are added, and only when the runtime property allows tag creation.
      if (RuntimeProperties.Instance.IsCreateTagOperationEnabled.Value)
      {
        var missingTags = GetMissingTagsInPresets(forImport);
        Markers2.Instance.CreateTagsInProjectIfAnyNew(missingTags);
      }
      Marker.api.FilterPresets.Add(forImport);
      // Stores the list order once the new presets are in place.
      filteringHost.presetsList.SaveCurrentOrder();
    }

    /// <summary>
    /// Collects the tag ids from ByTag rules that the host reports as missing, skipping null rules
    /// and other rule types. The result is not deduplicated, so a tag missing in two presets
    /// appears twice.
    /// </summary>
    private List<string> GetMissingTagsInPresets(IEnumerable<MarkerFilterPreset> presets)
    {
      var missingTags = new List<string>();
      foreach (var p in presets)
      {
        foreach (var rule in p.Rules)
        {
          if (rule == null || rule.RuleType != (int)IssueFilterRuleType.ByTag) continue; 
          var items = new HashSet<string>(rule.Items);
          filteringHost.coreReadonlyAccess.CheckIfFilterIdsHasMissings(IssueFilterRuleType.ByTag, items, out var missingInPreset);
          missingTags.AddRange(missingInPreset);
        }
      }
      return missingTags;
    }

    //------- button handlers
    private void SaveAsPresetBtn_OnClick()
    {
      // The host returns i together with the candidate list, and it is passed to the message box
      // unchanged. The cancel callback does nothing; update or create run on the host with the
      // current filters.
      int i;
      var list = filteringHost.GetPossiblePresetsForUpdate(out i);
      CreateIssueFilterPresetMessageBox.Instance.Open(
        list, 
        i, 
        ()=>{}, 
        filteringHost.UpdatePresetByCurrentFilters, 
        filteringHost.CreatePresetFromCurrentFilters);
    }

    private void ResetFiltersBtn_OnClick()
    {
      // Resets the host's filters and also clears the text in the filter search input.
      filteringHost.ResetToCurrentIssues();
      GUIMarkers.Instance.ClearFilterInput();
    }

    //above - button handlers

    void TogglePresetMode()
    {
      TogglePresetsOrFiltersMode(true);
    }

    void ToggleFiltersMode()
    {
      TogglePresetsOrFiltersMode(false);
    }

    /// <summary>
    /// Entering presets mode collapses any open filter or sorting editor. Entering filters mode
    /// cancels whatever mode the presets list is in.
    /// </summary>
    void TogglePresetsOrFiltersMode(bool presetsMode)
    {
      togglePresetsBtn.SetState(presetsMode);
      toggleCustomBtn.SetState(!presetsMode);
      containerPresets.SetActive(presetsMode);
      containerCustomFilters.SetActive(!presetsMode);

      if (presetsMode)
      {
        CollapseCustomFilterSecondPanel();
      }
      else
      {
        presetsListView.CancelAnyMode();
      }
    }

    void SortingHeader_OnClick()
    {
      // Clicking an open sorting header closes the second panel. Otherwise the click opens sorting
      // there and clears any filter editor that was shown.
      if (sortingHeader.IsOn.Value)
      {
        CollapseCustomFilterSecondPanel();
      }
      else
      {
        sortingHeader.SetState(true);
        sortingElement.SetActive(true);
        filterHeaderList.ClearCurrentVisibleFilter();
        filterEditViews.ClearCurrentView();
        NeedSecondPanelOpened = true;
      }
    }

    void HandleFilterHeaderClicked(IssueFilterRuleType ruleType)
    {
      // Clicking the header of the filter already shown does nothing. Any other header closes
      // sorting and shows that filter's editor.
      if (filteringComponent.CheckIsFilterShown(ruleType))
        return;

      sortingHeader.SetState(false);
      sortingElement.SetActive(false);
      filterHeaderList.RefreshCurrentVisibleFilter(ruleType);
      filteringComponent.ShowFilter(ruleType);
      NeedSecondPanelOpened = true;
    }

    public void CollapseCustomFilterSecondPanel()
    {
      // Does nothing unless the second panel is open. If it is, this turns off the sorting header
      // and the filter editor and raises OnSecondPanelNeedChanged.
      if (NeedSecondPanelOpened)
      {
        sortingHeader.SetState(false);
        filterHeaderList.ClearCurrentVisibleFilter();
        filterEditViews.ClearCurrentView();
        NeedSecondPanelOpened = false;
      }
    }

    public void HandleThisPanelClosed()
    {
      // Closing the panel cancels the presets list's current mode.
      presetsListView.CancelAnyMode();
    }

    bool needRefresh;
    void ApplyChanges()
    {
      // The flag is cleared before refreshing. The header list and the filtering component both
      // read the accumulator before ConsumeAllChanges, so they see the same set of changes and the
      // next refresh sees only newer ones.
      if (needRefresh)
      {
        needRefresh = false;

        sortingElement.Refresh(filteringHost.GetCurrentSortingAsPreset());
        filterHeaderList.RefreshSelection(filterChangeAccumulator);
        filteringComponent.RefreshSelection(filterChangeAccumulator);
        filterChangeAccumulator.ConsumeAllChanges();

        RefreshCurrentPreset();

        // The reset button is visible only while the host reports changes.
        ResetFiltersBtn.gameObject.SetActive(filteringHost.HasChanges());
      }
    }

    void SetNeedRefresh()
    {
      needRefresh = true;
    }

    void Update()
    {
      // Runs the deferred refresh, which does work only in frames after something marked the panel
      // dirty.
      ApplyChanges();
    }

    /// <summary>
    /// Maps the host's current preset to its list presenter by GUID. The selection moves only when
    /// that presenter changes, deselecting the old one first. If the presenter is missing, an error
    /// is logged and nothing is selected.
    /// </summary>
    private void RefreshCurrentPreset()
    {
      var lastPreset = currentPresetPresenter;
      var coreCurrent = filteringHost.currentPreset;
      if (coreCurrent != null)
      {
        currentPresetPresenter = presetsListView.Find(coreCurrent.GUID);
        if (currentPresetPresenter == null)
        {
          Debug.LogError("cound not find preset: " + coreCurrent.nameStr);
        }
      }
      else
      {
        currentPresetPresenter = null;
      }

      if (filteringHost.lastUIClickedPreset == null)
      {
        //forece disable manual selection if someone removed selected preset
        presetsListView.ResetLastClickedPreset();
      }

      if (lastPreset != currentPresetPresenter)
      {
        lastPreset?.Select(false);
        currentPresetPresenter?.Select(true);
      }
    }
    
    private void HandleSomeSortingOptionClicked()
    {
      SetNeedRefresh();
      Statistics.AddStat(StatActionType.DataChecksSorting);
    }
  }
}
