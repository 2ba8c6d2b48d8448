/*
 * Provides the application-wide settings singleton: typed access to current and default
 * ApplicationOptions, default options built from a computed quality level, persistence through
 * SettingsSerializer, and per-group resets. Group resets mostly copy values from DefaultSettings
 * into CurrentSettings, some after the base reset for that group. ResetBackground instead writes
 * fixed values, and ResetAll runs every group reset in turn.
 */
using settings;
using Evvirel;
using ui7.preferences;
using aux;

public sealed class SettingsService : SettingsServiceBase
{
	public static SettingsService Instance
	{
		get { return Singleton<SettingsService>.Instance; }
	}

	/// <summary>
	/// Hides the base property with a typed view. The as cast yields null if the stored options are
	/// not ApplicationOptions, and the factory overrides below create ApplicationOptions.
	/// </summary>
	public new ApplicationOptions CurrentSettings
	{
		get { return base.CurrentSettings as ApplicationOptions; }
	}

	private new ApplicationOptions DefaultSettings
	{
		get { return base.DefaultSettings as ApplicationOptions; }
	}

	protected override void Initialize()
	{
		// Copies the default UI scale into the current options before base initialization runs, so
		// base.Initialize sees the default value.
		CurrentSettings.UIScale.Value = DefaultSettings.UIScale.Value;
		base.Initialize();
	}

	protected override ApplicationOptionsBase CreateOptionsInstance()
	{
		return new ApplicationOptions();
	}

	protected override ApplicationOptionsBase CreateDefaultOptionsInstance()
	{
		var mode = UnityHelpersShared.CalculateOptimalQualityLevel();
		// Render resolution is derived from the same quality mode, so the defaults stay consistent
		// with the chosen quality level.
		var resolution = ApplicationOptionsBase.FindOffRenderResolution(mode);

		var de = new ApplicationOptions();
		de.SetQualityLevel(mode, true);
		de.CurrentLanguage.Value = Languages.Default.LanguageId;
		de.RenderResolution.Value = resolution;
		de.UIScale.Value = UIScaleEnum.Auto;
		de.clickTransparent.Value = true;
		return de;
	}

	protected override void SaveCurrentOptions()
	{
		SettingsSerializer.Save(CurrentSettings);
	}

	protected override void LoadCurrentOptions()
	{
		SettingsSerializer.Load(CurrentSettings);
	}

	public override void ResetAll()
	{
		ResetBackground();
		ResetCache();
		ResetCamera();
		ResetCommon3D();
		ResetDisplayUnits();
		ResetGeneral();
		ResetGraphics();
		ResetIgloo();
		ResetNavigation();
		ResetSwitchback();
	}

	public void ResetCache()
	{
		// Cache preferences live in a separate model singleton, not in ApplicationOptions.
		CachePreferencesModel.Instance.Reset();
	}

	public override void ResetNavigation()
	{
		// The base reset runs first, so the assignments after it win for these fields.
		base.ResetNavigation();
		CurrentSettings.NavigationMode = DefaultSettings.NavigationMode;
		CurrentSettings.LeftHander = DefaultSettings.LeftHander;
		CurrentSettings.Navigation3dConnexionMode = DefaultSettings.Navigation3dConnexionMode;
	}

	public void ResetBackground()
	{
		// Uses fixed literals instead of DefaultSettings, so the background defaults are defined
		// here.
		CurrentSettings.BackgroundType.Value = BackgroundTypeEnum.SolidColor;
		CurrentSettings.BackgroundColor.Value = unchecked((int)0xFFD7E2FA);
		CurrentSettings.BackgroundDayTime.Value = 10;
	}

	public override void ResetCommon3D()
	{
		base.ResetCommon3D();
		CurrentSettings.SelectionResolution.Value = DefaultSettings.SelectionResolution.Value;
		CurrentSettings.widget3dXYZ.Value = DefaultSettings.widget3dXYZ.Value;
		CurrentSettings.ClashVisibilityDistance = DefaultSettings.ClashVisibilityDistance;
	}

	public void ResetSwitchback()
	{
		CurrentSettings.BoxSideForIssuesWithoutSection.Value = DefaultSettings.BoxSideForIssuesWithoutSection.Value;
		CurrentSettings.BoxHeightDefinedByNeighboringLevels.Value = DefaultSettings.BoxHeightDefinedByNeighboringLevels.Value;
		CurrentSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value = DefaultSettings.BoxMustIncludeAllSelectedObjectsForIssues.Value;
		CurrentSettings.SwitchbackOnIssueDoubleClick.Value = DefaultSettings.SwitchbackOnIssueDoubleClick.Value;
		CurrentSettings.IsUseCameraPosiontFromBCFEnabled.Value = DefaultSettings.IsUseCameraPosiontFromBCFEnabled.Value;
		CurrentSettings.BCFSectionBoxSizeMultiplicator.Value = DefaultSettings.BCFSectionBoxSizeMultiplicator.Value;
	}

	public override void ResetGeneral()
	{
		base.ResetGeneral();
		CurrentSettings.IsSpellCheckerActive.Value = DefaultSettings.IsSpellCheckerActive.Value;
		CurrentSettings.SpellCheckerLanguage.Value = DefaultSettings.SpellCheckerLanguage.Value;
		CurrentSettings.UIScale.Value = DefaultSettings.UIScale.Value;
	}

	public void ResetIgloo()
	{
		// Besides resetting the option value, this turns off igloo navigation control on the
		// bridge singleton.
		Singleton<ViewerIglooControllerBridge>.Instance.iglooControlsNavigationProp.Value = false;
		CurrentSettings.IglooWide = DefaultSettings.IglooWide;
	}
}
