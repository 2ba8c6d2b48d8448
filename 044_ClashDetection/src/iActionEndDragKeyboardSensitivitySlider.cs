/*
 * Keeps a slider in step with keyboard sensitivity, whose settings range here is 0 to 2. The
 * slider is set once from KeyboardSensitivity and moved again on each FlySensitivityChanged. Only
 * a finished drag writes back, converted to the settings range.
 */
using aux;
using iGUI;
using settings;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragKeyboardSensitivitySlider : MonoBehaviour
{
	private iGUIFloatHorizontalSlider slider;
	
	private const float Min = 0.0f;
	private const float Max = 2.0f;

	private void Start()
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();

		SettingsService.Instance.CurrentSettings.FlySensitivityChanged += (value) =>
		{
			slider.setValue(ToSliderValue(value));
		};

		slider.setValue(ToSliderValue(SettingsService.Instance.CurrentSettings.KeyboardSensitivity));

		slider.dragEndCallback += (caller) =>
		{
			SettingsService.Instance.CurrentSettings.KeyboardSensitivity = ToSettingsValue(slider.value);
		};
	}

	/// <summary>
	/// ToSliderValue and ToSettingsValue call Remap with source and target ranges swapped, so they
	/// convert in opposite directions.
	/// </summary>
	private float ToSliderValue(float keyboardSensitivity)
	{
		return keyboardSensitivity.Remap(Min, Max, slider.min, slider.max);
	}

	private float ToSettingsValue(float sliderValue)
	{
		return sliderValue.Remap(slider.min, slider.max, Min, Max);
	}
}
