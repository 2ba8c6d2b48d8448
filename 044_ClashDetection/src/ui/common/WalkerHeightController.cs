/*
 * Binds the walker camera height slider, limited to 1.6..13.1234, to the CameraHeight setting with
 * no conversion. The label shows the pending value during a drag, drag end saves slider.value, and
 * height or unit changes rerun Repaint.
 */
using aux;
using iGUI;
using settings;
using UnityEngine;

namespace ui.common
{
    public sealed class WalkerHeightController : MonoBehaviour
    {
        [SerializeField] 
        private iGUIFloatHorizontalSlider slider;
        
        [SerializeField]
        private Element valueElement;
        
        private void Start()
        {
            slider.min = slider.allowedMin = 1.6f;
            slider.max = slider.allowedMax = 13.1234f;

            slider.dragEndCallback += caller =>
            {
                SettingsService.Instance.CurrentSettings.CameraHeight = slider.value;
            };

            slider.valueChangeCallback += caller =>
            {
                // During a drag the label uses the one-argument FormatLengthToString, without the
                // unit and precision choice made in Repaint.
                valueElement.Title = UnitsConverter.FormatLengthToString(slider.newValue);
            };

            SettingsService.Instance.CurrentSettings.CameraHeightChanged += (value) => { this.Repaint(); };
            SettingsService.Instance.CurrentSettings.LinearUnits.OnChanged += (value) => { this.Repaint(); };
            
            Repaint();
        }

        private void Repaint()
        {
            var realValue = SettingsService.Instance.CurrentSettings.CameraHeight;
            slider.setValue(realValue);
            // Inches are replaced by feet for display; other units and the current decimal and
            // fraction precisions pass through unchanged.
            var newUnits = UnitsConverter.CurrentLinearUnits == UnitsEnum.Inches
                ? UnitsEnum.Feet
                : UnitsConverter.CurrentLinearUnits;
            var text = UnitsConverter.FormatLengthToString(realValue, newUnits,
                UnitsConverter.CurrentDecimalPrecision, UnitsConverter.CurrentFractionPrecision, true);
            valueElement.Title = text;
        }
    }
}
