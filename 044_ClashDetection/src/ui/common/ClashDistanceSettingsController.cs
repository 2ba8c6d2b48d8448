/*
 * Edits the clash visibility distance through a slider that works on the square root of the
 * distance. Moving the slider updates the unit-formatted label at once, and drag end commits the
 * squared value to settings. A change of that setting or of the linear units repaints both slider
 * and label from the stored distance.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.common
{
    public sealed class ClashDistanceSettingsController : MonoBehaviour
    {
        [SerializeField]
        private Element labelValue;

        [SerializeField] 
        private iGUIFloatHorizontalSlider sliderElement;

        /// <summary>
        /// Slider position is sqrt(distance) and distance is position squared, so position 10 means
        /// 100 and 20 means 400, giving finer steps at short distances.
        /// </summary>
        private static Func<float, float> convertToSliderFunc = (x => Mathf.Sqrt(x));
        private static Func<float, float> convertFromSliderFunc = (x => x * x);
        
        private void Start()
        {
            sliderElement.restrictValue = true;
            // Bounds are given as real distances and converted, so 1 and 1500 become slider limits
            // 1 and about 38.73.
            SetSliderBounds(1f, 1500f);

            sliderElement.valueChangeCallback += caller =>
            {
                RapaintLable();
            };
            
            sliderElement.dragEndCallback += caller =>
            {
                HandleDragEnd();
            };

            SettingsService.Instance.CurrentSettings.OnClashVisibilityDistanceChanged += Repaint;
            SettingsService.Instance.CurrentSettings.LinearUnits.OnChanged += _ => Repaint();
            
            Repaint();
        }

        /// <summary>
        /// Formats the squared value in the current linear units, so the label shows a real
        /// distance, not the slider position.
        /// </summary>
        private void RapaintLable()
        {
            var realValue = GetRealValueFromSlider();
            labelValue.Title = UnitsConverter.FormatLengthToString(realValue, true);
        }
        
        private void HandleDragEnd()
        {
            // Only drag end writes the setting; value changes during a drag update just the label.
            SettingsService.Instance.CurrentSettings.ClashVisibilityDistance = GetRealValueFromSlider();
        }

        private void Repaint()
        {
            SetSliderValue(SettingsService.Instance.CurrentSettings.ClashVisibilityDistance);
            RapaintLable();
        }

        private float GetRealValueFromSlider()
        {
            return convertFromSliderFunc(this.sliderElement.value);
        }

        private void SetSliderValue(float realValue)
        {
            this.sliderElement.setValue(convertToSliderFunc(realValue));
        }

        private void SetSliderBounds(float min, float max)
        {
            this.sliderElement.allowedMin = this.sliderElement.min = convertToSliderFunc(min);
            this.sliderElement.allowedMax = this.sliderElement.max = convertToSliderFunc(max);
        }
    }
}
