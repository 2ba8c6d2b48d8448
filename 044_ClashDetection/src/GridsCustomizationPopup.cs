/*
 * A modal popup for editing grid settings: how items are tagged, the clash distance ("intersection
 * within") and which linked models apply, either for the project grids or for a named clash. Show
 * builds a PopupModel that records the starting values and sets IsVisible. Changes to the
 * visibility property drive canvas enabling and cleanup. Model edits and visibility changes only
 * set a dirty flag, and Update repaints once per frame while the popup is visible. OK passes the
 * current values to the caller's handler and then hides the popup. Both OK and Cancel end in
 * Release, which drops the model and the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ClashDetection;
using clashes;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static aux.UnityHelpers;
using ralveto.db;
using static ralveto.Project.Props5;
using IConsumer = input2.IConsumer;

[RequireComponent(typeof(Canvas))]
public sealed class GridsCustomizationPopup : UIBehaviour, IToggleConsumer, IConsumer, IPopupVisible
{
    #region Protected

    protected override void Start()
    {
        base.Start();
        holder = GetComponent<Canvas>();
        // The radio item id is the integer value of the tagging enum, and it is turned back into
        // the enum with Default passed as the fallback. Clicks are ignored while no model is set.
        wayOfSpecializationElement.OnItemWasClicked += id =>
        {
            if (ExplicitModel == null)
                return;
            ExplicitModel.WayOfTagging.Value = EnumUtil.FromInt(id, WayOfGridTaggingEnum.Default);
        };
        okElement.onPointerClickWasOccurred += data =>
        {
            // With no model, the handler gets null models, the enum default and a distance of 0.
            var linkedModels = Model?.LinkedModelCollection.GetAppliedLinkedModelDescriptors();
            var wayOfTagging = ExplicitModel == null ? default(WayOfGridTaggingEnum) : ExplicitModel.WayOfTagging.Value;
            var clashDistance = ExplicitModel == null ? 0 : ExplicitModel.IntersectionWithin.Value;
            applyHandler?.Invoke(linkedModels, wayOfTagging, clashDistance);
            // Hiding runs UpdateVisibility(false) and then Release, so the handler is cleared only
            // after it has been called here.
            IsVisible.Value = false;
        };
        cancelElement.onPointerClickWasOccurred += data =>
        {
            // Cancel only hides the popup, so the handler is dropped through Release without being
            // called.
            IsVisible.Value = false;
        };
        intersectionWithinElement.onEndEdit.AddListener(ValidateWithinValue);
        IsVisible.OnChanged += UpdateVisibility;
        hotkeys = InitializeHotkeys();
        iGUIHelper.RegisterUI5Msg(IsVisible);
        UIHelper.InitializeGestureSystemOnPanel3d(holder); // Have to use it, cause view has the Panel3D
        // OnChanged fires only when the value changes, so the starting state is applied by hand
        // here to match the canvas to IsVisible.
        UpdateVisibility(IsVisible.Value);
    }

    void ValidateWithinValue(string inputStr)
    {
        var valueType = AttribBase.ValueType.GeoDimension;
        if (ValueDataParser.TryParseInputFieldValue(inputStr, valueType, out var value))
        {
            // The sign is dropped, so a parsed value of -2.5 is stored as 2.5. Storing it raises
            // the model's OnChanged, which asks for a repaint.
            var newValue = Mathf.Abs((float)value.Value.Double);
            ExplicitModel.IntersectionWithin.Value = newValue;
        }
        else
        {
            var error = ValueDataParser.GetParserErrorCaption(valueType);
            Debug.Log($"can't validate within value: '{inputStr}'\n{error}");
            // On a parse failure the model is left as it was. The repaint writes the stored value
            // back into the input field, replacing the bad text.
            FireRepaintRequest();
        }
    }

    void Update()
    {
        if (!IsVisible.Value)
            return;
        // The flag combines several repaint requests into one Repaint per frame. While hidden, the
        // flag stays set until the popup is visible again.
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }
    #endregion

    #region Public

    public void Show(
        string clashName, WayOfGridTaggingEnum wayOfTagging, float intersectionWithin,
        IReadOnlyList<EntityIdNamed> orderedLinkedModels, List<EntityIdNamed> appliedLinkedDescriptors,
        Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler)
    {
        //  event
        this.applyHandler = applyHandler;

        //  data
        Model = new PopupModel(clashName, wayOfTagging, intersectionWithin, orderedLinkedModels,
            appliedLinkedDescriptors, linkedModelCollectionElement);

        //  visibility
        IsVisible.Value = true;
    }

    /// <summary>
    /// The empty clash name makes Repaint treat this as the project-grids case.
    /// </summary>
    public void Show(
        WayOfGridTaggingEnum wayOfTagging, float intersectionWithin,
        IReadOnlyList<EntityIdNamed> orderedLinkedModels, List<EntityIdNamed> appliedLinkedDescriptors,
        Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler)
    {
        var clashName = string.Empty;
        Show(clashName, wayOfTagging, intersectionWithin,
            orderedLinkedModels, appliedLinkedDescriptors, applyHandler);
    }
    #endregion

    #region private methods

    void UpdateVisibility(bool value)
    {
        if (value)
            OnViewWillAppear();
        else
            OnViewWillDisappear();
        // Will-appear runs while the canvas is still off and did-disappear runs after it is off,
        // so the pixel-perfect refresh happens before the popup is seen and cleanup happens after
        // it is hidden.
        holder.enabled = value;
        if (value)
            OnViewDidAppear();
        else
            OnViewDidDisappear();
    }

    void OnViewWillAppear()
    {
        HelperV5.HackRefreshCanvasPixelPerfect(holder);
    }

    void OnViewDidAppear()
    {
        FireRepaintRequest();
    }

    void OnViewWillDisappear()
    {
    }

    void OnViewDidDisappear()
    {
        Release();
    }

    void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    void Repaint()
    {
        // A null or empty clash title means project grids, so the title, information text and
        // tagging caption all switch together on this one test.
        var isProjectGrids = string.IsNullOrEmpty(ExplicitModel?.ClashTitle.Value);
        var titleTemplate = isProjectGrids ?
            UserText.GetLocalizedString("Project grids") :
            UserText.GetLocalizedString("Custom grids for {0}");
        titleElement.text = isProjectGrids ?
             titleTemplate :
             string.Format(titleTemplate, ExplicitModel?.ClashTitle.Value);

        informationElement.text = isProjectGrids ?
            UserText.GetLocalizedString("These grids are used for issue tagging, clash detection and the map.") :
            UserText.GetLocalizedString("These grids are used for clash metadata and clash grouping.");

        wayOfSpecializationTitleElement.text = isProjectGrids ?
            UserText.WhenTaggingAnIssue :
            UserText.WhenTaggingAClash;
        // With no model, -1 is converted to ulong, which in C#'s default unchecked context wraps
        // to ulong.MaxValue.
        wayOfSpecializationElement.SelectedItem = (ulong)(ExplicitModel == null ? -1 : (int)ExplicitModel.WayOfTagging.Value);
        var (numeric, units) = ExplicitModel is null ? ("", "") : UnitsConverter.FormatLengthForInputField(ExplicitModel.IntersectionWithin.Value);
        intersectionWithinElement.text = numeric;
        intersectionUnitsElement.text = units;

        //  hold
        var hasChanged = Model?.AreAppliedDescriptorsChanged() == true || Model?.IsTaggingChanged() == true;
        okElement.interactable = hasChanged;
    }

    void Release()
    {
        // Setting Model to null goes through the setter, which unsubscribes, deactivates and
        // releases the presenter.
        Model = null;
        applyHandler = null;
    }
    #endregion

    #region ============= Initialization

    [Header("Common")]
    [SerializeField] Text titleElement = null;
    [SerializeField] Area5 okElement = null;
    [SerializeField] Area5 cancelElement = null;
    [SerializeField] Text informationElement = null;

    [Header("Way of tagging")]
    [SerializeField] Text wayOfSpecializationTitleElement = null;
    [SerializeField] RadioGroup5 wayOfSpecializationElement = null;
    [SerializeField] InputField intersectionWithinElement = null;
    [SerializeField] Text intersectionUnitsElement = null;


    [Header("Linked models")]
    [SerializeField] LinkedModelCollectionView linkedModelCollectionElement = null;

    Canvas holder = null;

    bool _doesNeedRepaint;
    #endregion

    #region Payload

    private IGridCustomization ExplicitModel => Model;

    PopupModel Model
    {
        get => _model;
        set
        {
            // The reference check stops the same model from being unsubscribed and released twice.
            if (ReferenceEquals(_model, value))
                return;
            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.LinkedModelCollection.IsActive = false;
                _model.Release();
            }
            _model = value;
            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
                _model.LinkedModelCollection.IsActive = true;
            }
            // A repaint is requested even when the new model is null, so the view moves to its
            // no-model state.
            FireRepaintRequest();
        }
    }
    #endregion

    #region Instance

    event Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float> applyHandler;
    PopupModel _model;

    public static GridsCustomizationPopup Instance => Singleton<GridsCustomizationPopup>.Instance;

    public static bool IsViewInstantiated => Singleton<GridsCustomizationPopup>.IsInstantiated();
    #endregion

    #region Input2 hotkeys

    IEnumerable<TriggerData> InitializeHotkeys()
    {
        // The popup registers itself as an input blocker when its hotkeys are set up in Start.
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        //  return
        var confirmHotkeyConfig = new HotKeyConfig(KeyCode.Return, HotkeyOptions.Default);
        // Return triggers OK with default options, and Escape triggers Cancel with the full-match,
        // blocker, not-letter options.
        var cancelHotkeyConfig = new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter);

        return new List<TriggerData>
        {
            UIHelper.Generate(okElement, confirmHotkeyConfig),
            UIHelper.Generate(cancelElement, cancelHotkeyConfig),
        };
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        // Input goes to the linked-model list first, then to the popup's hotkeys, and
        // ConsumeAllData is called last on the input.
        Model?.LinkedModelCollection.Consumer?.Consume(inputData);
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        // The log order matches Consume: the list's consumer first, then the popup and its
        // hotkeys.
        Model?.LinkedModelCollection.Consumer?.Fill(log);
        log.Add(this.FullName());
        UIHelperShared.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// The popup takes part in input as a toggle consumer only while it is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;

    IGetEventedProperty<bool> IPopupVisible.VisibleProp => IsVisible;

    IEnumerable<TriggerData> hotkeys = null;
    #endregion

    /// <summary>
    /// Holds the editable values for one showing of the popup, together with a snapshot of the
    /// starting values used for change detection. Any change to a value or to the toggled
    /// linked-model count raises OnChanged.
    /// </summary>
    private sealed class PopupModel : IGridCustomization
    {
        #region Init

        public event Action OnChanged;

        public PopupModel(
            string clashTitle, WayOfGridTaggingEnum wayOfTagging, float intersectionWithin,
            IReadOnlyList<EntityIdNamed> orderedLinkedDescriptors, List<EntityIdNamed> appliedLinkedDescriptors,
            LinkedModelCollectionView view)
        {
            _clashTitle.Value = clashTitle;
            _wayOfTagging.Value = wayOfTagging;
            _intersectionWithin.Value = intersectionWithin;

            // The applied list is copied into a set, so later changes to the caller's list leave
            // the baseline unchanged and lookups ignore order.
            originalAppliedDescriptors =
                appliedLinkedDescriptors == null ? null : new HashSet<EntityIdNamed>(appliedLinkedDescriptors);
            originalWayOfTagging = wayOfTagging;
            originalIntersectionWithin = intersectionWithin;

            LinkedModelCollection = new LinkedModelCollectionPresenter(view);
            LinkedModelCollection.ReloadData(orderedLinkedDescriptors, appliedLinkedDescriptors);

            _clashTitle.OnChanged += value => OnChanged?.Invoke();
            _wayOfTagging.OnChanged += value => OnChanged?.Invoke();
            _intersectionWithin.OnChanged += value => OnChanged?.Invoke();
            // All four sources raise OnChanged. The popup subscribes to it through the Model
            // setter to get repaints.
            LinkedModelCollection.ToggledItemsCounter.OnChanged += value => OnChanged?.Invoke();
        }

        public void Release()
        {
            LinkedModelCollection.Release();
        }
        #endregion

        #region ================================================ TaggingCustomization

        public bool AreAppliedDescriptorsChanged()
        {
            var newOMs = LinkedModelCollection.GetAppliedLinkedModelDescriptors();
            // Null and empty count as the same, so going from null to an empty selection is not a
            // change.
            var isNewEmpty = newOMs == null || newOMs.Count == 0;
            var isOldEmpty = originalAppliedDescriptors == null || originalAppliedDescriptors.Count == 0;
            if (isNewEmpty && isOldEmpty)
                return false;
            if (isNewEmpty || isOldEmpty)
                return true;
            // After the count check, each new entry must be in the original set. For example,
            // original {A,B} against new [B,A] is unchanged, while new [A,C] is changed because C
            // is missing.
            if (originalAppliedDescriptors.Count != newOMs.Count)
                return true;
            foreach (var desc in newOMs)
                if (!originalAppliedDescriptors.Contains(desc))
                    return true;
            return false;
        }

        public bool IsTaggingChanged()
        {
            // When there was no original applied list and nothing is toggled, edits to tagging or
            // distance are not counted as changes.
            if (originalAppliedDescriptors == null && LinkedModelCollection.ToggledItemsCounter.Value == 0)
                return false;
            return _wayOfTagging.Value != originalWayOfTagging ||
                !Mathf.Approximately(_intersectionWithin.Value, originalIntersectionWithin);
        }
        #endregion

        #region Values

        IEventedProperty<string> IGridCustomization.ClashTitle => _clashTitle;

        IEventedProperty<WayOfGridTaggingEnum> IGridCustomization.WayOfTagging => _wayOfTagging;

        IEventedProperty<float> IGridCustomization.IntersectionWithin => _intersectionWithin;

        #region Private context

        readonly IEventedProperty<string> _clashTitle = new EventedProperty<string>();
        readonly IEventedProperty<WayOfGridTaggingEnum> _wayOfTagging = new EventedProperty<WayOfGridTaggingEnum>();
        readonly IEventedProperty<float> _intersectionWithin = new EventedProperty<float>();

        readonly IReadOnlyCollection<EntityIdNamed> originalAppliedDescriptors;
        readonly WayOfGridTaggingEnum originalWayOfTagging;
        readonly float originalIntersectionWithin;
        #endregion

        public readonly LinkedModelCollectionPresenter LinkedModelCollection;
        #endregion
    }
    /// <summary>
    /// The popup is shown or hidden only by setting this property. Its changes drive
    /// UpdateVisibility and are registered with the UI message helper.
    /// </summary>
    public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
}
