/*
 * Drives a scrolling list of applied levels for a map model, along with a pinned current-level
 * row, a base/survey offset toggle, a search box and a warning panel. Setting Model subscribes to
 * changes in the model's level list, descriptor and selection. Those changes, plus filter edits,
 * offset-mode clicks and linear-unit changes, only call FireRefreshRequest instead of repainting
 * directly. Refresh repaints the pinned row and toolbar, and RefreshNodes repaints the warning
 * panel and, once the linked model is loaded, lays rows out top to bottom, repainting only those
 * inside the visible range. Clicking a row maps its id back to a level through FindLevel and
 * writes it into the model's selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;
using static SceneBuilder;
using settings;
using ui;
using ui.screens;
using ralveto;
using vim;

using static aux.ModelStateHelper;

using LevelMem = SceneBuilder.LevelMem;

namespace ui5
{
public sealed class LevelsController : ListController
{
    /// <summary>
    /// PlayerPrefs key holding the offset mode as an int; Start reads it back so the choice
    /// persists between sessions.
    /// </summary>
    private const string offsetModeKey = "LevelsBasePointSaveStateKey";

    [Header("Toolbar"), SerializeField]
    private Area5 editProjectLevelsButton;

    [Space, SerializeField]
    private SimpleFilterViewImpl5 searchFilter = null;

    [SerializeField]
    private LevelView currentLevelElement = null;
    // The current-level row's id: never one of the list's indices.
    const int CurrentLevelRunTimeId = -1;
    [SerializeField]
    private RadioGroup5 offsetModeGroupElement = null;

    [Header("Search info group"), SerializeField]
    private Text noMatchesFoundElement = null;

    [Header("Information group"), SerializeField]
    private GameObject warningGroup = null;
    [Space, SerializeField]
    private Text warningElement = null;
    [Space, SerializeField]
    private GameObject rightsGroup = null;
    [Space, SerializeField]
    private GameObject buttonGroup = null;
    [SerializeField]
    private Area5 actionButton = null;
    [SerializeField]
    private Text buttonTitleElement = null;

    FilterImpl<LevelDef> listFilter = new FilterImpl<LevelDef>();

    /// <summary>
    /// Content height from the last layout pass, also used by Refresh to decide whether the
    /// no-matches text shows; outside search it only grows, so it is cleared through ResetHeight.
    /// </summary>
    float heightCache;

    MapModel _model = null;
    protected override void Refresh()
    {
        base.Refresh();
        RepaintCurrentLevel();
        offsetModeGroupElement.gameObject.SetActive(IsOffsetModePresent);
        // Base maps to radio item 0 and anything else, None included, to item 1; the click handler
        // in Start turns the id back through EnumUtil.FromInt, which lines up because Base is 0
        // and Survey is 1.
        offsetModeGroupElement.SelectedItem = (uint)(OffsetMode == OffsetModeEnum.Base ? 0 : 1);
        // Shown only when a search is active and the last layout came out at zero height, meaning
        // every level was filtered out or there were none.
        noMatchesFoundElement.gameObject.SetActive(Mathf.Approximately(heightCache, 0f) && IsSearchActive);

        // A null LoadedProject counts as lacking model-submit rights, so the edit button is
        // disabled.
        var isProjectMaster = LoadedProject.Instance?.IsEnable(Marker.OP.OP_SUBMIT_MODEL) ?? false;
        var isLoadingMode = !RuntimePropertiesShared.Instance.IsIOSSharedLocation.Value;
        editProjectLevelsButton.interactable = isProjectMaster && isLoadingMode;
    }

    protected override float RefreshNodes(float minY, float maxY)
    {
        // With no model an empty descriptor is used, so the warning panel can still form its
        // message.
        var model = Model?.DBModel.AppliedLevelsModelDescriptor.Value ?? Project.Props5.EntityIdNamed.Empty;

        RepaintInfoPanel(model);

        // Until the linked model is loaded the list reports zero height and lays out no rows; only
        // the warning panel painted above is shown.
        if (!ProjectHelperShared.IsLinkedModelLoaded(model))
            return 0f;

        return RefreshNodesImpl(minY, maxY);
    }

    /// <summary>
    /// The warning group is visible exactly when FormWarningMessage returns text; then either the
    /// action button group or the rights notice shows, never both.
    /// </summary>
    void RepaintInfoPanel(Project.Props5.EntityIdNamed model)
    {
        (var message, var state) = LevelsHelper.FormWarningMessage(model);

        var shouldShow = !string.IsNullOrEmpty(message);

        warningGroup.SetActive(shouldShow);

        if (shouldShow)
        {
            warningElement.text = message;

            var isProjectMaster = LoadedProject.Instance?.IsEnable(Marker.OP.OP_SUBMIT_MODEL) ?? false;
            var isLoadingMode = !RuntimePropertiesShared.Instance.IsIOSSharedLocation.Value;

            buttonGroup.SetActive(isProjectMaster && isLoadingMode);
            rightsGroup.SetActive(!isProjectMaster || !isLoadingMode);
            if (isProjectMaster && isLoadingMode)
            {
                // NO_CONFIG and MISSING label the button for editing levels, any other warning
                // state for loading; the actionButton handler in Start picks its action from the
                // descriptor itself.
                var buttonLabel = state == LevelsState.NO_CONFIG || state == LevelsState.MISSING
                    ? UserText.EditProjectLevels
                    : UserText.GetLocalizedString("Load");

                buttonTitleElement.text = buttonLabel;
            }
        }
    }

    /// <summary>
    /// Accumulates y from 0 over the ordered levels; siblingIndex counts every non-null level,
    /// filtered ones included.
    /// </summary>
    float RefreshNodesImpl(float minY, float maxY)
    {
        int siblingIndex = 0;
        float y = 0;
        var activeElements = Model?.DBModel.OrderedAppliedLevels.Value;
        if (activeElements != null)
        {
            for (var i = 0; i < activeElements.Count; i++)
            {
                var level = activeElements[i];
                y = RefreshNode(i, level, y, minY, maxY, ref siblingIndex);
            }
        }
        // During search the height tracks the filtered result exactly. Otherwise it keeps the
        // largest value seen, e.g. 5 rows then 3 rows of 40 stays at 200, and a zero result clears
        // it.
        if (IsSearchActive)
            heightCache = y;
        else
            if (y > 0)
            heightCache = Mathf.Max(y, heightCache);
        else
            ResetHeight();
        return heightCache;
    }

    /// <summary>
    /// Each unfiltered row spans [y, y+elemHeight] and is repainted only if that overlaps [minY,
    /// maxY]. With elemHeight 40 and range 100 to 200, a row at 40 (ends at 80) is skipped and one
    /// at 80 (ends at 120) is painted. Skipped rows still advance y.
    /// </summary>
    float RefreshNode(int id, LevelDef level, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (level == null)
            return y;
        if (!IsNodeFiltered(level))
        {
            var beg = y;
            var end = y + elemHeight;
            if (!(end < minY || beg > maxY))
                RepaintNode(id, level, y, siblingIndex);
            y = end;
        }
        ++siblingIndex;
        return y;
    }

    void RepaintNode(int id, LevelDef level, float y, int siblingIndex)
    {
        // If Spawn returns no LevelView the row is not painted, though the caller has already
        // counted its height.
        if (Spawn(id, 0) is not LevelView view)
            return;

        // Selection is compared by reference, so an equal but distinct LevelDef is not
        // highlighted.
        var isSelected = ReferenceEquals(level, Model?.SelectedLevel.Value);
        // The offset is negated so rows are placed downward from the top.
        view.Refresh(-y, siblingIndex, 0, isSelected);
        view.Refresh(id);
        view.Repaint(level, OffsetMode == OffsetModeEnum.Survey);
    }

    /// <summary>
    /// The pinned row sits at offset 0 with sibling index 0 and carries CurrentLevelRunTimeId, so a
    /// click on it resolves to Model.CurrentLevel; level is null when there is no model.
    /// </summary>
    void RepaintCurrentLevel()
    {
        var level = Model?.CurrentLevel;
        var isSelected = ReferenceEquals(level, Model?.SelectedLevel.Value);
        currentLevelElement.Refresh(0f, 0, 0, isSelected);
        currentLevelElement.Refresh(CurrentLevelRunTimeId);
        currentLevelElement.Repaint(level, OffsetMode == OffsetModeEnum.Survey);
    }

    /// <summary>
    /// Starting at None makes the first assignment in Start differ, so it writes the pref and fires
    /// a refresh.
    /// </summary>
    OffsetModeEnum _offsetMode = OffsetModeEnum.None;
    OffsetModeEnum OffsetMode
    {
        get => _offsetMode;
        // Persists and requests a refresh only on a real change.
        set
        {
            if (_offsetMode == value)
                return;
            _offsetMode = value;
            PlayerPrefs.SetInt(offsetModeKey, (int)_offsetMode);
            FireRefreshRequest();
        }
    }
    /// <summary>
    /// True when any applied level has a nonzero base or survey offset; otherwise Refresh hides the
    /// mode toggle.
    /// </summary>
    bool IsOffsetModePresent { get; set; }

    public MapModel Model
    {
        get => _model;
        // Reassigning the same instance does nothing. A new model gets handlers that recompute
        // toggle visibility, clear the cached height and request a refresh; the descriptor handler
        // reads the level list through _model when it fires. Scroll resets on every change,
        // including to null.
        set
        {
            if (ReferenceEquals(_model, value))
                return;

            _model = value;

            if (_model != null)
            {
                Action<IReadOnlyList<LevelMem>> updateLevels = (levels) =>
                {
                    IsOffsetModePresent = DetermineIsOffsetModePresent(levels);
                    ResetHeight();
                    FireRefreshRequest();
                };
                _model.DBModel.OrderedAppliedLevels.OnChanged += updateLevels;
                _model.DBModel.AppliedLevelsModelDescriptor.OnChanged += (id) => updateLevels(_model?.DBModel.OrderedAppliedLevels.Value);
                IsOffsetModePresent = DetermineIsOffsetModePresent(_model.DBModel.OrderedAppliedLevels.Value);

                _model.SelectedLevel.OnChanged += (selectedLevel) => FireRefreshRequest();
            }
            else
            {
                IsOffsetModePresent = false;
            }
            ResetScroll();
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Approximately keeps float noise near zero from counting as an offset; a null list means no
    /// toggle.
    /// </summary>
    bool DetermineIsOffsetModePresent(IEnumerable<LevelMem> levels)
    {
        if (levels == null)
            return false;
        foreach (var level in levels)
            if (!Mathf.Approximately(level.offsetToBase, 0f)
                || !Mathf.Approximately(level.offsetToSurvey, 0f))
                return true;
        return false;
    }

    /// <summary>
    /// Id -1 gives the current level and 0 and up index the ordered list; an index past the end or
    /// a missing list gives null, which clears the selection when clicked.
    /// </summary>
    LevelDef FindLevel(int index)
    {
        if (Model == null)
            return null;
        if (CurrentLevelRunTimeId == index)
            return Model.CurrentLevel;
        var activeElements = Model.DBModel.OrderedAppliedLevels.Value;
        if (activeElements == null || index >= activeElements.Count)
            return null;
        return activeElements[index];
    }

    /// <summary>
    /// Without an active search every level passes.
    /// </summary>
    bool IsNodeFiltered(LevelDef level)
    {
        if (!IsSearchActive)
            return false;
        return !listFilter.PassFilter(level);
    }

    bool IsSearchActive => listFilter.IsActive;

    void ResetHeight()
    {
        heightCache = 0f;
    }

    protected override void ResetCaches()
    {
        ResetHeight();
    }

    protected override void Start()
    {
        base.Start();
        LevelSearchRequest searchRequest = new LevelSearchRequest(searchFilter);
        listFilter.ConnectRequest(searchRequest);
        listFilter.OnFilterChanged += FireRefreshRequest;

        // A missing key or any stored value other than Survey becomes Base.
        OffsetMode = PlayerPrefs.GetInt(offsetModeKey, (int)OffsetModeEnum.Base) == (int)OffsetModeEnum.Survey ? OffsetModeEnum.Survey : OffsetModeEnum.Base;

        SettingsService.Instance.CurrentSettings.LinearUnits.OnChanged += (value) => FireRefreshRequest();

        // Unknown ids fall back to Base.
        offsetModeGroupElement.OnItemWasClicked += (id) =>
        {
            OffsetMode = EnumUtil.FromInt<OffsetModeEnum>(id, OffsetModeEnum.Base);
        };

        // The pinned row is not spawned by the list, so it is wired up here the same way as
        // spawned rows.
        Initialize(currentLevelElement);

        editProjectLevelsButton.onPointerClickWasOccurred += (data) => ProjectHelper.ShowProjectLevelsCustomizationPopup();

        actionButton.onPointerClickWasOccurred += (data) =>
        {
            var descriptor = Model.DBModel.AppliedLevelsModelDescriptor.Value;
            var isLinkLost = !descriptor.EntityId.IsValid;
            // A lost link or an unconfigured linked model opens the level customization popup;
            // otherwise the linked model is loaded.
            var isModelNotConfigured = !ProjectHelperShared.IsLinkedModelConfigured(descriptor);

            if (isLinkLost || isModelNotConfigured)
            {
                ProjectHelper.ShowProjectLevelsCustomizationPopup();
                return;
            }

            HelperV5.LoadLink(descriptor.EntityId);
        };
    }

    public override void ResetController()
    {
        base.ResetController();
        searchFilter.Clear();
    }

    /// <summary>
    /// Views that are not LevelView are ignored; clicks forward the view's id, which FindLevel
    /// resolves.
    /// </summary>
    protected override void Initialize(NodeView view)
    {
        if (view is not LevelView levelView)
            return;
        levelView.OnWasClicked += (nodeId) => NodeWasClickedHandler(nodeId);
        levelView.Controller = this;
    }

    void NodeWasClickedHandler(int nodeId)
    {
        if (Model == null)
            return;
        Model.SelectedLevel.Value = FindLevel(nodeId);
    }

    enum OffsetModeEnum
    {
        None = -1,
        Base = 0,
        Survey = 1,
    }

    /// <summary>
    /// An empty query matches every level, null included; otherwise null or unnamed levels never
    /// match and the name is tested against the base class's wildcardRegex.
    /// </summary>
    sealed class LevelSearchRequest : SearchRequest5<LevelDef>
    {
        #region Constructor

        public LevelSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) { }

        #endregion
        public override bool MatchFilter(LevelDef level)
        {
            if (string.IsNullOrEmpty(StringRequest))
                return true;
            if (level == null)
                return false;
            var name = level.name;
            if (string.IsNullOrEmpty(name))
                return false;
            if (wildcardRegex.IsMatch(name))
                return true;
            return false;
        }
    }
}
}
