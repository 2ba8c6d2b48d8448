/*
 * Shows the switchback preferences and binds each checkbox, slider and label once in Start to
 * properties of the shared current settings. The two size values each drive both a slider and a
 * text label. Dragging a slider updates its label through the same property. ResetToDefaults
 * restores this group through the settings service.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui7.preferences
{
    public class SwitchbackPreferencesScreen7 : PreferencesScreen7Base
    {
        [SerializeField]
        private Checkbox7 switchbackOnDoubleClick;
        
        [SerializeField]
        private Slider7 boxSizeSlider;
        
        [SerializeField]
        private Text boxSizeLabel;

        [SerializeField]
        private Checkbox7 alignBoxWithLevels;

        [SerializeField] 
        private Checkbox7 encloseRelatedObjects;

        [SerializeField]
        private Slider7 boxSizeFromBCFMultiplier;

        [SerializeField]
        private Text boxSizeFromBCFMultiplierLabel;

        [SerializeField]
        private Checkbox7 useCameraPositionFromBCFIssues;

        private void Start()
        {
            var options = SettingsService.Instance.CurrentSettings;

            UI7Bindings.Bind(switchbackOnDoubleClick, options.SwitchbackOnIssueDoubleClick);
            UI7Bindings.Bind(alignBoxWithLevels, options.BoxHeightDefinedByNeighboringLevels);
            UI7Bindings.Bind(encloseRelatedObjects, options.BoxMustIncludeAllSelectedObjectsForIssues);
            
            // No explicit range is passed for this slider, unlike the multiplier slider below.
            UI7Bindings.Bind(boxSizeSlider, options.BoxSideForIssuesWithoutSection, Slider7.eValueType.Float);
            UI7Bindings.Bind(useCameraPositionFromBCFIssues, options.IsUseCameraPosiontFromBCFEnabled);
            // The multiplier slider works in floats and is limited to 0.25–3.0.
            UI7Bindings.Bind(boxSizeFromBCFMultiplier, options.BCFSectionBoxSizeMultiplicator, Slider7.eValueType.Float, 0.25f, 3.0f);
            
            // The label shows the box side as a formatted distance string rather than a bare
            // number.
            var boxSizeLabelValue = options.BoxSideForIssuesWithoutSection.GetFormattedDistanceString();
            UI7Bindings.Bind(boxSizeLabel, boxSizeLabelValue);

            // Two decimals are shown, so a multiplier of 1.5 appears as "1.50" and 0.25 as "0.25".
            var boxSizeFromBCFMultiplierValue = options.BCFSectionBoxSizeMultiplicator.Map(val => $"{val:0.00}");
            UI7Bindings.Bind(boxSizeFromBCFMultiplierLabel, boxSizeFromBCFMultiplierValue);
        }
        
        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetSwitchback();
        }
    }
}
