/*
 * Keeps the slider at ZoomSensitivity on Start and on every ZoomSensitivityChanged. The act
 * override writes the slider value back with no conversion.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragZoomSensivitySlider : iGUIAction
{
	private iGUIFloatHorizontalSlider slider;

	private void Start()
	{
		slider = this.GetComponent<iGUIFloatHorizontalSlider>();

		Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += (value) =>
		{
			slider.setValue(value);
		};

		slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity);
	}

	public override void act(iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity = slider.value;
	}
}
