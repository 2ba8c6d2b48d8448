/*
 * Binds 3D view preferences to the current settings in Start: selection colour, selection
 * resolution, axis widget visibility, clicking through transparent objects, and clash pin
 * visibility distance. Two settings also get extra handlers. A colour change is copied into
 * SceneBuilder.Color_Select, and both colour and axis-widget changes call DisableScreenshot.Call.
 * The clash pin slider works on a 0..1 scale that the nested LogarithmicSliderValueMapper converts
 * to and from the stored distance, while its label reads the stored distance directly. A
 * language-change handler, added in Start and removed in OnDestroy, refreshes the resolution
 * dropdown title.
 */
using Evvirel;
using System.Collections.Generic;
using aux;
using settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.preferences
{
    public class Common3DPreferencesScreen7 : PreferencesScreen7Base
    {
        /// <summary>
        /// The mapping is square-root: slider t = sqrt((d - min) / (max - min)) and back d =
        /// Lerp(min, max, t²). With min 1 and max 1500, d = 375.75 gives t = sqrt(374.75 / 1499) =
        /// sqrt(0.25) = 0.5, so the first half of the slider covers the first quarter of the range,
        /// giving finer control at short distances.
        /// </summary>
        public class LogarithmicSliderValueMapper : aux.Extensions.ITwoWaysEventedPropertyValueMapper<float, float>
        {
            private readonly float minValue;
            private readonly float maxValue;
            public LogarithmicSliderValueMapper(float minValue, float maxValue)
            {
                this.minValue = minValue;
                this.maxValue = maxValue; 
            }
            public float ConvertToResult(float source)
            {
                // InverseLerp clamps to 0..1, so a stored distance outside min..max puts the
                // slider at an end.
                return Mathf.Sqrt(Mathf.InverseLerp(minValue, maxValue, source));
            }
            public float ConvertToSource(float value, float source)
            {
                // Squaring undoes the square root in ConvertToResult. The result depends only on
                // the slider value, not on the previous source, and Lerp clamps t² to 0..1.
                float val = Mathf.Lerp(minValue, maxValue, value * value);
                return val;
            }
        }

        [SerializeField] private ContextMenuDropdownListElement7 dropdownElementPrefab;
        [SerializeField] private DropdownList7 dropdownList;

        [SerializeField] private DropdownToggle7 selectionResolutionButton;

        [SerializeField] private Checkbox7 transparentObjectClickableCheckbox;
        [SerializeField] private Checkbox7 showXYZAxisCheckbox;

        [SerializeField] private ColorPicker7 selectionColorPicker;
        /// <summary>
        /// Preset swatches handed to the colour picker along with the binding.
        /// </summary>
        [SerializeField] private Color32[] presets;

        [SerializeField] private Slider7 clashPinVisibilityDistanceIn3DSlider;
        [SerializeField] private Text clashPinVisibilityDistanceIn3DLabel;


        private Dropdown7<SelectionResolver.SelectionResolutionType, DropdownList7ItemPresenterWithPreferredWidth<SelectionResolver.SelectionResolutionType>> _selectionResolutionDropdown;


        public override bool NeedPreview => true;


        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetCommon3D();
        }

        void Start()
        {
            ApplicationOptionsBase settings = SettingsServiceBase.Instance.CurrentSettings;

            
            
            settings.CurrentLanguage.OnChanged += OnLanguageChanged;

            var selectionDefaultColorSetter = settings.SelectionColorTyped;
            UI7Bindings.Bind(selectionColorPicker, selectionDefaultColorSetter, presets);
            // Added on top of the binding so every colour change also reaches the scene builder's
            // selection colour.
            selectionDefaultColorSetter.OnChanged += OnSelectionColorChanged; 

            // These five types are the only options offered, passed to Bind as the dropdown's item
            // list.
            List<SelectionResolver.SelectionResolutionType> resolutionOptions = new()
            {
                SelectionResolver.SelectionResolutionType.LastObject,
                SelectionResolver.SelectionResolutionType.FirstObject,
                SelectionResolver.SelectionResolutionType.Geometry,
                SelectionResolver.SelectionResolutionType.Layer,
                SelectionResolver.SelectionResolutionType.File,
            };
            _selectionResolutionDropdown = new Dropdown7<SelectionResolver.SelectionResolutionType, DropdownList7ItemPresenterWithPreferredWidth<SelectionResolver.SelectionResolutionType>>
                (
                    selectionResolutionButton, 
                    dropdownList
                );
            UI7Bindings.Bind(
                _selectionResolutionDropdown, 
                settings.SelectionResolution, 
                resolutionOptions,
                GetSelectionResolutionName,
                dropdownElementPrefab
            );

            UI7Bindings.Bind(showXYZAxisCheckbox, settings.widget3dXYZ);
            // Added on top of the checkbox binding so toggling the axis widget also calls
            // DisableScreenshot.
            settings.widget3dXYZ.OnChanged += OnXYZWidgetVisiblityChanged;

            UI7Bindings.Bind(transparentObjectClickableCheckbox, settings.clickTransparent);

            // clash pin visibility distance in 3d view
            const float minVisibilityDistance = 1f;
            // These bounds give the mapper its min and max; distances are clamped to 1..1500 on
            // the slider side.
            const float maxVisibilityDistance = 1500f;
            var mapper = new LogarithmicSliderValueMapper(minVisibilityDistance, maxVisibilityDistance);
            // MapTwoWay gives the slider a 0..1 view of the distance, which is why the slider
            // below is bound with bounds 0 and 1.
            var visibilityDistanceSliderPropertyMapper = settings.GetClashVisibilityDistanceProperty().MapTwoWay(mapper);
            UI7Bindings.Bind(clashPinVisibilityDistanceIn3DSlider, visibilityDistanceSliderPropertyMapper, Slider7.eValueType.Float, 0, 1);
            // Built from the unmapped property, so the label shows the real distance rather than
            // the 0..1 slider position.
            var visibilityDistanceStringProperty = settings.GetClashVisibilityDistanceProperty().GetFormattedDistanceString();
            UI7Bindings.Bind(clashPinVisibilityDistanceIn3DLabel, visibilityDistanceStringProperty);


        }

        private void OnLanguageChanged(LanguageId _)
        {
            _selectionResolutionDropdown.UpdateToggleButtonTitle();
        }

        private void OnDestroy()
        {
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// Each type is shown under its own name, spaced ("Last Object", "First Object").
        /// </summary>
        static string GetSelectionResolutionName(SelectionResolver.SelectionResolutionType resolutionType)
        {
            // Values without a case get their text from GetInvalidEnumVariantErrorMessage.
            return resolutionType switch
            {
                SelectionResolver.SelectionResolutionType.LastObject => "Last Object".LocalizeString(),
                SelectionResolver.SelectionResolutionType.FirstObject => "First Object".LocalizeString(),
                SelectionResolver.SelectionResolutionType.Geometry => "Geometry".LocalizeString(),
                SelectionResolver.SelectionResolutionType.Layer => "Layer".LocalizeString(),
                SelectionResolver.SelectionResolutionType.File => "File".LocalizeString(),
                _ => resolutionType.GetInvalidEnumVariantErrorMessage()
            };
        }

        static void OnSelectionColorChanged(Color32 color)
        {
            // Written into a static on SceneBuilder, so it affects everything that reads that
            // value, not just this screen.
            SceneBuilder.Color_Select = color;
            DisableScreenshot.Call(); 
        }

        static void OnXYZWidgetVisiblityChanged(bool _)
        {
            DisableScreenshot.Call();
        }
    }
}
