/*
 * Keeps a slider in step with walk sensitivity, whose settings range here is 0 to 2. A finished
 * drag saves through SetWalkSensitivity, and the GetWalkSensitivity property drives UpdateValue,
 * which moves the slider.
 */
using aux;
using iGUI;
using settings;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragWalkSensitivitySlider : MonoBehaviour
{
	private iGUIFloatHorizontalSlider slider;

	private const float Min = 0.0f;
	private const float Max = 2.0f;

	private void Start()
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();

		slider.dragEndCallback += _ =>
		{
			SettingsService.Instance.CurrentSettings.SetWalkSensitivity(ToSettingsValue(slider.value));
		};
		
		SettingsService.Instance.CurrentSettings.GetWalkSensitivity.SetHandlerAndCall(UpdateValue);
	}

	private void UpdateValue(float settingsValue)
	{
		slider.setValue(ToSliderValue(settingsValue));
	}

	/// <summary>
	/// ToSliderValue and ToSettingsValue call Remap with source and target ranges swapped, so they
	/// convert in opposite directions.
	/// </summary>
	private float ToSliderValue(float walkSensitivity)
	{
		return walkSensitivity.Remap(Min, Max, slider.min, slider.max);
	}

	private float ToSettingsValue(float sliderValue)
	{
		return sliderValue.Remap(slider.min, slider.max, Min, Max);
	}
}
