/*
 * A base settings service that seeds, corrects and applies settings, while subclasses create the
 * current and default option sets and load and save them. Awake creates both sets and then runs
 * Initialize. Initialize copies key defaults, loads stored values, repairs invalid ones and pushes
 * quality and memory settings to Unity and the scene builder. It also keeps settings in step with
 * project changes and quality changes. Options are saved on quit and when the app is paused. The
 * Reset methods copy chosen groups of defaults back into the current settings.
 */
using System;
using settings;
using UnityEngine;
using QualityLevel = settings.QualityLevel;
using vim;
using aux;
using ralveto;

public abstract class SettingsServiceBase : MonoBehaviour
{
	/// <summary>
	/// The inverse of the clickTransparent option; it needs Instance and its CurrentSettings to
	/// exist.
	/// </summary>
	public static bool ignoreTransparentOnClick { get { return !Instance.CurrentSettings.clickTransparent.Value; } }
	protected abstract ApplicationOptionsBase CreateOptionsInstance();
	protected abstract ApplicationOptionsBase CreateDefaultOptionsInstance();

	protected abstract void SaveCurrentOptions();
	protected abstract void LoadCurrentOptions();

	public ApplicationOptionsBase CurrentSettings { get; private set; } // Should be set once in CreateInstances()
	protected ApplicationOptionsBase DefaultSettings { get; private set; } // Should be set once in CreateInstances()
	public static SettingsServiceBase Instance => SingletonShared<SettingsServiceBase>.Instance;

	/// <summary>
	/// Order matters: Initialize reads both option sets, which CreateInstances must create first.
	/// </summary>
	void Awake ()
	{
		CreateInstances ();
		Initialize ();
	}



	protected void CreateInstances ()
	{
		DefaultSettings = CreateDefaultOptionsInstance ();
		CurrentSettings = CreateOptionsInstance ();
	}

	protected virtual void Initialize ()
	{
		// Setting All Default(if haven't value at all) properties to current:
		CurrentSettings.SetQualityLevel (DefaultSettings.OverallQuality, true);
		CurrentSettings.RenderResolution.Value = DefaultSettings.RenderResolution.Value;
        CurrentSettings.CurrentLanguage.Value = DefaultSettings.CurrentLanguage.Value;
        // Loading properties:
        LoadCurrentOptions();

		//exceptions values corrections:
		if ((int)CurrentSettings.OverallQuality < 0)
			CurrentSettings.SetQualityLevel(DefaultSettings.OverallQuality, true);

		// Loaded units outside UnitsEnum fall back to the default and are written with
		// SetValueSilent rather than through Value.
		if (!Enum.IsDefined(typeof(UnitsEnum), CurrentSettings.LinearUnits.Value))
		{
			Debug.LogWarning(string.Format("Linear unit '{0}' is not defined. Resetting to default '{1}'", CurrentSettings.LinearUnits, DefaultSettings.LinearUnits));
			CurrentSettings.LinearUnits.SetValueSilent(DefaultSettings.LinearUnits.Value);
		}

		// Setting loaded and detected properties to Unity:
		//selected quality level will be applied
		CurrentSettings.SetQualityLevel(QualitySettings.GetQualityLevel().FromInt<QualityLevel>(DefaultSettings.OverallQuality), false);

		// A None resolution is replaced by the one FindOffRenderResolution picks for the current
		// quality, which was just taken from Unity's active level above.
		if (CurrentSettings.RenderResolution.Value == RenderResolutionEnum.None)
			CurrentSettings.RenderResolution.Value = ApplicationOptionsBase.FindOffRenderResolution(CurrentSettings.OverallQuality);


        //events subscribes...
        CurrentSettings.OverallQualityChanged += UnityGameQualityChanged;

		// unnecessary, can be just in one time, but for graphic settings correcting(Android save)
		TypeHelperShared.SetHandlerAndCall(CurrentSettings.AllowedMemoryConsumption, value => SceneBuilder.AllowedMemoryConsumption = value);


		// On every project switch, a Fixed grid mode is forced to AboveBelow and parameters are
		// refreshed for the new project; the two editor-settings events refresh for whichever
		// project is currently loaded.
		LoadedProject.OnProjectWasChanged += (from, to) =>
		{
			CheckGrids ();
			UpdateParameters (to);
		};
		 
		ProjectManager.Instance.Prj4_ChangedEditorSettings += UpdateParameters;
		ProjectManager.Instance.Prj4_LoadedEditorSettings += UpdateParameters;

		// Saved here on quit, and in OnApplicationPause when pausing.
		EventsShared.OnQuit += (quiting) => SaveCurrentOptions ();
	}


	void OnApplicationPause (bool pause)
	{
		//save current options
		if (pause)
		{
			// Only pausing saves; resuming (pause false) does nothing.
			SaveCurrentOptions();
		}
	}



	/// <summary>
	/// Pushes a quality change to Unity only when it differs from Unity's current level; the true
	/// argument lets Unity apply expensive changes too.
	/// </summary>
	static void UnityGameQualityChanged(QualityLevel qualityLevel)
	{
		//to keep incapsulation from settings manager
		if (QualitySettings.GetQualityLevel() != (int)qualityLevel)
			QualitySettings.SetQualityLevel((int)qualityLevel, true);
	}


	void CheckGrids ()
	{
		if (CurrentSettings.GridsIn3DMode.Value == GridsIn3DMode.Fixed) CurrentSettings.GridsIn3DMode.Value = GridsIn3DMode.AboveBelow;
	}

	void UpdateParameters ()
	{
		UpdateParameters (LoadedProject.Instance);
	}

	/// <summary>
	/// With no project, the point cloud size is set to 0.010; shadows and double-sided materials
	/// are refreshed in either case.
	/// </summary>
	void UpdateParameters (ralveto.Project prj)
	{
		if (prj == null)
			CurrentSettings.PointCloudSize = 0.010f;
		CurrentSettings.RefreshRealTimeShadows ();
		CurrentSettings.RefreshDobleSidedMaterials();
	}


	#region Restore Default
	/// <summary>
	/// Empty in the base class; subclasses decide which groups a full reset covers.
	/// </summary>
	public virtual void ResetAll ()
	{
	}

	public virtual void ResetGeneral ()
	{
		// Language resets to the supported language matching the system language, not to the
		// stored default.
		CurrentSettings.CurrentLanguage.Value = AppEntryPointBase.SystemLanguage2SupportedLanguage();
		CurrentSettings.IsRTLEnabled = DefaultSettings.IsRTLEnabled;
		CurrentSettings.SpecifyLinksEachTimeProjectOpens.Value = DefaultSettings.SpecifyLinksEachTimeProjectOpens.Value;
		CurrentSettings.IsAutoUpdateProjectOnOpen.Value = DefaultSettings.IsAutoUpdateProjectOnOpen.Value;
	}


	public virtual void ResetNavigation ()
	{
		CurrentSettings.Inertia.Value = DefaultSettings.Inertia.Value;
		CurrentSettings.MouseSensitivity = DefaultSettings.MouseSensitivity;
		CurrentSettings.KeyboardSensitivity = DefaultSettings.KeyboardSensitivity;
        CurrentSettings.SetWalkSensitivity(DefaultSettings.GetWalkSensitivity.Value);
		CurrentSettings.MouseInvertionVertical.Value = DefaultSettings.MouseInvertionVertical.Value;
		CurrentSettings.MouseInvertionHorizontal.Value = DefaultSettings.MouseInvertionHorizontal.Value;
	}

	public virtual void ResetCommon3D()
	{
		// Unlike ResetSelection, this copies the default selection colour.
		CurrentSettings.clickTransparent.Value = DefaultSettings.clickTransparent.Value;
		CurrentSettings.SelectionColor.Value = DefaultSettings.SelectionColor.Value;
	}

	public virtual void ResetGraphics()
	{
		CurrentSettings.SetQualityLevel(DefaultSettings.OverallQuality, true);
		CurrentSettings.AreDobleSidedMaterialsEnabled = DefaultSettings.AreDobleSidedMaterialsEnabled;
		CurrentSettings.AllowedMemoryConsumption.Value = DefaultSettings.AllowedMemoryConsumption.Value;
		CurrentSettings.EnableTexturesIn3D.Value = DefaultSettings.EnableTexturesIn3D.Value;
    }

	public virtual void ResetDisplayUnits ()
	{
		CurrentSettings.LinearUnits.Value = DefaultSettings.LinearUnits.Value;
		CurrentSettings.FractionPrecision2.Value = DefaultSettings.FractionPrecision2.Value;
		CurrentSettings.DecimalPrecision.Value = DefaultSettings.DecimalPrecision.Value;
		CurrentSettings.AngularUnits.Value = DefaultSettings.AngularUnits.Value;
	}

	public virtual void ResetSelection ()
	{
		CurrentSettings.SelectionResolution.Value = DefaultSettings.SelectionResolution.Value;
		CurrentSettings.clickTransparent.Value = DefaultSettings.clickTransparent.Value;
		CurrentSettings.widget3dXYZ.Value = DefaultSettings.widget3dXYZ.Value;
		// The selection colour is reset to a fixed packed value rather than the default. 255
		// shifted into the top byte OR 0x2552b7 gives 0xFF2552B7, which is negative as an int
		// because the top bit is set.
		CurrentSettings.SelectionColor.Value = ((int)255) << 24 | 0x2552b7;
	}

	public virtual void ResetCamera ()
	{
		CurrentSettings.FOV = DefaultSettings.FOV;
		CurrentSettings.VisibilityDistance = DefaultSettings.VisibilityDistance;
		CurrentSettings.CameraHeight = DefaultSettings.CameraHeight;
		CurrentSettings.IsSmoothCameraTeleportationEnabled.Value = DefaultSettings.IsSmoothCameraTeleportationEnabled.Value;
 	}

	public virtual void ResetVideo ()
	{
		CurrentSettings.VideoResolution = DefaultSettings.VideoResolution;
		CurrentSettings.SoundEnable = DefaultSettings.SoundEnable;
		CurrentSettings.SoundDevice = DefaultSettings.SoundDevice;
	}
	#endregion

}
