/*
 * Keeps a slider in step with mouse sensitivity, whose settings range here is 0 to 2. The slider
 * is set once from MouseSensitivity on Start and again on each MouseSensitivityChanged. Only a
 * finished drag writes back, converted to the settings range.
 */
using aux;
using iGUI;
using settings;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragMouseSensitivitySlider : MonoBehaviour
{
	private iGUIFloatHorizontalSlider slider;
	
	private const float Min = 0.0f;
	private const float Max = 2.0f;

	private void Start()
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();

		SettingsService.Instance.CurrentSettings.MouseSensitivityChanged += (value) =>
		{
			slider.setValue(ToSliderValue(value));
		};

		slider.setValue(ToSliderValue(SettingsService.Instance.CurrentSettings.MouseSensitivity));

		slider.dragEndCallback += (caller) =>
		{
			SettingsService.Instance.CurrentSettings.MouseSensitivity = ToSettingsValue(slider.value);
		};
	}

	/// <summary>
	/// Mirror conversions: both call Remap, with the 0..2 range and the slider's min..max swapped
	/// between source and target.
	/// </summary>
	private float ToSliderValue(float mouseSensitivity)
	{
		return mouseSensitivity.Remap(Min, Max, slider.min, slider.max);
	}

	private float ToSettingsValue(float sliderValue)
	{
		return sliderValue.Remap(slider.min, slider.max, Min, Max);
	}
}
