/*
 * Limits the FOV slider to 20..90, both as range and as allowed values, then keeps it at the FOV
 * setting. Start and FOVChanged move the slider, and only a finished drag writes slider.value back
 * to FOV.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public sealed class iActionEndDragFOVSlider : MonoBehaviour
{
    private iGUIFloatHorizontalSlider slider;

    private void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();

        slider.min = slider.allowedMin = 20f;
        slider.max = slider.allowedMax = 90f;

        SettingsService.Instance.CurrentSettings.FOVChanged += (value) =>
        {
            slider.setValue(value);
        };
        
        slider.setValue(SettingsService.Instance.CurrentSettings.FOV);
        slider.dragEndCallback += (caller) =>
        {
            SettingsService.Instance.CurrentSettings.FOV = slider.value;
        };

    }
}
