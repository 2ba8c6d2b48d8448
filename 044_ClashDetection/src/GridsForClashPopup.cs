/*
 * Popup that lets the user choose whether one clash uses the project's grid settings or its own
 * custom grid setup, and reports the choice back through a callback. Show builds a PopupModel,
 * stores the callback and makes the popup visible. Any model change only sets a repaint flag,
 * which Update turns into at most one Repaint per frame while the popup is visible. Hiding goes
 * through IsVisible, which disables the canvas and then calls Release to drop both the model and
 * the callback. Configure hides this popup and opens GridsCustomizationPopup, forwarding its
 * result to the same callback.
 */
using System;
using System.Collections.Generic;
using aux;
using clashes;
using ClashDetection;
using UnityEngine;
using UnityEngine.UI;
using input2;
using project;
using project.settings;
using UnityEngine.EventSystems;
using ralveto;
using ui5;
using EntityIdNamed = ralveto.Project.Props5.EntityIdNamed;
using Object = UnityEngine.Object;

[RequireComponent(typeof(Canvas))]
public sealed class GridsForClashPopup : UIBehaviour, IToggleConsumer, IConsumer, IPopupVisible {
    #region View

    private Canvas holder;

    [Header("Common")]
    [SerializeField] private Text clashTitleElement;
    [SerializeField] private Area5 okElement;
    [SerializeField] private Area5 cancelElement;
    
    [Header("Content")]
    [SerializeField] private ui5.RadioGroup5 wayOfSpecializationElement;

    [Header("Configuration")]
    [SerializeField] private Text informationElement;
    [SerializeField] private Text proximityElement;
    [Space]
    [SerializeField] private Area5 configureElement;
    [SerializeField] private Text configureTitleElement;
    
    [Space]
    [SerializeField] private Text warningElement;

    public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();
    IGetEventedProperty<bool> IPopupVisible.VisibleProp => IsVisible;

    /// <summary>
    /// Runs the will-appear and will-disappear hooks before the canvas is toggled and the
    /// did-appear and did-disappear hooks after. On hide, OnViewDidDisappear calls Release, which
    /// nulls applyHandler, so any click handler that needs the callback must read it before setting
    /// IsVisible to false.
    /// </summary>
    private void UpdateVisibility(bool value) {
        if (!value) {
            OnViewWillDisappear();
        } else {
            OnViewWillAppear();
        }
        holder.enabled = value;
        if (value) {
            OnViewDidAppear();
        } else {
            OnViewDidDisappear();
        }
    }

    private void OnViewWillAppear() {
        HelperV5.HackRefreshCanvasPixelPerfect(holder);
    }

    private void OnViewDidAppear() {
        this.FireRepaintRequest();
    }

    private void OnViewWillDisappear() {
    }

    private void OnViewDidDisappear() {
        this.Release();
    }

    private void FireRepaintRequest() {
        this._doesNeedRepaint = true;
    }

    /// <summary>
    /// Reads everything through Model with null checks so that a repaint with no model still works.
    /// The title then formats with a null argument, the radio group gets a value matching neither
    /// enum member, and FormInformationText reports NO_CONFIG.
    /// </summary>
    private void Repaint() {
        // titleElement
        var template = aux.UserText.GetLocalizedString("Grids for {0}");
        clashTitleElement.text = string.Format(template, this.Model?.ClashTitle.Value);

        // wayOfSpesialization
        wayOfSpecializationElement.SelectedItem = this.Model == null ? ulong.MaxValue : (ulong)this.Model.WayOfSpesialization.Value;
        
        // information
        var (information, proximity, state) = FormInformationText(
            this.Model?.WayOfSpesialization.Value, this.Model?.AppliedLinkedModelDescriptors, this.Model?.MultiTaggingGap
        );
        informationElement.text = information;

        // configureElement
        configureTitleElement.text = FormConfigureElementTitle(
            this.Model?.WayOfSpesialization.Value, this.Model?.AppliedLinkedModelDescriptors
        );

        // A null model compares unequal to the enum value, so the proximity text is hidden when
        // there is no model.
        var isProximityEnabled = this.Model?.WayOfTagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity;
        proximityElement.text = proximity;
        proximityElement.gameObject.SetActive(isProximityEnabled);
        
        // Configure is offered for custom grids, or for project grids only when the project
        // enables the PROJECT_GRIDS operation; otherwise the warning is shown in its place.
        var isConfigureEnabled = this.Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom ||
                                 LoadedProject.Instance?.IsEnable(vim.Marker.OP.PROJECT_GRIDS, true) == true;
        configureElement.gameObject.SetActive(isConfigureEnabled);
        warningElement.gameObject.SetActive(!isConfigureEnabled);
        
        // okButton
        var canApply = state != ModelStateHelper.GridsState.NO_CONFIG && this.Model?.IsWayOfSpesializationChanged == true;
        okElement.interactable = canApply;
    }

    #endregion

    #region Compulse functions

    /// <summary>
    /// Returns the information text, the proximity text and the grids state. A null way gives empty
    /// strings and NO_CONFIG, which also keeps OK disabled. ModelStateHelper builds the message
    /// from the descriptors and the gap; the ANY_MISSING and NO_CONFIG states are then recoloured
    /// with a second colour.
    /// </summary>
    private static (string, string, ModelStateHelper.GridsState) FormInformationText(PopupModel.WayOfSpesializationEnum? wayOfSpecialization, IReadOnlyCollection<EntityIdNamed> appliedDescriptors, float? multiTaggingGap) {
        if (wayOfSpecialization == null) {
            return (string.Empty, string.Empty, ModelStateHelper.GridsState.NO_CONFIG);
        }

        var defaultColor = "2B2B2BFF";
        var isProject = wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project;
        var (state, information, proximity) =
            ModelStateHelper.GetGridsMessage(appliedDescriptors, multiTaggingGap, isProject, defaultColor);
        if (state is ModelStateHelper.GridsState.ANY_MISSING or ModelStateHelper.GridsState.NO_CONFIG) {
            information = ModelStateHelper.FormatByColor(information, "FF8C19FF");
        }
        return (information, proximity, state);
    }

    /// <summary>
    /// A null descriptor list means nothing is set up yet, so the title reads "Configure"; any
    /// list, even an empty one, gives "Edit". The way chooses the "project" or "custom" wording.
    /// </summary>
    private static string FormConfigureElementTitle(PopupModel.WayOfSpesializationEnum? wayOfSpecialization, IList<EntityIdNamed> appliedLinkedModelIds) {
        if (wayOfSpecialization == null) {
            return string.Empty;
        }
        if (appliedLinkedModelIds == null) {
            return wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project ?
                aux.UserText.GetLocalizedString("Configure project grids") :
                aux.UserText.GetLocalizedString("Configure custom grids");
        }
        return wayOfSpecialization == PopupModel.WayOfSpesializationEnum.Project ?
            aux.UserText.GetLocalizedString("Edit project grids") :
            aux.UserText.GetLocalizedString("Edit custom grids");
    }

    #endregion

    #region Model

    private PopupModel _model;

    /// <summary>
    /// Setting the same reference does nothing. Otherwise the old model is unsubscribed before the
    /// new one is subscribed, so a released model can no longer trigger repaints. Every real
    /// change, including a change to null, requests a repaint.
    /// </summary>
    private PopupModel Model {
        get => _model;
        set {
            if (ReferenceEquals(_model, value)) {
                return;
            }

            if (_model != null) {
                _model.OnChanged -= FireRepaintRequest;
            }

            _model = value;
            
            if (_model != null) {
                _model.OnChanged += FireRepaintRequest;
            }

            FireRepaintRequest();
        }
    }

    #endregion

    #region Public functions

    /// <summary>
    /// The callback receives, in order, whether the custom way was chosen, the way of tagging, the
    /// multi-tagging gap and the linked-model descriptors.
    /// </summary>
    private event Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler;

    /// <summary>
    /// The holder is fetched here because UpdateVisibility, called at the end of this method, uses
    /// it.
    /// </summary>
    protected override void Start() {
        base.Start();
        holder = GetComponent<Canvas>();

        hotkeys = InitializeHotkeys();

        wayOfSpecializationElement.OnItemWasClicked += id => {
            if (this.Model == null) {
                return;
            }

            // Radio item ids map to the enum, and Project is used when an id doesn't convert. The
            // change raises the model's OnChanged event, which leads to a repaint.
            this.Model.WayOfSpesialization.Value = EnumUtil.FromInt(id, PopupModel.WayOfSpesializationEnum.Project);
        };

        configureElement.onPointerClickWasOccurred += data => {
            var isCustomCpecialization = this.Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom;
            var orderedLinkedModels = ProjectManager.Instance.OrderedLinkedModels;
            var linkedModelDescriptors = this.Model?.AppliedLinkedModelDescriptors;
            var wayOfTagging = this.Model?.WayOfTagging ?? WayOfGridTaggingEnum.Default;
            var multiTaggingGap = this.Model?.MultiTaggingGap ?? 0;
            var title = this.Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom ?
                this.Model.ClashTitle.Value : string.Empty;
            // The callback and the custom flag are captured before hiding, because hiding calls
            // Release, which clears applyHandler and Model before the customization popup reports
            // back.
            var applyHandlerCache = applyHandler;
            var customizationPopupApplyHandler = new Action<List<EntityIdNamed>, WayOfGridTaggingEnum, float>(
                (descriptors, tagging, gap) => {
                    applyHandlerCache?.Invoke(isCustomCpecialization, tagging, gap, descriptors);
                });
            IsVisible.Value = false;
            GridsCustomizationPopup.Instance.Show(title, wayOfTagging, multiTaggingGap, orderedLinkedModels, linkedModelDescriptors, customizationPopupApplyHandler);
        };

        okElement.onPointerClickWasOccurred += data => {
            var isCustomCpecialization = this.Model?.WayOfSpesialization.Value == PopupModel.WayOfSpesializationEnum.Custom;
            var wayOfTagging = this.Model?.WayOfTagging ?? WayOfGridTaggingEnum.Default;
            var multiTaggingGap = this.Model?.MultiTaggingGap ?? 0;
            var linkedModelDescriptors = this.Model?.AppliedLinkedModelDescriptors;
            // The callback is invoked before hiding; in the other order Release would already have
            // nulled it.
            this.applyHandler?.Invoke(isCustomCpecialization, wayOfTagging, multiTaggingGap, linkedModelDescriptors);
            IsVisible.Value = false;
        };

        cancelElement.onPointerClickWasOccurred += data => {
            IsVisible.Value = false;
        };

        IsVisible.OnChanged += UpdateVisibility;
        iGUIHelper.RegisterUI5Msg(IsVisible);
        UIHelper.InitializeGestureSystemOnPanel3d(holder);
        UpdateVisibility(IsVisible.Value);
    }

    /// <summary>
    /// Repaints are deferred while hidden. The flag set by Release stays pending until the next
    /// Show makes the popup visible again.
    /// </summary>
    private void Update() {
        if (!IsVisible.Value) {
            return;
        }
        if (this._doesNeedRepaint) {
            this.Repaint();
            this._doesNeedRepaint = false;
        }
    }

    public void Show(string clashTitle, bool isCustomConfiguration,WayOfGridTaggingEnum customWayOfTagging, float customMultiTaggingGap,
        List<EntityIdNamed> customApplyedDescriptors, Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler) {
        // The handler and the model are set before IsVisible, so the did-appear repaint sees the
        // new state.
        this.applyHandler = applyHandler;
        this.Model = new PopupModel(clashTitle, isCustomConfiguration, customWayOfTagging, customMultiTaggingGap, customApplyedDescriptors);
        IsVisible.Value = true;
    }

    private void Release() {
        this.Model = null;
        this.applyHandler = null;
    }

    #endregion

    #region Singleton

    public static GridsForClashPopup Instance => Singleton<GridsForClashPopup>.Instance;
    public static bool IsViewInstantiated => Singleton<GridsForClashPopup>.IsInstantiated();

    #endregion

    #region View Model

    private bool _doesNeedRepaint;

    /// <summary>
    /// Holds the clash's editable state. Each evented property raises the single OnChanged event,
    /// which the popup turns into a repaint request.
    /// </summary>
    private sealed class PopupModel {
        public event Action OnChanged;

        public readonly IEventedProperty<string> ClashTitle = new EventedProperty<string>();
        public readonly IEventedProperty<WayOfSpesializationEnum> WayOfSpesialization = new EventedProperty<WayOfSpesializationEnum>();
        public readonly IEventedProperty<WayOfGridTaggingEnum> CustomWayOfTagging = new EventedProperty<WayOfGridTaggingEnum>();
        public readonly IEventedProperty<float> CustomMultiTaggingGap = new EventedProperty<float>();
        public readonly IEventedProperty<List<EntityIdNamed>> CustomAppliedLinkedDescriptors = new EventedProperty<List<EntityIdNamed>>();
        private readonly WayOfSpesializationEnum _originalWayOfSpesialization;

        public PopupModel(string clashTitle, bool isCustomConfiguration, WayOfGridTaggingEnum customWayOfTagging, float customMultiTaggingGap, List<EntityIdNamed> customAppliedDescriptors) {
            // Handlers are attached before the initial values are assigned, so those assignments
            // do raise OnChanged. Nothing outside is subscribed yet, because the Model setter
            // subscribes only after construction.
            ClashTitle.OnChanged += value => {
                OnChanged?.Invoke();
            };

            WayOfSpesialization.OnChanged += value => {
                OnChanged?.Invoke();
            };

            CustomAppliedLinkedDescriptors.OnChanged += value => {
                OnChanged?.Invoke();
            };

            CustomMultiTaggingGap.OnChanged += value => {
                OnChanged?.Invoke();
            };
            
            CustomWayOfTagging.OnChanged += value => {
                OnChanged?.Invoke();
            };

            ClashTitle.Value = clashTitle;
            // The starting way is kept so that IsWayOfSpesializationChanged can compare the user's
            // choice against it.
            _originalWayOfSpesialization = isCustomConfiguration ? WayOfSpesializationEnum.Custom : WayOfSpesializationEnum.Project;
            WayOfSpesialization.Value = _originalWayOfSpesialization;
            CustomAppliedLinkedDescriptors.Value = customAppliedDescriptors;
            CustomWayOfTagging.Value = customWayOfTagging;
            CustomMultiTaggingGap.Value = customMultiTaggingGap;
        }

        /// <summary>
        /// For the Project way this reads the current project grid settings on every call, ignoring
        /// the stored custom values; only the Custom way returns CustomWayOfTagging.
        /// </summary>
        public WayOfGridTaggingEnum WayOfTagging {
            get {
                if (this.WayOfSpesialization.Value != WayOfSpesializationEnum.Custom)
                    return VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity ?
                        WayOfGridTaggingEnum.StoreGridIntersectionsInProximity :
                        WayOfGridTaggingEnum.Default;

                return this.CustomWayOfTagging.Value;
            }
        }

        /// <summary>
        /// Follows the same rule as WayOfTagging: the project proximity value for the Project way,
        /// the stored custom gap otherwise.
        /// </summary>
        public float MultiTaggingGap {
            get {
                return this.WayOfSpesialization.Value != WayOfSpesializationEnum.Custom
                    ? VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections
                    : this.CustomMultiTaggingGap.Value;
            }
        }
        
        /// <summary>
        /// For the Project way this returns the project's linked descriptors, so the Edit/Configure
        /// title and the information text reflect project settings.
        /// </summary>
        public List<EntityIdNamed> AppliedLinkedModelDescriptors {
            get {
                return this.WayOfSpesialization.Value != WayOfSpesializationEnum.Custom
                    ? VisualTabModelImpl.Instance.Grids.LinkIdNameds
                    : this.CustomAppliedLinkedDescriptors.Value;
            }
        }

        public bool IsWayOfSpesializationChanged => _originalWayOfSpesialization != WayOfSpesialization.Value;

        public enum WayOfSpesializationEnum {
            Project,
            Custom
        }
    }

    #endregion

    #region Input2

    private IEnumerable<TriggerData> hotkeys;

    /// <summary>
    /// Registers this popup as an input blocker, then binds Return to OK and Escape to Cancel.
    /// </summary>
    private IEnumerable<TriggerData> InitializeHotkeys() {
        LSingleton<Input2>.Instance.RegisterBlocker(this);

        var list = new List<TriggerData>();
        list.Add(UIHelper.Generate(okElement,
            new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        list.Add(UIHelper.Generate(cancelElement, 
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        return list;
    }

    /// <summary>
    /// After the hotkeys are matched, all remaining input is consumed, so nothing passes beyond
    /// this popup while it is active.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData) {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log) {
        log.Add(UnityHelpersShared.FullName(this));
        UIHelperShared.Fill(log, hotkeys, true);
    }

    /// <summary>
    /// The consumer is active exactly while the popup is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;

    #endregion
}
