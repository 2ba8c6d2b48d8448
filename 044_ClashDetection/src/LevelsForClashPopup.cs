/*
 * Shows a modal popup on its own Canvas where the user chooses whether a clash uses the project's
 * levels or its own custom levels and linked model, then reports the choice through a callback.
 * Show builds a PopupModel, keeps the callback and sets IsVisible, which makes UpdateVisibility
 * enable the canvas; hiding clears both again. Model changes only raise a repaint flag, and Update
 * repaints at most once per frame while the popup is visible. The Configure button hides this
 * popup and opens LevelsCustomizationPopup, passing that popup's result on to the same callback;
 * OK reports the current choice and closes, Cancel just closes, and Return and Escape are
 * registered as their hotkeys.
 */
using ClashDetection;
using System;
using System.Collections.Generic;
using aux;
using clashes;
using input2;
using project;
using project.settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project.Props5;
using static vim.Marker;
using static aux.ModelStateHelper;
using ui5;

[RequireComponent(typeof(Canvas))]
public sealed class LevelsForClashPopup : UIBehaviour, IToggleConsumer, ClashDetection.IPopupVisible
{	
	/// <summary>
	/// The Canvas this component requires; Start assigns it before its first UpdateVisibility call,
	/// which needs it.
	/// </summary>
	private Canvas holder;
	
	[Header("Common")]
	[SerializeField] private Text clashTitleElement;
	[SerializeField] private Area5 okElement;
	[SerializeField] private Area5 cancelElement;

	[Header("Content")]
	[SerializeField] private ui5.RadioGroup5 wayOfSpecializationElement;
	
	[Header("Configuration")]
	[SerializeField] private Text informationElement;
	[SerializeField] private Text additionalDataElement;
	[Space]
	[SerializeField] private Area5 configureElement;
	[SerializeField] private Text configureTitleElement;
	[Space]
	[SerializeField] private Text warningElement;

	/// <summary>
	/// The single switch for showing the popup: every button handler closes the popup by setting it
	/// false, and Start subscribes UpdateVisibility to it.
	/// </summary>
	public readonly IEventedProperty<bool> IsVisible = new EventedProperty<bool>();

    #region ClashDetection.IPopupVisible

    IGetEventedProperty<bool> ClashDetection.IPopupVisible.VisibleProp => IsVisible;

    #endregion

    #region [   visibility management   ]

    /// <summary>
    /// The pixel-perfect refresh runs before the canvas is enabled, and Release runs only after the
    /// canvas is disabled, so a hidden popup holds no model or callback.
    /// </summary>
    private void UpdateVisibility(bool value)
	{
		if (!value) OnViewWillDisappear();
		else OnViewWillAppear();
		
		holder.enabled = value;
		
		if (value) OnViewDidAppear();
        else OnViewDidDisappear();
	}

	private void OnViewWillAppear()
	{
		HelperV5.HackRefreshCanvasPixelPerfect(holder);
	}
	
	private void OnViewDidAppear()
	{
		// Only sets a flag; the actual Repaint happens in the next Update while the popup is
		// visible.
		FireRepaintRequest();
	}
	
	private void OnViewWillDisappear() {}
	
	private void OnViewDidDisappear()
	{
		// Clearing Model also raises a repaint request, which Update ignores while the popup is
		// hidden.
		Release();
	}

    #endregion

    #region [   Repaint   ]

    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    /// <summary>
    /// Rebuilds every text and control state from Model. With no model the title is formatted with
    /// an empty argument, and the other values fall back to their defaults.
    /// </summary>
    private void Repaint()
	{
		string wayOfvalue = UserText.GetLocalizedString("Levels for {0}");
		clashTitleElement.text = string.Format(wayOfvalue, Model?.ClashTitle.Value);
		
		// The radio group uses the enum's int value as its item id: ProjectLevels is 0 and
		// CustomLevel is 1.
		wayOfSpecializationElement.SelectedItem = (ulong) (Model == null ? -1 : (int) Model.WayOfLevelSpesialization.Value);
		
		var selectedWayOfSpecialization = Model?.WayOfLevelSpesialization.Value; 
		var selectedLinkedModel = Model?.AppliedLinkedModelDescriptor;
		// In project mode WayOfTagging comes from the global level settings, so this flag follows
		// those settings rather than the custom value.
		bool isAboveTaggingMode = (Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default) == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact;
		string totalMessage = string.Empty;
		var headerColor = "2B2B2BFF";
		// Levels count as required only in project-levels mode; GetLevelsMessage combines this
		// with the applied linked model to pick the state and the two texts.
		bool levelsAreRequired = Model?.WayOfLevelSpesialization.Value 
			== PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels;
		
		var (levelsState, information, additionalData) =
			ModelStateHelper.GetLevelsMessage(selectedLinkedModel, levelsAreRequired, isAboveTaggingMode, headerColor, totalMessage);
		
		// Missing levels and a missing configuration are recoloured so they stand apart from the
		// header colour passed in above.
		if (levelsState == LevelsState.MISSING || levelsState == LevelsState.NO_CONFIG)
		{
			information = ModelStateHelper.FormatByColor(information, "FF8C19FF");
		}

		informationElement.text = information;
		additionalDataElement.text = additionalData;
		
		// Configure is available in custom mode regardless of the project, and in project mode
		// only when the project enables SECTIONS; otherwise the warning text takes its place.
		bool isConfigurationAllowed = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel || LoadedProject.Instance?.IsEnable(OP.SECTIONS) == true;
		configureElement.gameObject.SetActive(isConfigurationAllowed);
		warningElement.gameObject.SetActive(!isConfigurationAllowed);
		
		configureTitleElement.text = FormConfigureElementTitle(selectedWayOfSpecialization, selectedLinkedModel);
		
		// OK is enabled only when a level configuration exists and the mode differs from the one
		// passed to Show. Example: opening with isCustomConfiguration false and leaving
		// ProjectLevels selected keeps OK disabled.
		okElement.interactable = levelsState != LevelsState.NO_CONFIG && Model?.IsWayOfSpesializationChanged == true;
	}

	/// <summary>
	/// Returns empty when no mode is given. Otherwise it returns an Edit caption when a descriptor
	/// value is present and a Configure caption when it is absent, each worded for project or
	/// custom levels.
	/// </summary>
	private static string FormConfigureElementTitle(PopupModel.WayOfLevelSpesializtionEnum? wayOfSpecialization, EntityIdNamed? appliedLinkedModelId)
	{
		if (!wayOfSpecialization.HasValue) return string.Empty;

		if (appliedLinkedModelId.HasValue)
		{
			return wayOfSpecialization == PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels
				? UserText.GetLocalizedString("Edit project levels")
				: UserText.GetLocalizedString("Edit custom levels");
		}

		return wayOfSpecialization == PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels
			? UserText.GetLocalizedString("Configure project levels")
			: UserText.GetLocalizedString("Configure custom levels");
	}

	#endregion
	
	#region [   MVP   ]

	/// <summary>
	/// Set by FireRepaintRequest and cleared by Update after Repaint, so many model changes in one
	/// frame lead to a single repaint.
	/// </summary>
	private bool _doesNeedRepaint;
	/// <summary>
	/// The callback from Show; it receives whether custom levels were chosen, the way of tagging
	/// and the linked model descriptor. Release clears it when the popup hides.
	/// </summary>
	private event Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler;
	private PopupModel _model;
	/// <summary>
	/// The setter moves the OnChanged subscription from the old model to the new one, so a
	/// discarded model can no longer request repaints, and it requests a repaint for the swap
	/// itself. Assigning the same instance does nothing.
	/// </summary>
	private PopupModel Model
	{
		get => _model;
		set
		{
			if (_model == value) return;
			if (_model != null) _model.OnChanged -= FireRepaintRequest;
			_model = value;
			if (_model != null) _model.OnChanged += FireRepaintRequest;
			FireRepaintRequest();
		}
	}

	#endregion

    #region [   MonoBehaviour(Unity) delegates   ]

    /// <summary>
    /// Gets the canvas, registers hotkeys and the button handlers, then applies the current
    /// IsVisible value once so the canvas starts in the matching state.
    /// </summary>
    protected override void Start()
	{
		base.Start();
		holder = GetComponent<Canvas>();
		hotkeys = InitializeHotkeys();
	
		wayOfSpecializationElement.OnItemWasClicked += id =>
		{
			if (Model == null) return;
			// The clicked item id is mapped back to the enum, with ProjectLevels as the fallback;
			// the property change fires OnChanged and so leads to a repaint.
			Model.WayOfLevelSpesialization.Value = EnumUtil.FromInt<PopupModel.WayOfLevelSpesializtionEnum>(id, PopupModel.WayOfLevelSpesializtionEnum.ProjectLevels); 
		};
		
		configureElement.onPointerClickWasOccurred += _ =>
		{
			// Everything needed is read here, before IsVisible goes false below, because hiding
			// calls Release and clears Model and applyHandler.
			var isCustomCpecialization = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel;
			var orderedmodels = ProjectManager.Instance.OrderedLinkedModels;
			var appliedDescriptor = Model?.AppliedLinkedModelDescriptor ?? EntityIdNamed.Empty;
			var wayOfTagging = Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default;
			// The clash title is passed only in custom mode; project levels are opened with an
			// empty title.
			var clashTitle = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel ? Model.ClashTitle.Value : string.Empty;
			
			//HACK To save correct data this method connot be called  inside of inner callback. Such approach makes applyHandler pass correct entity descriptor and way of tagging
			var applyHandlerCache = applyHandler;
			Action<EntityIdNamed, WayOfLevelTaggingEnum> handler = (EntityIdNamed descriptor, WayOfLevelTaggingEnum tagging) =>
			{
				// The custom flag is fixed at click time, while tagging and descriptor come from
				// whatever the customization popup returns.
				applyHandlerCache?.Invoke(isCustomCpecialization, tagging, descriptor);
			};
			
			// This popup hides before the next one opens, so it releases its model first.
			IsVisible.Value = false;
			LevelsCustomizationPopup.Instance.Show(clashTitle, wayOfTagging, orderedmodels, appliedDescriptor, handler);
		};
		
		okElement.onPointerClickWasOccurred += _ =>
		{
			bool isCustomCpecialization = Model?.WayOfLevelSpesialization.Value == PopupModel.WayOfLevelSpesializtionEnum.CustomLevel;
			WayOfLevelTaggingEnum wayOfTagging = Model?.WayOfTagging ?? WayOfLevelTaggingEnum.Default;
			var appliedDescriptor = Model?.AppliedLinkedModelDescriptor ?? EntityIdNamed.Empty;
			// Reports the effective values; in project mode these come from the global level
			// settings, not from the custom fields.
			applyHandler?.Invoke(isCustomCpecialization, wayOfTagging, appliedDescriptor);
			IsVisible.Value = false;
		};
		
		cancelElement.onPointerClickWasOccurred += _ =>
		{
			IsVisible.Value = false;
		};
		
		IsVisible.OnChanged += UpdateVisibility;
		iGUIHelper.RegisterUI5Msg(IsVisible);
		UIHelper.InitializeGestureSystemOnPanel3d(holder);
		// The explicit call applies the starting value of IsVisible to the canvas.
		UpdateVisibility(IsVisible.Value);
	}

	private void Update()
	{
		// A hidden popup does not repaint; a pending flag stays set until the popup is shown.
		if (!IsVisible.Value) return;
		
		if (_doesNeedRepaint)
		{
			Repaint();
			_doesNeedRepaint = false;
		}
	}

    #endregion
	
    #region [   API   ]

    #region [   customization   ]

	/// <summary>
	/// Replaces any earlier callback and model, then shows the popup. The passed mode becomes the
	/// model's original mode, so OK stays disabled until the user changes it. The custom tagging
	/// and descriptor are kept even in project mode and take effect if the user switches to custom.
	/// </summary>
	public void Show(string clashTitle, bool isCustomConfiguration, WayOfLevelTaggingEnum customWayOfTagging, EntityIdNamed customApplyedDescriptor, Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler)
	{

		this.applyHandler = applyHandler;
		Model = new PopupModel(clashTitle, isCustomConfiguration, customWayOfTagging, customApplyedDescriptor);
		IsVisible.Value = true;
	}

	private void Release()
	{
		Model = null;
		applyHandler = null;
	}
	public static LevelsForClashPopup Instance => Singleton<LevelsForClashPopup>.Instance;
	public static bool IsViewInstantiated => Singleton<LevelsForClashPopup>.IsInstantiated();

	#endregion
	
	#endregion

	#region [   input staff   ]
	
    /// <summary>
    /// Input goes to this consumer only while the popup is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible.Value;

    private IEnumerable<TriggerData> hotkeys;
	private IEnumerable<TriggerData> InitializeHotkeys()
	{
		// Registers the popup as an input blocker; this runs once, from Start.
		LSingleton<Input2>.Instance.RegisterBlocker(this);
		var list = new List<TriggerData>();
		list.Add(UIHelper.Generate(okElement, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		list.Add(UIHelper.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		return list;
	}
    /// <summary>
    /// The hotkeys get the input first, then the rest of the input is marked as consumed.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
	    Strategy.Consume(inputData, hotkeys);
	    inputData.ConsumeAllData(); 
    }

    void IConsumer.Fill(Input2Log log)
    {
	    log.Add(UnityHelpersShared.FullName(this));
	    UIHelperShared.Fill(log, hotkeys, true);
    }
    
	#endregion

	#region [   Model   ]

	/// <summary>
	/// Holds the popup's editable state. Each property change is forwarded to the single OnChanged
	/// event, which the popup turns into a repaint request.
	/// </summary>
	private sealed class PopupModel
		{
			/// <summary>
			/// Указывает то что для данной секции будет выбран собственный набор уровней и линкованной модели
			/// - При включенном данном элементе вью формы задает свой уровни для заданной секции
			/// - При выключенным режиме разердыных секций взят набор уровней из глобальных настроек панели visual
			/// </summary>
			public	enum WayOfLevelSpesializtionEnum : int
			{
				ProjectLevels, 
				CustomLevel
			}
			
			public event Action OnChanged;
            public readonly IEventedProperty<string> ClashTitle = new EventedProperty<string>();
			public readonly IEventedProperty<WayOfLevelSpesializtionEnum> WayOfLevelSpesialization = new EventedProperty<WayOfLevelSpesializtionEnum>();
			public readonly IEventedProperty<WayOfLevelTaggingEnum> CustomWayOfTagging = new EventedProperty<WayOfLevelTaggingEnum>();
			public readonly IEventedProperty<EntityIdNamed> CustomAppliedLinkedModelDescriptor = new EventedProperty<EntityIdNamed>();
			/// <summary>
			/// The effective tagging: the custom value in custom mode; otherwise
			/// UseTheLevelAboveTheArtifact when the global level setting uses the level above the
			/// point, and Default when it does not.
			/// </summary>
			public WayOfLevelTaggingEnum WayOfTagging
            {
                get
                {
                    var wayOfTagging = WayOfLevelSpesialization.Value == WayOfLevelSpesializtionEnum.CustomLevel
                                     ? CustomWayOfTagging.Value
                                     : VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint
                                     	? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact
                                     	: WayOfLevelTaggingEnum.Default;

                    return wayOfTagging;
                }
            }

            /// <summary>
            /// The effective descriptor: the custom one in custom mode, otherwise the global
            /// level's linked model.
            /// </summary>
            public EntityIdNamed AppliedLinkedModelDescriptor
            {
                get
                {
                    var descriptor = WayOfLevelSpesialization.Value == WayOfLevelSpesializtionEnum.CustomLevel
	                    ? CustomAppliedLinkedModelDescriptor.Value
	                    : VisualTabModelImpl.Instance.Level.LinkIdNamed;

                    return descriptor;
                }
            }
			
			private readonly WayOfLevelSpesializtionEnum _originalWayOfSpesialization;
			/// <summary>
			/// True when the selected mode differs from the mode the model was created with;
			/// switching away and back makes it false again.
			/// </summary>
			public bool IsWayOfSpesializationChanged => !(_originalWayOfSpesialization == WayOfLevelSpesialization.Value);

			public PopupModel(string clashTitle, bool isCustomConfiguration, WayOfLevelTaggingEnum wayOfTagging, EntityIdNamed appliedDescriptor)
			{
				// The subscriptions come before the initial assignments, so those assignments
				// already raise OnChanged, before the popup has subscribed.
				ClashTitle.OnChanged += _ => OnChanged?.Invoke();
				WayOfLevelSpesialization.OnChanged += _ => OnChanged?.Invoke();
				CustomAppliedLinkedModelDescriptor.OnChanged += _ => OnChanged?.Invoke();
				CustomWayOfTagging.OnChanged += _ => OnChanged?.Invoke();
				
                this.ClashTitle.Value = clashTitle;			
                this._originalWayOfSpesialization = isCustomConfiguration ? WayOfLevelSpesializtionEnum.CustomLevel : WayOfLevelSpesializtionEnum.ProjectLevels;
                this.WayOfLevelSpesialization.Value = _originalWayOfSpesialization;
                this.CustomWayOfTagging.Value = wayOfTagging;
                this.CustomAppliedLinkedModelDescriptor.Value = appliedDescriptor;
			}
		}

		#endregion
}
