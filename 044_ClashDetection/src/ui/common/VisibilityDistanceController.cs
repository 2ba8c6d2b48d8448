/*
 * Binds a visibility distance slider, limited to 100..50000, to the VisibilityDistance setting
 * with no conversion. While dragging, the label follows the pending value. The setting is written
 * on drag end, and a change of the setting or of the units repaints slider and label.
 */
using aux;
using iGUI;
using settings;
using UnityEngine;

namespace ui.common
{
    public sealed class VisibilityDistanceController : MonoBehaviour
    {
        [SerializeField] 
        private iGUIFloatHorizontalSlider slider;
        
        [SerializeField]
        private Element valueElement;
        
        private void Start()
        {
            slider.min = slider.allowedMin = 100f;
            slider.max = slider.allowedMax = 50000f;

            slider.dragEndCallback += caller =>
            {
                SettingsService.Instance.CurrentSettings.VisibilityDistance = slider.value;
            };

            slider.valueChangeCallback += caller =>
            {
                // Uses newValue, the value being moved to, while drag end commits slider.value.
                valueElement.Title = GetUnitsValueText(slider.newValue);
            };

            SettingsService.Instance.CurrentSettings.VisibilityDistanceChanged += (value) => { this.Repaint(); };
            SettingsService.Instance.CurrentSettings.LinearUnits.OnChanged += (value) => { this.Repaint(); };
            
            Repaint();
        }      
        
        private void Repaint()
        {
            var realFoot = SettingsService.Instance.CurrentSettings.VisibilityDistance;
            slider.setValue(realFoot);
            valueElement.Title = GetUnitsValueText(realFoot);
        }

        private string GetUnitsValueText(float value)
        {
            // Inches are shown as feet and every other unit as set, with the current decimal and
            // fraction precision, so a distance with inches selected is written in feet.
            var newUnits = UnitsConverter.CurrentLinearUnits == UnitsEnum.Inches
                ? UnitsEnum.Feet
                : UnitsConverter.CurrentLinearUnits;
            
            return UnitsConverter.FormatLengthToString(value, newUnits, UnitsConverter.CurrentDecimalPrecision, UnitsConverter.CurrentFractionPrecision, true);
        }
    }
}
