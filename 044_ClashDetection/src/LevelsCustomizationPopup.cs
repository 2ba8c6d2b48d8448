/*
 * A Unity popup on its own Canvas lets the user pick a linked model and a way of level tagging,
 * previews that model's levels, and passes the choice to a callback given by the caller when OK is
 * pressed. Show builds a PopupModel from its arguments, installs it through the Model setter
 * (which subscribes to its change events) and then sets IsVisible. UpdateVisibility wraps the
 * canvas toggle with will-appear and did-appear hooks. Model changes only raise a repaint flag,
 * which Update turns into one Repaint per frame while visible. OK or Cancel hides the popup, and
 * hiding ends in Release, which drops the model and the callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using ui5;
using clashes;
using static aux.UnityHelpersShared;
using UnityEngine.EventSystems;
using static ralveto.Project.Props5;
using System.Collections.ObjectModel;
using aux;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[RequireComponent(typeof(Canvas))]
public sealed class LevelsCustomizationPopup : UIBehaviour, IToggleConsumer, ClashDetection.IPopupVisible
{
    /// <summary>
    /// Fetched in Start. Enabling or disabling this canvas is what actually shows or hides the
    /// popup.
    /// </summary>
    private Canvas holder;

    [Header("Common")]
    [SerializeField] private Text titleElement;
    [SerializeField] private Area5 okElement;
    [SerializeField] private Area5 cancelElement;
    [SerializeField] private Text informationElement;

    [Header("Way of tagging")]
    [SerializeField] private Text wayOfSpecializationTitleElement;
    [SerializeField] private RadioGroup5 wayOfSpecializationElement;

    [Header("Linked model")]
    [SerializeField] private LinkedModelsCombobox linkedModelsController;

    [Header("Preview")]
    [SerializeField] private RectTransform previewContainer;
    [SerializeField] private LevelsPreviewController levelsCollection;

    [Space]
    [SerializeField] private RectTransform warningContainer;
    [SerializeField] private Text warningTitleElement;

    [Space]
    [SerializeField] private RectTransform messageContainer;
    [SerializeField] private Text messageTitleElement;

    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update after Repaint, so several model
    /// notifications in one frame cost a single repaint, and none while hidden.
    /// </summary>
    private bool _doesNeedRepaint;

    private PopupModel _model;

    /// <summary>
    /// Supplied by Show and invoked by the OK handler with the applied linked model and way of
    /// tagging. Release clears it.
    /// </summary>
    private event Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler;

    private IEnumerable<TriggerData> hotkeys;

    IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp => IsVisible;

    /// <summary>
    /// The "will" hooks run before the canvas flag changes and the "did" hooks after. On hide, the
    /// combobox is collapsed first, then the canvas is disabled, and only then is the model
    /// released.
    /// </summary>
    private void UpdateVisibility(bool value)
    {
        if (!value)
        {
            OnViewWillDisappear();
        }
        else
        {
            OnViewWillAppear();
        }

        holder.enabled = value;

        if (value)
        {
            OnViewDidAppear();
        }
        else
        {
            OnViewDidDisappear();
        }
    }

    private void OnViewWillAppear()
    {
        HelperV5.HackRefreshCanvasPixelPerfect(holder);

        // Reloads the linked models list from ProjectManager, so the combobox reflects the project
        // at the moment of showing rather than when Show captured it.
        Model?.UpdateData();
    }

    private void OnViewDidAppear()
    {
        FireRepaintRequest();
    }

    private void OnViewWillDisappear()
    {
        linkedModelsController.IsExpanded = false;
    }

    private void OnViewDidDisappear()
    {
        Release();
    }

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    private void Repaint()
    {
        // A null or empty clash title means project-level mode. This holds for the Show overload
        // without a clash name and also for a null model, where the ?. chain yields null.
        var isProjectLevels = string.IsNullOrEmpty(ExplicitModel?.ClashTitle.Value);
        var title = isProjectLevels
            ? UserText.GetLocalizedString("Project levels")
            : UserText.GetLocalizedString("Custom levels for {0}");

        titleElement.text = isProjectLevels ? title : string.Format(title, ExplicitModel?.ClashTitle.Value);

        informationElement.text = isProjectLevels
            ? UserText.GetLocalizedString("Project levels are used for issue tagging, clash detection and the map.")
            : UserText.GetLocalizedString("These levels are used for clash metadata and clash grouping");

        wayOfSpecializationTitleElement.text =
            isProjectLevels ? UserText.WhenTaggingAnIssue : UserText.WhenTaggingAClash;

        // With no model, −1 becomes ulong.MaxValue after the cast. Otherwise the selection is the
        // enum's int value widened to ulong.
        wayOfSpecializationElement.SelectedItem = (ulong)(ExplicitModel == null ? -1L : (int)ExplicitModel.WayOfTagging.Value);

        // Button captions are rewritten on every repaint because their wording depends on the
        // project versus clash mode. Views that are not RadioGroupTextItem5 are skipped.
        foreach (var value in EnumUtil.GetValues<WayOfLevelTaggingEnum>())
        {
            var button = wayOfSpecializationElement.GetView((ulong)value) as RadioGroupTextItem5;
            if (button == null)
            {
                continue;
            }

            button.Title = FormWayOfTaggingButtonTitle(value, isProjectLevels);
        }

        linkedModelsController.FireRepaintRequest();
        levelsCollection.FireRefreshRequest();

        var descriptor = ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty;
        var hasModelLinked = ProjectHelperShared.IsLinkedModelConfigured(descriptor);

        // The levels preview is shown only when ProjectHelperShared reports the applied linked
        // model as configured. With no model the descriptor is Empty.
        previewContainer.gameObject.SetActive(hasModelLinked);

        (var warningMessage, var wrongLevelStateMessage) = FormWarningMessage(descriptor, levelsCollection.OrderedLevels);

        // The tuple holds a warning about the model's state and a separate info line about the
        // preview. Each container is hidden when its text is empty.
        var hasHasMessage = !string.IsNullOrEmpty(warningMessage);
        warningContainer.gameObject.SetActive(hasHasMessage);
        if (hasHasMessage)
        {
            warningTitleElement.text = warningMessage;
        }

        var hasInfoMessage = !string.IsNullOrEmpty(wrongLevelStateMessage);
        messageContainer.gameObject.SetActive(hasInfoMessage);
        if (hasInfoMessage)
        {
            messageTitleElement.text = wrongLevelStateMessage;
        }

        // OK is enabled when the linked model differs from the one given to Show, or when the way
        // of tagging changed while some linked model is applied. For example, if Show received
        // Empty and the user changes only the tagging, both checks are false and OK stays
        // disabled.
        var okAreaExpectedState = Model?.IsAppliedDescriptorChanged() == true || Model?.IsWayOfTaggingChanged() == true;
        okElement.interactable = okAreaExpectedState;
    }

    /// <summary>
    /// Any enum value other than the two handled ones gets an empty caption.
    /// </summary>
    private static string FormWayOfTaggingButtonTitle(WayOfLevelTaggingEnum id, bool isProjectLevels)
    {
        switch (id)
        {
            case WayOfLevelTaggingEnum.Default:
                return isProjectLevels
                    ? UserText.GetLocalizedString("Use the level of the issue/clash")
                    : UserText.GetLocalizedString("Use the level of the clash");

            case WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact:
                return isProjectLevels
                    ? UserText.GetLocalizedString("Use the level above the issue/clash")
                    : UserText.GetLocalizedString("Use the level above the clash");

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Returns the warning text first and the preview-state text second. Without a SceneBuilder
    /// instance there is no warning, only the message that the preview needs 3D. A MISSING model
    /// gives the missing-level warning, and EXISTS_NOT_LOADED gives the unloaded warning with the
    /// model name colour-formatted. Either of these bad states replaces the preview text with
    /// "preview unavailable". Otherwise a null or empty level list yields the no-levels message.
    /// </summary>
    private static (string, string) FormWarningMessage(EntityIdNamed descriptor, IReadOnlyCollection<SceneBuilder.LevelMem> levels)
    {
        if (SceneBuilder.Instance == null)
        {
            return (string.Empty, UserText.LevelsPreviewUnabaliableNo3D);
        }

        var modelState = ModelStateHelper.GetLevelsModelState(descriptor);
        var isModelForbidden = modelState == ModelStateHelper.LevelsState.MISSING;
        var isModelNotMatched = modelState == ModelStateHelper.LevelsState.EXISTS_NOT_LOADED;
        var isBadModel = isModelForbidden || isModelNotMatched;

        const string grayColor = "2B2B2BFF";
        var warningMessageText = isModelForbidden
            ? ModelStateHelper.GetMsgMissingLevel(descriptor, grayColor)
            : isModelNotMatched
                ? string.Format(UserText.ModelUnloadedNoLevelPreview, ModelStateHelper.FormatByColor(descriptor.Name, grayColor))
                : string.Empty;

        var wrongLevelStateMessage = isBadModel
            ? UserText.LevelsPreviewUnabaliable
            : levels == null || levels.Count == 0
                ? UserText.NoLevelsInTheModel
                : string.Empty;

        return (warningMessageText, wrongLevelStateMessage);
    }

    private ILevelCustomization ExplicitModel => _model;

    /// <summary>
    /// Assigning the same instance returns early, so repeated assignment does not add
    /// subscriptions. Assigning null still runs UpdateData and a repaint request, which pushes null
    /// lists and Empty into the child controls.
    /// </summary>
    private PopupModel Model
    {
        get => _model;
        set
        {
            if (_model == value)
            {
                return;
            }

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
            }

            _model = value;
            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
                // A change of the applied model or of its levels preview re-pushes data into the
                // combobox and preview controller, in addition to the repaint request from
                // OnChanged.
                ExplicitModel.AppliedLinkedModelId.OnChanged += id => UpdateData();
                ExplicitModel.LevelsPreview.OnChanged += levels => UpdateData();
            }

            UpdateData();
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Copies the model's linked models, applied model and levels preview into the child
    /// controllers. With no model it passes null, Empty and null.
    /// </summary>
    private void UpdateData()
    {
        var orderedLinkedModels = ExplicitModel?.OrderedLinkedModels.Value;
        var appliedLinkedModel = ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty;
        linkedModelsController.UpdateData(orderedLinkedModels, appliedLinkedModel);
        levelsCollection.OrderedLevels = ExplicitModel?.LevelsPreview.Value;
    }

    public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

    /// <summary>
    /// The canvas is fetched before anything that calls UpdateVisibility, which dereferences it.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        holder = GetComponent<Canvas>();

        hotkeys = InitializeHotkeys();

        wayOfSpecializationElement.OnItemWasClicked += id =>
        {
            if (ExplicitModel == null)
            {
                return;
            }

            ExplicitModel.WayOfTagging.Value = EnumUtil.FromInt<WayOfLevelTaggingEnum>(id, WayOfLevelTaggingEnum.Default);
        };

        linkedModelsController.OnItemClicked += id => ExplicitModel.AppliedLinkedModelId.Value = id;

        // The callback is invoked before IsVisible is cleared, because hiding runs Release, which
        // nulls applyHandler. A missing model falls back to Default and Empty.
        okElement.onPointerClickWasOccurred += (PointerEventData data) =>
        {
            var wayOfTagging = ExplicitModel?.WayOfTagging.Value ?? WayOfLevelTaggingEnum.Default;
            var appliedLinkedModelId = ExplicitModel?.AppliedLinkedModelId.Value ?? EntityIdNamed.Empty;

            applyHandler?.Invoke(appliedLinkedModelId, wayOfTagging);

            IsVisible.Value = false;
        };

        cancelElement.onPointerClickWasOccurred += (PointerEventData data) =>
        {
            IsVisible.Value = false;
        };

        IsVisible.OnChanged += UpdateVisibility;
        IsVisible.RegisterUI5Msg();

        UIHelper.InitializeGestureSystemOnPanel3d(holder);

        // Show may have set IsVisible before this subscription existed, so the canvas and hooks
        // are synchronised with the current value once here.
        UpdateVisibility(IsVisible.Value);
    }

    /// <summary>
    /// Repaint is deferred while hidden. OnViewDidAppear raises the flag again, so a newly shown
    /// popup always repaints on its first visible frame.
    /// </summary>
    private void Update()
    {
        if (!IsVisible.Value)
        {
            return;
        }

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    public static LevelsCustomizationPopup Instance => Singleton<LevelsCustomizationPopup>.Instance;

    public static bool IsViewInstantiated => Singleton<LevelsCustomizationPopup>.IsInstantiated();

    /// <summary>
    /// Replaces any previous callback and model. Model is assigned before IsVisible, so the appear
    /// hooks and the first repaint see the new data.
    /// </summary>
    public void Show(
        string clashName,
        WayOfLevelTaggingEnum wayOfLevelTagging,
        IReadOnlyList<EntityIdNamed> orderedLinkedModels,
        EntityIdNamed appliedLinkDescription,
        Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler
    )
    {
        this.applyHandler = applyHandler;

        Model = new PopupModel(clashName, wayOfLevelTagging, orderedLinkedModels, appliedLinkDescription);

        IsVisible.Value = true;
    }

    /// <summary>
    /// Project-level variant. The empty clash name switches Repaint into project-levels wording.
    /// </summary>
    public void Show(
        WayOfLevelTaggingEnum wayOfTagging,
        IReadOnlyList<EntityIdNamed> orderedLinkedModels,
        EntityIdNamed appliedLinkDescription,
        Action<EntityIdNamed, WayOfLevelTaggingEnum> applyHandler
    )
    {
        var clashName = string.Empty;
        Show(clashName, wayOfTagging, orderedLinkedModels, appliedLinkDescription, applyHandler);
    }

    private void Release()
    {
        Model = null;

        applyHandler = null;
    }

    /// <summary>
    /// Called once from Start. It registers the popup as an Input2 blocker and binds Return to the
    /// OK area and Escape to the Cancel area.
    /// </summary>
    private IEnumerable<TriggerData> InitializeHotkeys()
    {
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        var result = new List<TriggerData>();
        result.Add(okElement.Generate(new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        result.Add(cancelElement.Generate(new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));

        return result;
    }

    /// <summary>
    /// After the hotkeys are matched, all remaining input data is consumed, so nothing beneath the
    /// popup receives it.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add(this.FullName());
        UIHelperShared.Fill(log, hotkeys);
    }

    /// <summary>
    /// The popup reports itself as an active consumer only while visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;

    /// <summary>
    /// Holds the editable state for one Show call, plus the original linked model and way of
    /// tagging used for change detection. A change to any of its evented properties is re-raised as
    /// the single OnChanged event.
    /// </summary>
    private sealed class PopupModel : ILevelCustomization
    {
        private readonly WayOfLevelTaggingEnum _originalWayOfTagging;
        private readonly EntityIdNamed _originalAppliedLinkedModelId;

        private readonly IEventedProperty<string> _clashTitle = new EventedProperty<string>();
        IEventedProperty<string> ILevelCustomization.ClashTitle => _clashTitle;

        private readonly IEventedProperty<WayOfLevelTaggingEnum> _wayOfTagging = new EventedProperty<WayOfLevelTaggingEnum>(WayOfLevelTaggingEnum.Default);
        IEventedProperty<WayOfLevelTaggingEnum> ILevelCustomization.WayOfTagging => _wayOfTagging;

        private readonly IEventedProperty<IReadOnlyList<EntityIdNamed>> _orderedLinkedModels = new EventedProperty<IReadOnlyList<EntityIdNamed>>();
        IEventedProperty<IReadOnlyList<EntityIdNamed>> ILevelCustomization.OrderedLinkedModels => _orderedLinkedModels;

        private readonly IEventedProperty<EntityIdNamed> _appliedLinkedModelId = new EventedProperty<EntityIdNamed>();
        IEventedProperty<EntityIdNamed> ILevelCustomization.AppliedLinkedModelId => _appliedLinkedModelId;

        private readonly IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> _levelsPreview = new EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>>();
        IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> ILevelCustomization.LevelsPreview => _levelsPreview;

        public PopupModel(
            string clashTitle,
            WayOfLevelTaggingEnum wayOfLevelTagging,
            IReadOnlyList<EntityIdNamed> orderedLinkedModels,
            EntityIdNamed appliedLinkedModel
        )
        {
            _clashTitle.Value = clashTitle;

            _originalWayOfTagging = wayOfLevelTagging;
            _wayOfTagging.Value = wayOfLevelTagging;

            _orderedLinkedModels.Value = orderedLinkedModels;

            _originalAppliedLinkedModelId = appliedLinkedModel;
            _appliedLinkedModelId.Value = appliedLinkedModel;
            _levelsPreview.Value = GetLevelsPreview(appliedLinkedModel);
            // Registered before the OnChanged forwarders. Picking another linked model recomputes
            // its levels preview from SceneBuilder's map.
            _appliedLinkedModelId.OnChanged += value => _levelsPreview.Value = GetLevelsPreview(value);

            _clashTitle.OnChanged += value => OnChanged?.Invoke();
            _wayOfTagging.OnChanged += value => OnChanged?.Invoke();
            _orderedLinkedModels.OnChanged += value => OnChanged?.Invoke();
            _appliedLinkedModelId.OnChanged += value => OnChanged?.Invoke();
            _levelsPreview.OnChanged += value => OnChanged?.Invoke();
        }

        public event Action OnChanged;

        /// <summary>
        /// Empty yields null. Otherwise the levels are looked up by the entity id. If SceneBuilder
        /// is absent or the id is not in its map, null is passed to FormOrderedLevelsList.
        /// </summary>
        private static IReadOnlyList<SceneBuilder.LevelMem> GetLevelsPreview(EntityIdNamed descriptor)
        {
            if (descriptor.Equals(EntityIdNamed.Empty))
            {
                return null;
            }

            ReadOnlyCollection<SceneBuilder.LevelMem> levels = null;
            SceneBuilder.Instance?.LinkToLevelsMap.TryGetValue(descriptor.EntityId, out levels);
            return visual.scene.DBScenesManager.FormOrderedLevelsList(levels);
        }

        /// <summary>
        /// Overwrites the linked models list with the project's current one, which raises
        /// OnChanged.
        /// </summary>
        public void UpdateData()
        {
            _orderedLinkedModels.Value = ProjectManager.Instance.OrderedLinkedModels;
        }

        public bool IsAppliedDescriptorChanged()
        {
            return !_originalAppliedLinkedModelId.Equals(_appliedLinkedModelId.Value);
        }

        /// <summary>
        /// A tagging change counts only while a linked model other than Empty is applied.
        /// </summary>
        public bool IsWayOfTaggingChanged()
        {
            return !_appliedLinkedModelId.Value.Equals(EntityIdNamed.Empty) && _originalWayOfTagging != _wayOfTagging.Value;
        }
    }
}
