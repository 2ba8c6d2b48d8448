/*
 * Keeps a slider in step with the Inertia setting, using the property's own minValue and maxValue
 * as the settings range. The handler given to SetHandlerAndCall moves the slider from the property
 * value; a finished drag converts back and assigns property.Value.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragMouseInertiaSlider : MonoBehaviour
{
	private iGUIFloatHorizontalSlider slider;

	/// <summary>
	/// Read afresh on every access, so Min and Max always come from the current settings object.
	/// </summary>
	private EventedPropertyWithLimits<float> property => SettingsService.Instance.CurrentSettings.Inertia;
	
	private float Min => property.minValue;
	private float Max => property.maxValue;

	private void Start()
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
		
		property.SetHandlerAndCall(value => { slider.setValue(ToSliderValue(value)); });

		slider.dragEndCallback += _ =>
		{
			property.Value = this.ToSettingsValue(slider.value);
		};
	}

	private float ToSliderValue(float settingValue)
	{
		return settingValue.Remap(Min, Max, slider.min, slider.max);
	}

	private float ToSettingsValue(float sliderValue)
	{
		return sliderValue.Remap(slider.min, slider.max, Min, Max);
	}
}
