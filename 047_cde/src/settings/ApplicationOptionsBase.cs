using System;
using System.Linq;
using UnityEngine;
using aux;
using ralveto;
using static ExportToPdfOptions;
using Evvirel;

namespace settings
{
	/// <summary>
	/// Per-user viewer preferences. Most setters ignore a value equal to the current one and raise
	/// their change event only on a real change. The Get...Property methods wrap a plain property
	/// and its event as an IEventedProperty for binding.
	/// </summary>
	public class ApplicationOptionsBase
	{
		public const float OtherMarkupsTransparency_min = 0f;
		public const float OtherMarkupsTransparency_defaultVal = 50f;
		public const float OtherMarkupsTransparency_max = 100f;
		private float _OtherMarkupsTransparency = OtherMarkupsTransparency_defaultVal;

		public float OtherMarkupsTransparency
		{
			get
			{
				return _OtherMarkupsTransparency;
			}

			set
			{
				// The value is clamped before the equality check. Any out-of-range value collapses
				// to a bound, so for example 150 becomes 100 and raises no event if 100 is already
				// stored.
				value = Mathf.Clamp(value, OtherMarkupsTransparency_min, OtherMarkupsTransparency_max);

				if (_OtherMarkupsTransparency == value)
					return;

				_OtherMarkupsTransparency = value;

				OnOtherMarkupsTransparencyChanged?.Invoke(_OtherMarkupsTransparency);
			}
		}

		public event Action<float> OnOtherMarkupsTransparencyChanged;

		private float _OtherMarkupsTransparencyEditMarkups = OtherMarkupsTransparency_defaultVal;

		public readonly EventedProperty<bool> LockViewpointsAppearance = new EventedProperty<bool>(true);

		public float OtherMarkupsTransparencyEditMarkups
		{
			get
			{
				return _OtherMarkupsTransparencyEditMarkups;
			}

			set
			{
				// The same 0–100 clamp and no-event-on-equal rule applies as for
				// OtherMarkupsTransparency. The two values are stored and reported independently.
				value = Mathf.Clamp(value, OtherMarkupsTransparency_min, OtherMarkupsTransparency_max);

				if (_OtherMarkupsTransparencyEditMarkups == value)
					return;

				_OtherMarkupsTransparencyEditMarkups = value;

				OnOtherMarkupsTransparencyEditMarkupsChanged?.Invoke(_OtherMarkupsTransparencyEditMarkups);
			}
		}

		public event Action<float> OnOtherMarkupsTransparencyEditMarkupsChanged;


		private IssuesIncluded _exportToPdfMarkupsState = default;
		public IssuesIncluded exportToPdfIssuesState
		{
			get
			{
				return _exportToPdfMarkupsState;
			}
			set
			{
				if (_exportToPdfMarkupsState != value)
				{
					_exportToPdfMarkupsState = value;
				}
			}
		}

		/// <summary>
		/// The PDF export setters store the new value without raising any event. Readers must query
		/// these values at export time.
		/// </summary>
		private int _exportToPdfPinSize = 20;

		public int exportToPdfIssuePinSize
		{
			get
			{
				return _exportToPdfPinSize;
			}
			set
			{
				if (_exportToPdfPinSize != value)
				{
					_exportToPdfPinSize = value;
				}
			}
		}

		private IssuesFormat _exportToPdfIssuesFormat = default;
		public IssuesFormat exportToPdfIssuesFormat
		{
			get
			{
				return _exportToPdfIssuesFormat;
			}
			set
			{
				if (_exportToPdfIssuesFormat != value)
				{
					_exportToPdfIssuesFormat = value;
				}
			}
		}

		private PDFFormat _exportToPdfFormat = default;
		public PDFFormat exportToPdfFormat
		{
			get
			{
				return _exportToPdfFormat;
			}
			set
			{
				if (_exportToPdfFormat != value)
				{
					_exportToPdfFormat = value;
				}
			}
		}

		public enum VideoResolutionEnum
		{
			None = -1,
			P360,
			P480,
			P540,
			P720,
			P1080,
		}

		public const NavigationModeEnum DEFAULT_NAVIGATION = NavigationModeEnum.Hybrid;
		private NavigationModeEnum _navigationMode = DEFAULT_NAVIGATION;
		private bool _navigationEnable = true;

		private IEventedProperty<NavigationModeEnum> _navigationModeEventedProperty;

		public readonly EventedProperty<UnitsEnum> LinearUnits = new EventedProperty<UnitsEnum>(UnitsEnum.Feet_And_Inches);

		public EventedProperty<AngularUnitsEnum> AngularUnits = new EventedProperty<AngularUnitsEnum>(AngularUnitsEnum.Degrees);
		public EventedProperty<MeterAccuracyEnum> DecimalPrecision = new EventedProperty<MeterAccuracyEnum>(MeterAccuracyEnum.METER_0001);

		public const MeterAccuracyEnum DecmalPrecisionMin = MeterAccuracyEnum.METER_1;

		public const MeterAccuracyEnum DecmalPrecisionMax = MeterAccuracyEnum.METER_0000001;

		public EventedProperty<FeetAccuracyEnum> FractionPrecision2 = new EventedProperty<FeetAccuracyEnum>(FeetAccuracyEnum.FEET_INCH_32);

		#region StampListMode

		/// <summary>
		/// The setters for these display options store the value with no equality check and no
		/// event.
		/// </summary>
		private settings.StampListMode _StampListMode = settings.StampListMode.FULL_LIST;

		public settings.StampListMode StampListMode
		{
			get
			{
				return _StampListMode;
			}
			set
			{
				_StampListMode = value;
			}
		}

		#endregion

		#region IsRegularIssuePin2DVisibleOnCreation

		private bool _IsRegularIssuePin2DVisibleOnCreation = true;

		public bool IsRegularIssuePin2DVisibleOnCreation
		{
			get
			{
				return _IsRegularIssuePin2DVisibleOnCreation;
			}
			set
			{
				_IsRegularIssuePin2DVisibleOnCreation = value;
			}
		}

		#endregion

		#region IsRegularIssuePin3DVisibleOnScreenshot

		private bool _IsRegularIssuePin3DVisibleOnScreenshot = true;

		public bool IsRegularIssuePin3DVisibleOnScreenshot
		{
			get
			{
				return _IsRegularIssuePin3DVisibleOnScreenshot;
			}
			set
			{
				_IsRegularIssuePin3DVisibleOnScreenshot = value;
			}
		}

		#endregion

		#region RegularIssuePinSize

		private float _RegularIssuePinSize = 0.75f;

		public float RegularIssuePinSize
		{
			get
			{
				return _RegularIssuePinSize;
			}
			set
			{
				_RegularIssuePinSize = value;
			}
		}

		#endregion

		#region StampSize

		private float _StampSize = 0.75f;

		public float StampSize
		{
			get
			{
				return _StampSize;
			}
			set
			{
				_StampSize = value;
			}
		}

		#endregion

		#region NavigationEnable

		/// <summary>
		/// No event is raised here. Listeners must read NavigationEnable when they need it.
		/// </summary>
		public bool NavigationEnable
		{
			get
			{
				return _navigationEnable;
			}
			set
			{
				if (_navigationEnable == value)
					return;

				_navigationEnable = value;
			}
		}

		#endregion

		#region IsGameNavigation

		[NonSerializedProperty]
		public bool IsGameNavigation => NavigationMode == NavigationModeEnum.Game ||
																		!RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode;

		#endregion

		#region NavigationMode

		[NonSerializedProperty]
		public NavigationModeEnum NavigationModeSilent
		{
			private get
			{
				return _navigationMode;
			}
			set
			{
				if (_navigationMode == value)
					return;

				_navigationMode = value;
			}

		}

		/// <summary>
		/// The wrapper is created once on first call and the same instance is returned afterwards.
		/// </summary>
		public IEventedProperty<NavigationModeEnum> GetNavigationModeProperty()
		{
			if (_navigationModeEventedProperty != null)
				return _navigationModeEventedProperty;

			return _navigationModeEventedProperty = new EventedPropertyFromEventOperator<NavigationModeEnum>(
				getterFunction: () => NavigationMode,
				setterAction: (val) => NavigationMode = val,
				onChangedSubscription: (updateCallback) => NavigationModeChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => NavigationModeChanged -= updateCallback
			);
		}

		public NavigationModeEnum NavigationMode
		{
			get
			{
				return NavigationModeSilent;
			}
			set
			{
				// The previous value is captured before storing so handlers receive both the old
				// and the new mode. Setting NavigationModeSilent instead changes the mode without
				// raising any event.
				if (NavigationModeSilent == value)
					return;

				var prevValue = NavigationModeSilent;
				NavigationModeSilent = value;

				NavigationModeChanged?.Invoke(prevValue, value);
			}
		}

		public event Action<NavigationModeEnum, NavigationModeEnum> NavigationModeChanged;

		#endregion

		#region SlopeUnits

		private SlopeUnitsEnum _slopeUnits = SlopeUnitsEnum.Rise1000;

		public SlopeUnitsEnum SlopeUnits
		{
			get
			{
				return _slopeUnits;
			}
			set
			{
				if (_slopeUnits == value)
					return;

				_slopeUnits = value;

				SlopeUnitsChanged?.Invoke(_slopeUnits);
			}
		}

		public event Action<SlopeUnitsEnum> SlopeUnitsChanged;

		#endregion

		#region IsRTLEnabled

		private bool _isRTLEnabled;

		private IEventedProperty<bool> _isRTLEnabledEventedProperty;

		public bool IsRTLEnabled
		{
			get
			{
				return _isRTLEnabled;
			}
			set
			{
				if (_isRTLEnabled == value)
					return;

				Debug.LogFormat("IsRTLEnabled: {0} => {1}", _isRTLEnabled, value);

				_isRTLEnabled = value;

				// This event is raised before the language bounce below. Handlers already see the
				// new RTL flag by the time the strings are reloaded.
				OnIsRTLEnabledWasChanged?.Invoke();

				var currentLang = CurrentLanguage.Value;
				// Of the two languages, this picks whichever differs from the current one. The
				// temporary value therefore never equals the value being restored, so both
				// assignments below are real changes.
				var intermediateLangId = (currentLang == Languages.EnglishUSA.LanguageId)
				    ? Languages.German.LanguageId
				    : Languages.EnglishUSA.LanguageId;

				// Временно меняем на промежуточный язык
				CurrentLanguage.Value = intermediateLangId;

				// И сразу возвращаем обратно текущий язык
				// Это гарантирует, что OnChanged сработает, перезагружая строки
				CurrentLanguage.Value = currentLang;
			}
		}

		public event Action OnIsRTLEnabledWasChanged;

		public IEventedProperty<bool> GetIsRTLEnabledProperty()
		{
			if (_isRTLEnabledEventedProperty != null)
				return _isRTLEnabledEventedProperty;

			return _isRTLEnabledEventedProperty = new EventedPropertyFromEventOperator<bool>(
				getterFunction: () => IsRTLEnabled,
				setterAction: (mode) => IsRTLEnabled = mode,
				onChangedSubscription: (updateValueCallback) => OnIsRTLEnabledWasChanged += updateValueCallback,
				onChangedUnsubscription: (updateValueCallback) => OnIsRTLEnabledWasChanged -= updateValueCallback
			);
		}

		#endregion


		#region SpecifyLinksEachTimeProjectOpens
		private const bool SpecifyLinksEachTimeProjectOpensDefaultValue = false;
		public readonly EventedProperty<bool> SpecifyLinksEachTimeProjectOpens = new EventedProperty<bool>(SpecifyLinksEachTimeProjectOpensDefaultValue);
		#endregion

		#region Sensitivity

		public const float inertiaDefault = 0.5f;
		public const float InertiaMin = 0f;
		public const float InertiaMax = 1f;
		/// <summary>
		/// Inertia is held within 0–1 by the property itself, starting at 0.5.
		/// </summary>
		public readonly EventedPropertyWithLimits<float> Inertia = new EventedPropertyWithLimits<float>(inertiaDefault, InertiaMin, InertiaMax);

		public const float MouseSensitivityMin = 0f;
		public const float MouseSensitivityMax = 2f;
		private float _mouseSensitivity = 0.35f;

		public float MouseSensitivity
		{
			get
			{
				return _mouseSensitivity;
			}
			set
			{
				// Approximately filters out float noise, so a slider emitting nearly identical
				// values does not flood subscribers with events.
				if (Mathf.Approximately(_mouseSensitivity, value))
					return;

				_mouseSensitivity = value;

				MouseSensitivityChanged?.Invoke(_mouseSensitivity);
			}
		}

		public event Action<float> MouseSensitivityChanged;

		private IEventedProperty<float> _mouseSensitivityEventedProperty;

		public IEventedProperty<float> GetMouseSensitivityProperty()
		{
			if (_mouseSensitivityEventedProperty != null)
				return _mouseSensitivityEventedProperty;

			return _mouseSensitivityEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => MouseSensitivity,
				setterAction: (val) => MouseSensitivity = val,
				onChangedSubscription: (updateCallback) => MouseSensitivityChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => MouseSensitivityChanged -= updateCallback
			);
		}

		public const float KeyboardSensitivityMin = 0f;
		public const float KeyboardSensitivityMax = 2f;
		private float _keyboardSensitivity = 0.5f;

		public float KeyboardSensitivity
		{
			get
			{
				return _keyboardSensitivity;
			}
			set
			{
				if (Mathf.Approximately(_keyboardSensitivity, value))
					return;

				_keyboardSensitivity = value;

				FlySensitivityChanged?.Invoke(_keyboardSensitivity);
			}
		}

		public event Action<float> FlySensitivityChanged;

		private IEventedProperty<float> _keyboardSensitivityEventedProperty;

		public IEventedProperty<float> GetKeyboardSensitivityProperty()
		{
			if (_keyboardSensitivityEventedProperty != null)
				return _keyboardSensitivityEventedProperty;

			return _keyboardSensitivityEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => KeyboardSensitivity,
				setterAction: (val) => KeyboardSensitivity = val,
				onChangedSubscription: (updateCallback) => FlySensitivityChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => FlySensitivityChanged -= updateCallback
			);
		}

		public const float minSpeedFactor = 0.001f;
		public const float maxSpeedFactor = 1000f;

		private const float walkDefault = 0.7f;
		public const float WalkSensitivityMin = 0f;
		public const float WalkSensitivityMax = 2f;

		[SerializeField]
		private readonly EventedProperty<float> WalkSensitivity = new EventedProperty<float>(walkDefault);

		[NonSerializedProperty]
		public IEventedProperty<float> GetWalkSensitivity => WalkSensitivity;

		public EventedProperty<bool> MouseInvertionVertical = new EventedProperty<bool>(default);

		public EventedProperty<bool> MouseInvertionHorizontal = new EventedProperty<bool>(default);

		public void SetWalkSensitivity(float value)
		{
			// The clamp uses minSpeedFactor and maxSpeedFactor (0.001–1000), not
			// WalkSensitivityMin and WalkSensitivityMax. A value of 0 is therefore stored as
			// 0.001.
			WalkSensitivity.Value = Mathf.Clamp(value, minSpeedFactor, maxSpeedFactor);
		}

		public EventedProperty<bool> LeftHander = new EventedProperty<bool>();

		public const float ZoomSensitivityMin = 0f;
		public const float ZoomSensitivityMax = 1f;
		private float _zoomSensitivity = 0.5f;

		public float ZoomSensitivity
		{
			get
			{
				return _zoomSensitivity;
			}
			set
			{
				if (Mathf.Approximately(_zoomSensitivity, value))
					return;

				_zoomSensitivity = value;

				ZoomSensitivityChanged?.Invoke(_zoomSensitivity);
			}
		}

		public event Action<float> ZoomSensitivityChanged;

		public readonly EventedProperty<bool> clickTransparent = new EventedProperty<bool>(true);

		#endregion

		#region widget

		public readonly EventedProperty<bool> widget3dXYZ = new EventedProperty<bool>(true);

		#endregion

		#region Select Navigation mode on 3D view

		private bool _doesSelectNavigationMode = true;

		public bool ShowNavigationModeOn3D
		{
			get
			{
				return _doesSelectNavigationMode;
			}
			set
			{
				if (_doesSelectNavigationMode == value)
					return;

				_doesSelectNavigationMode = value;

				OnDoesSelectNavigationModeWasChanged?.Invoke(_doesSelectNavigationMode);
			}
		}

		public event Action<bool> OnDoesSelectNavigationModeWasChanged;

		#endregion

		public EventedProperty<ProjectOpener.StartupMode> StartupMode = new EventedProperty<ProjectOpener.StartupMode>(global::ProjectOpener.StartupMode.Default);


		#region Quality settings

		#region OverallQuality

		[PlayerPrefsKey("OverallQuality")]
		private QualityLevel _overallQuality = QualityLevel.Good;

		[NonSerializedProperty]
		public QualityLevel OverallQuality => _overallQuality;

		/// <summary>
		/// forceUpdate re-runs the preset even when the level is unchanged. The evented wrapper
		/// from GetOverallQualityProperty always passes true, so every set through a binding raises
		/// OverallQualityChanged and re-applies the preset.
		/// </summary>
		public void SetQualityLevel(QualityLevel value, bool forceUpdate = false)
		{
			if (_overallQuality != value || forceUpdate)
			{
				_overallQuality = value;

				// The event fires before ApplyCustomQualityLevel runs. Handlers see the new level,
				// but SSAO, shadows, anti-aliasing and render resolution still hold the previous
				// preset's values.
				OverallQualityChanged?.Invoke(_overallQuality);

				// Применяем кастомные настройки качества
				ApplyCustomQualityLevel(_overallQuality);
			}
		}

		public event Action<QualityLevel> OverallQualityChanged;

		private IEventedProperty<QualityLevel> _overallQualityEventedProperty;

		public IEventedProperty<QualityLevel> GetOverallQualityProperty()
		{
			if (_overallQualityEventedProperty != null)
				return _overallQualityEventedProperty;

			return _overallQualityEventedProperty = new EventedPropertyFromEventOperator<QualityLevel>(
				getterFunction: () => OverallQuality,
				setterAction: (val) => SetQualityLevel(val, forceUpdate: true),
				onChangedSubscription: (updateCallback) => OverallQualityChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => OverallQualityChanged -= updateCallback
			);
		}

		#endregion

		#region ScreenShotInterval

		private int _screenShotInterval = 2000;

		[NonSerializedProperty]
		public int ScreenShotInterval
		{
			get
			{
				return _screenShotInterval;
			}
			set
			{
				if (_screenShotInterval == value)
					return;

				_screenShotInterval = value;

				ScreenShotIntervalChanged?.Invoke(_screenShotInterval);
			}
		}

		public event Action<int> ScreenShotIntervalChanged;

		#endregion

		#region RenderResolution

		public readonly EventedProperty<RenderResolutionEnum> RenderResolution = new EventedProperty<RenderResolutionEnum>(RenderResolutionEnum.None);

		#endregion

		#region ImagePlanesAsBackground

		public readonly EventedProperty<bool> EnableTexturesIn3D = new EventedProperty<bool>(true);

		#endregion

		#region AllowedMemoryConsumption

		/// <summary>
		/// The value is limited to 0–1. The default comes from SceneBuilder when the instance is
		/// created.
		/// </summary>
		public readonly EventedPropertyWithLimits<float> AllowedMemoryConsumption = new EventedPropertyWithLimits<float>(SceneBuilder.AllowedMemoryConsumptionDefault(), 0f, 1f);

		#endregion

		#region SSAO

		[NonSerializedProperty]
		public EventedProperty<bool> SSAOChangable = new EventedProperty<bool>(true);

		[SerializeField]
		private bool _ssao;

		[NonSerializedProperty]
		public bool SSAO
		{
			get
			{
				return _ssao;
			}
			set
			{
				// While SSAOChangable is off, every assignment is ignored, including the ones made
				// by quality presets, and no event is raised.
				if (!SSAOChangable || _ssao == value)
					return;

				_ssao = value;

				SSAOChanged?.Invoke(_ssao);
			}
		}

		private IEventedProperty<bool> _ssaoEnabledEventedProperty;

		public IEventedProperty<bool> GetSsaoEnabledProperty()
		{
			if (_ssaoEnabledEventedProperty != null)
				return _ssaoEnabledEventedProperty;

			return _ssaoEnabledEventedProperty = new EventedPropertyFromEventOperator<bool>(
				getterFunction: () => SSAO,
				setterAction: (val) => SSAO = val,
				onChangedSubscription: (updateCallback) => SSAOChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => SSAOChanged -= updateCallback
			);
		}

		public event Action<bool> SSAOChanged;
		#endregion

		#region IsToneMappingActivated

		private IGetEventedProperty<bool> _isToneMappingActivated = null;

		[PlayerPrefsKey("ToneMapping")]
		public EventedProperty<bool> IsToneMappingActivetedInSettingsScreen = new EventedProperty<bool>(false);

		[NonSerializedProperty]
		public readonly EventedProperty<bool> IsSplashSkyboxActivated = new EventedProperty<bool>(false);

		[NonSerializedProperty]
		public readonly EventedProperty<bool> IsMiniMapActivated = new EventedProperty<bool>(false);

		[NonSerializedProperty]
		public readonly EventedProperty<bool> ArePostEffectsEnabled = new EventedProperty<bool>(true);

		[NonSerializedProperty]
		public IGetEventedProperty<bool> IsToneMappingActivated
		{
			get
			{
				if (_isToneMappingActivated == null)
				{
					// This is built once on first read and then reused. It is true only when the
					// mini-map is off, the splash skybox is off, post effects are enabled, and the
					// user has tone mapping switched on in settings.
					_isToneMappingActivated = new AllTrueProps
					(
						new PropertyNot(IsMiniMapActivated),
						new PropertyNot(IsSplashSkyboxActivated),
						ArePostEffectsEnabled,
						IsToneMappingActivetedInSettingsScreen
					);
				}

				return _isToneMappingActivated;
			}
		}

		#endregion

		#region AntiAliasing

		private int _antiAliasing = -1;

		[NonSerializedProperty]
		public int AntiAliasing
		{
			get
			{
				// -1 marks "not yet computed". The first read derives the value from the platform
				// and the quality level.
				if (_antiAliasing == -1)
					_antiAliasing = DetermineAntiAliasing();

				return _antiAliasing;
			}
			// The assigned value is discarded and replaced with DetermineAntiAliasing(), which
			// reads OverallQuality. SetQualityLevel stores the new level before applying the
			// preset, so the result follows the new level. For example, Beautiful on Windows
			// yields 4, but on Android, iOS or macOS it yields 1.
			private set
			{
				value = DetermineAntiAliasing();

				if (_antiAliasing == value)
					return;

				_antiAliasing = value;

				// QualitySettings is touched only when CanApplyAntialiasing allows it. The field
				// and the event still update either way.
				if (CanApplyAntialiasing)
					QualitySettings.antiAliasing = value;

				AntiAliasingChanged?.Invoke(_antiAliasing);
			}
		}

		protected virtual bool CanApplyAntialiasing => true;

		public event Action<bool> RealtimeShadowsModifiabilityWasChanged;
		public event Action<int> AntiAliasingChanged;
		#endregion

		#region AreRealtimeShadowsEnable

		private bool _areRealtimeShadowsSetByUserEnabled;

		public bool AreRealtimeShadowsSetByUserEnabled
		{
			get
			{
				return _areRealtimeShadowsSetByUserEnabled;
			}
			set
			{
				if (_areRealtimeShadowsSetByUserEnabled == value)
					return;

				_areRealtimeShadowsSetByUserEnabled = value;

				AreRealtimeShadowsSetByUserEnabledEvent?.Invoke(value);

				// The effective shadow state depends on this flag, so the shadow listeners are
				// refreshed after the flag's own event.
				RefreshRealTimeShadows();
			}
		}

		private event Action<bool> AreRealtimeShadowsSetByUserEnabledEvent;

		private IEventedProperty<bool> _areRealtimeShadowsSetByUserEnabledEventedProperty;

		public IEventedProperty<bool> GetAreRealtimeShadowsSetByUserEnabledProperty()
		{
			if (_areRealtimeShadowsSetByUserEnabledEventedProperty != null)
				return _areRealtimeShadowsSetByUserEnabledEventedProperty;

			return _areRealtimeShadowsSetByUserEnabledEventedProperty = new EventedPropertyFromEventOperator<bool>(
				getterFunction: () => AreRealtimeShadowsSetByUserEnabled,
				setterAction: (val) => AreRealtimeShadowsSetByUserEnabled = val,
				onChangedSubscription: (updateCallback) => AreRealtimeShadowsSetByUserEnabledEvent += updateCallback,
				onChangedUnsubscription: (updateCallback) => AreRealtimeShadowsSetByUserEnabledEvent -= updateCallback
			);
		}

		#endregion

		#region AreRealtimeShadowsStoredInProjectEnabled

		[NonSerializedProperty]
		public static bool AreRealtimeShadowsForsiblyDisabedForProject
		{
			get
			{
				var prj = LoadedProject.Instance;

				// With no project, or a disposed one, nothing is forced and the user's setting
				// decides.
				if (prj == null || prj.IsDisposed)
					return false;

				return prj.Prj5_EditorSceneSettings_AreShadowsForciblyDisabled();
			}
		}

		[NonSerializedProperty]
		public bool AreRealtimeShadowsStoredInProjectEnabled
		{
			get
			{
				// A project-level forced disable wins over everything else. With no scene root
				// loaded, shadows count as allowed; a NoLights environment disallows them.
				if (AreRealtimeShadowsForsiblyDisabedForProject)
					return false;

				if (Scene.vimRoot == null)
					return true;

				if (Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.NoLights)
					return false;

				return true;
			}
		}

		#endregion

		#region AreDobleSidedMaterialsEnabled

		private bool _areDobleSidedMaterialsEnabled = false;

		public bool AreDobleSidedMaterialsEnabled
		{
			get
			{
				return _areDobleSidedMaterialsEnabled;
			}
			set
			{
				if (_areDobleSidedMaterialsEnabled == value)
					return;

				_areDobleSidedMaterialsEnabled = value;

				OnDobleSidedMaterialsOptionWasChanged?.Invoke();

				// Changing the double-sided option triggers a shadow refresh after its own event
				// has fired.
				RefreshRealTimeShadows();
			}
		}

		public event Action OnDobleSidedMaterialsOptionWasChanged;

		private IEventedProperty<bool> _areDoubleSidedMaterialsEnabledEventedProperty;

		public IEventedProperty<bool> GetAreDoubleSidedMaterialsEnabledProperty()
		{
			if (_areDoubleSidedMaterialsEnabledEventedProperty != null)
				return _areDoubleSidedMaterialsEnabledEventedProperty;

			return _areDoubleSidedMaterialsEnabledEventedProperty = new EventedPropertyFromEventOperator<bool>(
				getterFunction: () => AreDobleSidedMaterialsEnabled,
				setterAction: (val) => AreDobleSidedMaterialsEnabled = val,
				onChangedSubscription: (updateCallback) => OnDobleSidedMaterialsOptionWasChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => OnDobleSidedMaterialsOptionWasChanged -= updateCallback
			);
		}

		/// <summary>
		/// This re-raises the double-sided event without changing any value, so listeners re-read
		/// the effective state after the project or clipping changes.
		/// </summary>
		public void RefreshDobleSidedMaterials()
		{
			OnDobleSidedMaterialsOptionWasChanged?.Invoke();
		}

		[NonSerializedProperty]
		public static bool AreDobleSidedMaterialsForciblyEnabledForProject
		{
			get
			{
				var prj = LoadedProject.Instance;

				if (prj == null || prj.IsDisposed)
					return false;

				return prj.Prj5_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled();
			}
		}

		[NonSerializedProperty]
		public bool AreTotalDoubleSidedMaterialsEnabled
		{
			get
			{
				// Double-sided rendering is on when the project forces it, when the user enables
				// it, or while clipping is active.
				return AreDobleSidedMaterialsForciblyEnabledForProject ||
							 AreDobleSidedMaterialsEnabled ||
							 IsClippingActivated;
			}
		}

		[NonSerializedProperty]
		public bool AreDoubleSidedMaterialsChangeable => !AreDobleSidedMaterialsForciblyEnabledForProject && !IsClippingActivated;

		#endregion

		#region IsClippingActivated

		private bool _isClippingActivated = false;

		[NonSerializedProperty]
		public bool IsClippingActivated
		{
			get
			{
				return _isClippingActivated;
			}
			set
			{
				if (_isClippingActivated == value)
					return;

				_isClippingActivated = value;

				// Clipping has no event of its own. Its effect on
				// AreTotalDoubleSidedMaterialsEnabled is only visible to listeners that re-read it
				// during the shadow refresh.
				RefreshRealTimeShadows();
			}
		}

		#endregion

		#region AreRealtimeShadowsEnabled

		[NonSerializedProperty]
		public bool AreTotalRealtimeShadowsEnabled
		{
			get
			{
				// Shadows render only when both the project or scene allows them and the user has
				// them switched on.
				return
					AreRealtimeShadowsStoredInProjectEnabled &&
					AreRealtimeShadowsSetByUserEnabled;
			}
		}

		public event Action<bool> OnAreTotalRealtimeShadowsEnabledWasChanged;

		/// <summary>
		/// Listeners are told whether the user may toggle shadows first, and then the resulting
		/// effective state. The user toggle, the double-sided option and clipping all call this
		/// after changing.
		/// </summary>
		public void RefreshRealTimeShadows()
		{
			RealtimeShadowsModifiabilityWasChanged?.Invoke(AreRealtimeShadowsChangeable);

			OnAreTotalRealtimeShadowsEnabledWasChanged?.Invoke(AreTotalRealtimeShadowsEnabled);
		}

		#endregion

		#region AreRealtimeShadowsChangeable

		[NonSerializedProperty]
		public bool AreRealtimeShadowsChangeable => AreRealtimeShadowsStoredInProjectEnabled;

		#endregion

		#region PointCloudSize

		private float _pointCloudSize = 0.0f;

		[NonSerializedProperty]
		public float PointCloudSize
		{
			get
			{
				return _pointCloudSize;
			}
			set
			{
				// The event carries no value. Handlers must read PointCloudSize or one of the
				// derived sizes below.
				if (Mathf.Approximately(value, _pointCloudSize))
					return;

				_pointCloudSize = value;

				OnPointCloudSizeWasChanged?.Invoke();
			}
		}

		public event Action OnPointCloudSizeWasChanged;
		#endregion

		#region PointCloudSizeAdoptedForGraphicAPI

		[NonSerializedProperty]
		public float PointCloudSizeAdoptedForGraphicAPI
		{
			get
			{
				return AdoptCloudPointSizeForGraphicAPI(PointCloudSize);
			}
		}

		[NonSerializedProperty]
		public float CloudPointSiseForOrthographic
		{
			get
			{
				// This floor is also the value used when no 3D camera exists.
				float orthographicSize = 0.0001f;

				Camera cam = UnityHelpersShared.Camera3d;

				if (cam != null && cam.orthographicSize > orthographicSize)
					orthographicSize = cam.orthographicSize;

				// The orthographic size is floored at 0.0001 so a missing camera or a zero size
				// never causes a division by zero. For example, PointCloudSize 2 with
				// orthographicSize 10 gives 2 / 10 × 0.9 = 0.18.
				return AdoptCloudPointSizeForGraphicAPI(PointCloudSize / orthographicSize * 0.9f);
			}
		}

		float AdoptCloudPointSizeForGraphicAPI(float value)
		{
			return value;
		}
		#endregion

		#region BackgroundColor

		public readonly EventedProperty<BackgroundTypeEnum> BackgroundType = new EventedProperty<BackgroundTypeEnum>();

		public const int DefaultBackgroundColor = -2628870;

		public readonly EventedProperty<int> BackgroundColor = new EventedProperty<int>(DefaultBackgroundColor);

		public IEventedProperty<Color32> BackgroundColorTyped
		{
			get
			{
				// Each read builds a new two-way mapping over BackgroundColor. The int is stored
				// as ARGB and converted to Color32 on get and back to ARGB on set.
				return new TwoWayMapPropertyOperator<int, Color32>(BackgroundColor,
					UnityHelpersShared.argb2color,
					(Color32 val, int _) =>
						UnityHelpersShared.color2int(val)
				);
			}
		}

		public const float DefaultBackgroundDayTime = 10.5f;

		public readonly EventedProperty<float> BackgroundDayTime = new EventedProperty<float>(DefaultBackgroundDayTime);

		public const float BackgroundDayTimeMin = 0f;
		/// <summary>
		/// The day time is in hours, so 23.99 keeps the value just short of midnight.
		/// </summary>
		public const float BackgroundDayTimeMax = 23.99f;
		#endregion

		#region VideoResolution

		private VideoResolutionEnum _videoResolution = VideoResolutionEnum.P720;

		public VideoResolutionEnum VideoResolution
		{
			get
			{
				return _videoResolution;
			}
			set
			{
				if (_videoResolution == value)
					return;

				_videoResolution = value;

				VideoResulutionChanged?.Invoke(_videoResolution);
			}
		}

		public event Action<VideoResolutionEnum> VideoResulutionChanged;

		#endregion

		#region SoundDevice

		private string _soundDevice = String.Empty;

		public string SoundDevice
		{
			get
			{
				return _soundDevice;
			}
			set
			{
				if (_soundDevice == value)
					return;

				_soundDevice = value;

				SoundDeviceChanged?.Invoke(_soundDevice);
			}
		}

		public event Action<string> SoundDeviceChanged;

		#endregion

		#region SoundEnable

		private bool _soundEnable = false;

		public bool SoundEnable
		{
			get
			{
				return _soundEnable;
			}
			set
			{
				if (_soundEnable == value)
					return;

				_soundEnable = value;

				SoundEnableChanged?.Invoke(value);
			}
		}

		public event Action<bool> SoundEnableChanged;

		#endregion

		#region FOV

		private float _fov = 60f;

		public const float FOVmin = 20f;
		public const float FOVmax = 90f;

		public float FOV
		{
			get
			{
				return _fov;
			}
			set
			{
				if (Mathf.Approximately(value, _fov))
					return;

				// The value is clamped to FOVmin–FOVmax (20–90) on store, so 120 is stored and
				// reported as 90.
				_fov = Mathf.Clamp(value, FOVmin, FOVmax);

				FOVChanged?.Invoke(_fov);
			}
		}

		public event Action<float> FOVChanged;

		private IEventedProperty<float> _fovEventedProperty;

		public IEventedProperty<float> GetFovProperty()
		{
			if (_fovEventedProperty != null)
				return _fovEventedProperty;

			return _fovEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => FOV,
				setterAction: (val) => FOV = val,
				onChangedSubscription: (updateCallback) => FOVChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => FOVChanged -= updateCallback
			);
		}

		#endregion

		#region VisibilityDistance

		private float _visibilityDistance = 2296.588f;

		public const float VisibilityDistanceMin = 100f;
		public const float VisibilityDistanceMax = 50000f;

		public float VisibilityDistance
		{
			get
			{
				return _visibilityDistance;
			}
			set
			{
				if (Mathf.Approximately(value, _visibilityDistance))
					return;

				_visibilityDistance = value;

				VisibilityDistanceChanged?.Invoke(value);
			}
		}


		public event Action<float> VisibilityDistanceChanged;

		private IEventedProperty<float> _visibilityDistanceEventedProperty;

		public IEventedProperty<float> GetVisibilityDistanceProperty()
		{
			if (_visibilityDistanceEventedProperty != null)
				return _visibilityDistanceEventedProperty;

			return _visibilityDistanceEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => VisibilityDistance,
				setterAction: (val) => VisibilityDistance = val,
				onChangedSubscription: (updateCallback) => VisibilityDistanceChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => VisibilityDistanceChanged -= updateCallback
			);
		}

		#endregion

		#region CameraHeight

		private float _cameraHeight = 5.5f;

		private const float defaultCameraHeight = 5.5f;

		private const float minCameraHeight = 1f;

		/// <summary>
		/// Setting this raises CameraHeightChanged but leaves CameraHeightSetByUser untouched. Code
		/// that adjusts the height without recording a user choice uses this path.
		/// </summary>
		public float CameraHeightSilence
		{
			private get
			{
				return _cameraHeight;
			}
			set
			{
				// Values below minCameraHeight (1) are raised to 1. The floor here is 1, not
				// CameraHeightMin (1.6), so values between 1 and 1.6 are stored as given.
				value = Mathf.Max(minCameraHeight, value);

				if (Mathf.Approximately(value, _cameraHeight))
					return;

				_cameraHeight = value;

				CameraHeightChanged?.Invoke(value);
			}
		}

		public event Action<float> CameraHeightChanged;

		[NonSerializedProperty]
		public float CameraHeight
		{
			get
			{
				return CameraHeightSilence;
			}
			set
			{
				value = Mathf.Max(minCameraHeight, value);

				if (Mathf.Approximately(value, CameraHeightSilence))
					return;

				// The order matters. The silent setter stores the value and raises
				// CameraHeightChanged, then the user-chosen height is recorded and
				// CameraHeightChangedByUser is raised.
				CameraHeightSilence = value;

				CameraHeightSetByUser = value;
			}
		}

		/// <summary>
		/// These are range bounds for the height. Neither setter above clamps to them.
		/// </summary>
		public const float CameraHeightMin = 1.6f;
		public const float CameraHeightMax = 13.1234f;

		#endregion

		#region IsSmoothCameraTeleportationEnabled

		public EventedProperty<bool> IsSmoothCameraTeleportationEnabled = new EventedProperty<bool>(true);

		#endregion

		#region EyeHeight

		/// <summary>
		/// Derived from CameraHeight with a fixed offset. With the default height of 5.5, EyeHeight
		/// is 5.5 − 0.24606301 ≈ 5.254.
		/// </summary>
		[NonSerializedProperty]
		public float EyeHeight => CameraHeight - 0.24606301f;

		#region CameraHeightSetByUser

		private float _cameraHeightSetByUser = defaultCameraHeight;

		public float CameraHeightSetByUser
		{
			get
			{
				return _cameraHeightSetByUser;
			}
			private set
			{
				// This is an exact comparison, unlike the approximate ones used for the other
				// heights. Only CameraHeight can reach it, and that setter has already filtered
				// near-equal values.
				if (_cameraHeightSetByUser == value)
					return;

				_cameraHeightSetByUser = value;

				CameraHeightChangedByUser?.Invoke(value);
			}
		}

		public event Action<float> CameraHeightChangedByUser;

		#endregion

		private IEventedProperty<float> _cameraHeightEventedProperty;

		public IEventedProperty<float> GetCameraHeightProperty()
		{
			if (_cameraHeightEventedProperty != null)
				return _cameraHeightEventedProperty;

			return _cameraHeightEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => CameraHeight,
				setterAction: (val) => CameraHeight = val,
				onChangedSubscription: (updateCallback) => CameraHeightChanged += updateCallback,
				onChangedUnsubscription: (updateCallback) => CameraHeightChanged -= updateCallback
			);
		}

		#endregion

		#region ClashVisibilityDistance

		private float _clashVisibilityDistance = 70f;

		public const float clashVisibilityDistance_Min = 1f;

		public const float clashVisibilityDistance_Max = 1500f;

		public float ClashVisibilityDistance
		{
			get
			{
				return _clashVisibilityDistance;
			}
			set
			{
				// The value is clamped to 1–1500 before comparing. For example, 2000 is stored as
				// 1500. The event carries no value, so handlers read ClashVisibilityDistance.
				value = Mathf.Clamp(value, clashVisibilityDistance_Min, clashVisibilityDistance_Max);

				if (Mathf.Approximately(value, _clashVisibilityDistance))
					return;

				_clashVisibilityDistance = value;

				OnClashVisibilityDistanceChanged?.Invoke();
			}
		}

		public event Action OnClashVisibilityDistanceChanged;

		private IEventedProperty<float> _clashVisibilityDistanceEventedProperty;

		public IEventedProperty<float> GetClashVisibilityDistanceProperty()
		{
			if (_clashVisibilityDistanceEventedProperty != null)
				return _clashVisibilityDistanceEventedProperty;

			return _clashVisibilityDistanceEventedProperty = new EventedPropertyFromEventOperator<float>(
				getterFunction: () => ClashVisibilityDistance,
				setterAction: (val) => ClashVisibilityDistance = val,
				onChangedSubscription: (updateValueCallback) => OnClashVisibilityDistanceChanged += updateValueCallback,
				onChangedUnsubscription: (updateValueCallback) => OnClashVisibilityDistanceChanged -= updateValueCallback
			);
		}

		#endregion

		#region SelectionResolution

		public readonly EventedProperty<SelectionResolver.SelectionResolutionType> SelectionResolution = new EventedProperty<SelectionResolver.SelectionResolutionType>(SelectionResolver.DEFAULT_SELECTON_RESOLUTION);

		#endregion

		#region IsTestifyProperty

		public readonly EventedProperty<bool> ShowTestFitAnnotations = new EventedProperty<bool>(true);
		public readonly EventedProperty<bool> ShowTestFitGroupColors = new EventedProperty<bool>(true);
		#endregion

		#region SelectionColor

		public const int DefaultSelectionColor = -14331209;

		public readonly EventedProperty<int> SelectionColor = new EventedProperty<int>(DefaultSelectionColor);

		public IEventedProperty<Color32> SelectionColorTyped
		{
			get
			{
				// This works the same way as BackgroundColorTyped: a new mapper on each read, with
				// SelectionColor stored as an ARGB int.
				return new TwoWayMapPropertyOperator<int, Color32>(SelectionColor,
					UnityHelpersShared.argb2color,
					(Color32 val, int _) =>
						UnityHelpersShared.color2int(val)
				);
			}
		}

		#endregion

		#region showCutomPropertyHint

		private bool _showCustomPropertyHint = true;

		public bool ShowCustomPropertyHint
		{
			get
			{
				return _showCustomPropertyHint;
			}
			set
			{
				_showCustomPropertyHint = value;
			}
		}

		#endregion

		#region ShowMessageAboutChatAttachImageEdition
		private bool _ShowMessageAboutChatAttachImageEdition = true;

		public bool ShowMessageAboutChatAttachImageEdition
		{
			get
			{
				return _ShowMessageAboutChatAttachImageEdition;
			}
			set
			{
				_ShowMessageAboutChatAttachImageEdition = value;
			}
		}
		#endregion


		/// <summary>
		/// Android, iOS and the macOS player always get 1 sample, whatever the quality level.
		/// Elsewhere the sample count grows with quality: 1, 1, 1, 2, 4, 8; any unlisted level gets
		/// 1.
		/// </summary>
		int DetermineAntiAliasing()
		{
			if (Application.platform == RuntimePlatform.Android ||
					Application.platform == RuntimePlatform.IPhonePlayer ||
					Application.platform == RuntimePlatform.OSXPlayer)
				return 1;

			switch (OverallQuality)
			{
				case QualityLevel.Fastest:
					return 1;

				case QualityLevel.Fast:
					return 1;

				case QualityLevel.Simple:
					return 1;

				case QualityLevel.Good:
					return 2;

				case QualityLevel.Beautiful:
					return 4;

				case QualityLevel.Fantastic:
					return 8;

				default:
					return 1;
			}
		}

		/// <summary>
		/// Применяет кастомные настройки качества
		/// </summary>
		private void ApplyCustomQualityLevel(QualityLevel qualityLevel)
		{
			// Each case drives the other settings through their own setters, so each one raises
			// its own change event. The user's individual choices for these settings are
			// overwritten every time a level is applied.
			switch (qualityLevel)
			{
				case QualityLevel.Fastest:
				case QualityLevel.Fast:
					SSAO = false;
					IsToneMappingActivetedInSettingsScreen.Value = false;
					ScreenShotInterval = 2000;
					AntiAliasing = 1;
					AreRealtimeShadowsSetByUserEnabled = false;
					break;

				case QualityLevel.Simple:
					SSAO = true;
					IsToneMappingActivetedInSettingsScreen.Value = false;
					ScreenShotInterval = 2000;
					AntiAliasing = 1;
					AreRealtimeShadowsSetByUserEnabled = false;
					break;

				case QualityLevel.Good:
					SSAO = true;
					IsToneMappingActivetedInSettingsScreen.Value = true; // Тонемаппинг только для Good и выше
					ScreenShotInterval = 2000;
					AntiAliasing = 2; // 2x MSAA для Good
					AreRealtimeShadowsSetByUserEnabled = true; // Живые тени только для Good и выше
					// shadowDistance is set only for Good and above. Fastest, Fast and Simple
					// leave whatever distance the previous preset set.
					QualitySettings.shadowDistance = 300f; // Дистанция теней 300м
					break;

				case QualityLevel.Beautiful:
					SSAO = true;
					IsToneMappingActivetedInSettingsScreen.Value = true;
					ScreenShotInterval = 2000;
					AntiAliasing = 4; // 4x MSAA для Beautiful
					AreRealtimeShadowsSetByUserEnabled = true;
					QualitySettings.shadowDistance = 600f; // Дистанция теней 600м
					break;

				case QualityLevel.Fantastic:
					SSAO = true;
					IsToneMappingActivetedInSettingsScreen.Value = true;
					ScreenShotInterval = 2000;
					AntiAliasing = 8; // 8x MSAA для Fantastic
					AreRealtimeShadowsSetByUserEnabled = true;
					QualitySettings.shadowDistance = 1000f; // Дистанция теней 1000м
					break;
			}

			// This runs after the switch for every level, including any not listed there. For an
			// unlisted level only the render resolution changes.
			RenderResolution.Value = FindOffRenderResolution(qualityLevel);
		}

		/// <summary>
		/// This maps a quality level to its render resolution. Good and above always render at
		/// native size; Fastest and any unlisted level always downscale 2x.
		/// </summary>
		public static RenderResolutionEnum FindOffRenderResolution(QualityLevel quality)
		{
			switch (quality)
			{
				case QualityLevel.Good:
				case QualityLevel.Beautiful:
				case QualityLevel.Fantastic:
					return RenderResolutionEnum.Native;

				case QualityLevel.Fast:
				case QualityLevel.Simple:
					// Fast and Simple downscale only on Android, iOS, or when a Retina display is
					// present. Otherwise they render at native size.
					if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || RetinaSupport.DoesRetinaDisplayPresent)
						return RenderResolutionEnum.DownScale2x;
					else
						return RenderResolutionEnum.Native;

				case QualityLevel.Fastest:
					return RenderResolutionEnum.DownScale2x;

				default:
					return RenderResolutionEnum.DownScale2x;
			}
		}

		#endregion

		/// <summary>
		/// Evented members are unwrapped to their Value so the dump shows plain values. A member
		/// that cannot be read is skipped, and any failure while listing members returns the text
		/// gathered so far.
		/// </summary>
		public override string ToString()
		{
			string res = "settings dump /serializable fields/ - ";

			try
			{
				foreach (var f in TypeHelperShared.GetMembers(this.GetType(), true))
				{
					try
					{
						object value = TypeHelperShared.GetFieldValue(f, this);

						var valueType = TypeHelperShared.GetFieldType(f);

						var interfaces = valueType.GetInterfaces();

						foreach (var it in interfaces)
						{
							if (it.IsGenericType)
							{
								// Only the generic IGetEventedProperty<> interface triggers
								// unwrapping. Other members are printed through their own
								// ToString.
								if (it.GetGenericTypeDefinition() == typeof(IGetEventedProperty<>))
									value = valueType.GetProperty("Value").GetValue(value, null);
							}
						}

						res += string.Format("\n\t{0} : {1}", f.Name, value);
					}
					catch { }
				}
			}
			catch { }

			return res;
		}



		/// <summary>
		/// The language starts at Evvirel's default and is changed through this property. The RTL
		/// setter re-assigns it to force the strings to reload.
		/// </summary>
		public readonly EventedProperty<Evvirel.LanguageId> CurrentLanguage = new EventedProperty<Evvirel.LanguageId>(Evvirel.Languages.Default.LanguageId);

		public readonly EventedProperty<bool> IsAutoUpdateProjectOnOpen = new EventedProperty<bool>(true);

		public readonly EventedProperty<LAST_3D_TOOLBAR_STATE> toolbar3dLastState = new EventedProperty<LAST_3D_TOOLBAR_STATE>(LAST_3D_TOOLBAR_STATE.NO_SAVED_VALUE);

		public readonly EventedProperty<bool> ShowFiltersPanelIn2D_OnStartUp = new EventedProperty<bool>(true);

		public readonly EventedProperty<bool> ShowGridsIn3D = new EventedProperty<bool>(true);

		public readonly EventedProperty<settings.GridsIn3DMode> GridsIn3DMode = new EventedProperty<settings.GridsIn3DMode>(settings.GridsIn3DMode.AboveBelow);

		public readonly EventedProperty<bool> ShowIssueBubblesIn3D = new EventedProperty<bool>(true);

		public readonly EventedProperty<bool> ShowIssueBubblesIn2D = new EventedProperty<bool>(true);

		public readonly EventedProperty<bool> ShowIssueIDs = new EventedProperty<bool>(true);


		public readonly EventedProperty<bool> ShowOtherMarkupsInIT = new EventedProperty<bool>(true);

		public readonly EventedProperty<bool> Halftone2dMode = new EventedProperty<bool>(false);


		public readonly EventedProperty<bool> ShowOtherMarkupsInEditMarkups = new EventedProperty<bool>(true);

		public readonly EventedProperty<bool> IsSpellCheckerActive = new EventedProperty<bool>(true);
		public readonly EventedProperty<Evvirel.LanguageId> SpellCheckerLanguage = new EventedProperty<Evvirel.LanguageId>(Evvirel.Languages.SpellCheckerDisabled.LanguageId);
	}
}
