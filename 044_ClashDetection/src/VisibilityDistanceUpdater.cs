/*
 * Shows the visibility distance in a label as feet and metres. It is written on Start from
 * settings, on every VisibilityDistanceChanged, and, when a slider is assigned, on each slider
 * value change before any save.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class VisibilityDistanceUpdater : MonoBehaviour
{
    public iGUIFloatHorizontalSlider slider;
    private iGUILabel info;

    private void Start()
    {
        info = GetComponent<iGUILabel>();

        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += UpdateValue;
        UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);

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
        // Dividing by 3.28084 converts feet to metres, e.g. 100 becomes "100.00 ft / 30.48 m".
        info.label.text =
            $"{value:0.00} ft / {value / 3.28084f:0.00} m";
    }
}
