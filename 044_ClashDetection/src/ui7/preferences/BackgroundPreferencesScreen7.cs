/*
 * Drives the background page of the preferences window. Three radio buttons share one
 * background-type setting, and each choice shows only its own panel: a custom time slider, a night
 * panel, or a solid color picker. In Start, a handler is set on each of the type, color and
 * day-time settings. Each handler asks the scene builder, when one exists, to reapply the
 * background. The slider and a text label are both bound to the day-time value, and the label
 * receives it mapped to a formatted time string.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.preferences
{
    public class BackgroundPreferencesScreen7 : PreferencesScreen7Base
    {
        [SerializeField] private RadioButton7 horizonCustomTime;
        [SerializeField] private RadioButton7 horizonNight;
        [SerializeField] private RadioButton7 solidColor;
        
        [SerializeField] private GameObject     customTimeContainer;
        [SerializeField] private GameObject     nightContainer;
        [SerializeField] private GameObject     solidColorContainer;
        [SerializeField] private ColorPicker7   solidColorPicker;
        [SerializeField] private Color32[]      solidColorPresets;
        [SerializeField] private Slider7        customTimeSlider;
        [SerializeField] private Text           customTimeLabel;
        
        /// <summary>
        /// The controller reads this when this tab is toggled on and feeds it into its
        /// camera-preview condition.
        /// </summary>
        public override Boolean NeedPreview => true;

        private void Start() {
            settings.ApplicationOptionsBase options = SettingsServiceBase.Instance.CurrentSettings;
            
            EventedProperty<settings.BackgroundTypeEnum> prop = options.BackgroundType;
            
            // All three radio buttons bind to the same property, each with the enum value it
            // stands for.
            UI7Bindings.Bind(horizonCustomTime, prop, settings.BackgroundTypeEnum.HorizonTime);
            UI7Bindings.Bind(horizonNight, prop, settings.BackgroundTypeEnum.HorizonNight);
            UI7Bindings.Bind(solidColor, prop, settings.BackgroundTypeEnum.SolidColor);
            // One handler covers both panel visibility and the scene refresh for any of the three
            // background types.
            prop.SetHandlerAndCall(OnBackgroundTypeChanged);

            options.BackgroundColor.SetHandlerAndCall(OnBackgroundColorChanged);
            UI7Bindings.Bind(solidColorPicker, options.BackgroundColorTyped, solidColorPresets);
            
            options.BackgroundDayTime.SetHandlerAndCall(OnBackgroundDayChanged);
            // The upper bound of 23.99 hours keeps the value below 24, so it always maps to a time
            // within a single day.
            UI7Bindings.Bind(
                customTimeSlider,
                options.BackgroundDayTime,
                Slider7.eValueType.Float,
                minValue: 0f,
                maxValue: 23.99f
            );
            // Worked example: 13.5 becomes 13 hours 30 minutes added to DateTime.MinValue, and the
            // helper formats that date as the label text.
            IGetEventedProperty<String> timeLabelProperty = options.BackgroundDayTime
                .Map(val => MarkersHelperShared.GetTimeStringNoLocalConvert(Time2date(val)));
            UI7Bindings.Bind(customTimeLabel, timeLabelProperty);
        }
        
        private void OnBackgroundTypeChanged(settings.BackgroundTypeEnum type) {
            customTimeContainer.SetActive(type == settings.BackgroundTypeEnum.HorizonTime);
            nightContainer.SetActive(type == settings.BackgroundTypeEnum.HorizonNight);
            solidColorContainer.SetActive(type == settings.BackgroundTypeEnum.SolidColor);
            // The scene builder can be absent, and then only the panels change.
            SceneBuilder.Instance?.ApplyBackground();
        }
        
        private void OnBackgroundColorChanged(Int32 a) {
            SceneBuilder.Instance?.ApplyBackground();
        }

        private void OnBackgroundDayChanged(Single a) {
            SceneBuilder.Instance?.ApplyBackground();
        }

        /// <summary>
        /// Converts fractional hours to a DateTime on the minimum date. The clamp also covers
        /// values the slider cannot produce: -1 gives 00:00, and 30 gives about 23:59:24, since
        /// 0.99 hours is 59.4 minutes.
        /// </summary>
        private static DateTime Time2date(Single time) {
            var timeSpan = TimeSpan.FromHours(Mathf.Clamp(time, 0, 23.99f));
            return DateTime.MinValue + timeSpan;
        }

        /// <summary>
        /// The controller runs this from its menu item for restoring the current page while this
        /// tab is selected.
        /// </summary>
        public override void ResetToDefaults() => 
            SettingsService.Instance.ResetBackground();
    }
}
