/*
 * Shows the camera height in a label as feet and metres. The label is written on Start from the
 * current settings, on every CameraHeightChanged, and, when a slider is assigned, on each slider
 * value change before anything is saved.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class CameraHeightUpdater : MonoBehaviour
{
    public iGUIFloatHorizontalSlider slider;
    private iGUILabel info;

    private void Start()
    {
        info = GetComponent<iGUILabel>();

        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += UpdateValue;
        UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);

        if (slider != null)
        {
            slider.valueChangeCallback += (_ =>
            {
                UpdateValue(slider.value);
            });
        }
    }

    private void UpdateValue(float value)
    {
        // Dividing by 3.28084 converts feet to metres, e.g. 6 becomes "6.00 ft / 1.83 m".
        info.label.text =
            $"{value:0.00} ft / {value / 3.28084f:0.00} m";
    }
}
