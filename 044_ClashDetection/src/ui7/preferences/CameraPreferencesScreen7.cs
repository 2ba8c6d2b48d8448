/*
 * Binds camera settings from the current settings to sliders, text labels and a checkbox when
 * Start runs. Each slider writes a float property within fixed bounds. Each label is bound to a
 * string property derived from that same property, so moving a slider also updates its caption.
 * NeedPreview returns true, and ResetToDefaults defers to SettingsService.ResetCamera.
 */
using aux;
using settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.preferences
{
    public class CameraPreferencesScreen7 : PreferencesScreen7Base
    {
        [SerializeField] private Slider7 fovSlider;
        [SerializeField] private Text fovLabel;
        [SerializeField] private Slider7 visiblitiyDistanceSlider;
        [SerializeField] private Text visiblityDistanceLabel;

        [SerializeField] private Slider7 eyeLevelSlider;
        [SerializeField] private Text eyeLevelLablel;

        [SerializeField] private Checkbox7 smoothCameraTransition;

        public override bool NeedPreview => true;


        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetCamera();
        }

        void Start()
        {
            ApplicationOptionsBase settings = SettingsServiceBase.Instance.CurrentSettings;

            
            IEventedProperty<float> fovProperty = settings.GetFovProperty();
            // Map derives a read-only caption that follows fovProperty whenever it changes.
            IGetEventedProperty<string> fovSliderCaption = fovProperty.Map(GetFOVSliderCaption);
            // The field-of-view slider is limited to 20..90.
            UI7Bindings.Bind(fovSlider, fovProperty, Slider7.eValueType.Float, 20f, 90f);
            UI7Bindings.Bind(fovLabel, fovSliderCaption);


            IEventedProperty<float> visibilityDistanceProperty = settings.GetVisibilityDistanceProperty();
            // The visibility distance uses a linear slider from 100 to 50000, and its label uses
            // the rounded distance formatter.
            UI7Bindings.Bind(visiblitiyDistanceSlider, visibilityDistanceProperty, Slider7.eValueType.Float, 100f, 50000f);
            IGetEventedProperty<string> visibilityDistanceStringProperty = visibilityDistanceProperty.GetFormattedRoundedDistanceString();
            UI7Bindings.Bind(visiblityDistanceLabel, visibilityDistanceStringProperty);

            var cameraHeightProperty = settings.GetCameraHeightProperty();
            // The eye level slider runs from 1.6 to 13.1234, and its label uses the unrounded
            // GetFormattedDistanceString, unlike the visibility distance label.
            UI7Bindings.Bind(eyeLevelSlider, cameraHeightProperty, Slider7.eValueType.Float, 1.6f, 13.1234f);
            var cameraHeightStringProperty = cameraHeightProperty.GetFormattedDistanceString();
            UI7Bindings.Bind(eyeLevelLablel, cameraHeightStringProperty);

            UI7Bindings.Bind(smoothCameraTransition, settings.IsSmoothCameraTeleportationEnabled);


        }

        static string GetFOVSliderCaption(float fovValue)
        {
            // The cast truncates, so a value of 45.9 is inserted into the localized template as
            // 45.
            return string.Format("Full.Preferences.Camera.FovMarker".LocalizeString(), (int)fovValue);
        }
    }
}
