/*
 * Shows the navigation preferences and ties each control to a property of the shared current
 * settings. Start wires everything once: the mode dropdown, four sliders each paired with a
 * numeric text label through one shared range-mapped adapter, three checkboxes and a pair of
 * joystick-side radio buttons. The dropdown's option list is rebuilt on every open from the hotkey
 * table. Its collapsed caption is refreshed whenever the mode or the interface language changes.
 * The language subscription made in Start is removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using AppProfiler;
using aux;
using settings;

namespace ui7.preferences
{
    public class NavigationPreferencesScreen7 : PreferencesScreen7Base
    {
        /// <summary>
        /// Format for every slider label: "0" rounds to a whole number, so 42.6 is shown as "43".
        /// </summary>
        private const string SliderValueFormat = "0";
        
        [SerializeField]
        private AppProfiler.Dropdown dropdown;
        
        [SerializeField] 
        private DropdownToggle7 navigationModeButton;
        
        [SerializeField]
        private Slider7 navigationInertiaSlider;

        [SerializeField]
        private Text intertiaText;

        [SerializeField]
        private Slider7 rotationSensitivitySlider;

        [SerializeField]
        private Text rotationSensitivityText;
        
        [SerializeField]
        private Slider7 flySpeedSlider;

        [SerializeField]
        private Text flySpeedText;

        [SerializeField]
        private Slider7 walkSpeedSlider;

        [SerializeField]
        private Text walkSpeedText;

        [SerializeField]
        private Checkbox7 invertMouseVertical;

        [SerializeField]
        private Checkbox7 invertVerticalRotation;

        [SerializeField]
        private Checkbox7 invertHorizontalRotation;

        [SerializeField]
        private RadioButton7 virtualJoystickOnRight;

        [SerializeField]
        private RadioButton7 virtualJoystickOnLeft;
        
        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetNavigation();
        }

        private void Start()
        {
            var settings = SettingsService.Instance.CurrentSettings;
            // Mode captions are localized strings, so a language change must re-render the
            // collapsed dropdown caption; this handler is detached again in OnDestroy.
            settings.CurrentLanguage.OnChanged += OnLanguageChanged;

            InitNavigationDropdown(settings.GetNavigationModeProperty());
            
            // The slider and its text share one adapter, so both show the same scaled value. The
            // mapping pairs the stored 0–1 range with 0–100, so a stored 0.35 appears as 35 on the
            // slider and as "35" in the label.
            var inertiaAdapter = settings.Inertia.MapToRange(0f, 1f, 0f, 100f);
            UI7Bindings.Bind(navigationInertiaSlider, inertiaAdapter, Slider7.eValueType.Int, 0f, 100f);
            UI7Bindings.Bind(intertiaText, inertiaAdapter.Map(f => f.ToString(SliderValueFormat)));
            
            // Sensitivities are stored in 0–2 and shown as 0–100, so a stored 1.0 gives a slider
            // value of 50 and the label "50".
            var mouseSensitivityAdapter = settings.GetMouseSensitivityProperty().MapToRange(0.0f, 2.0f, 0, 100);
            UI7Bindings.Bind(rotationSensitivitySlider, mouseSensitivityAdapter, Slider7.eValueType.Int, 0f, 100f);
            UI7Bindings.Bind(rotationSensitivityText, mouseSensitivityAdapter.Map(f => f.ToString(SliderValueFormat)));

            var keyboardSensitivityAdapter = settings.GetKeyboardSensitivityProperty().MapToRange(0.0f, 2.0f, 0, 100);
            UI7Bindings.Bind(flySpeedSlider, keyboardSensitivityAdapter, Slider7.eValueType.Int, 0f, 100f);
            UI7Bindings.Bind(flySpeedText, keyboardSensitivityAdapter.Map(f => f.ToString(SliderValueFormat)));

            // Walk speed uses the same 0–2 to 0–100 mapping as the two sliders above.
            var walkSensitivityAdapter = settings.GetWalkSensitivity.MapToRange(0.0f, 2.0f, 0, 100);
            UI7Bindings.Bind(walkSpeedSlider, walkSensitivityAdapter, Slider7.eValueType.Int, 0f, 100f);
            UI7Bindings.Bind(walkSpeedText, walkSensitivityAdapter.Map(val => val.ToString(SliderValueFormat)));
            
            UI7Bindings.Bind(invertMouseVertical, settings.MouseInvertionVertical);
            UI7Bindings.Bind(invertHorizontalRotation, settings.MouseInvertionHorizontal);
            UI7Bindings.Bind(invertVerticalRotation, settings.MouseInvertionVertical);
            
            // Both radio buttons write the one LeftHander flag. The right-side button is bound to
            // the value true and the left-side one to false, so selecting either sets the flag to
            // its bound value.
            UI7Bindings.Bind(virtualJoystickOnRight, settings.LeftHander, true);
            UI7Bindings.Bind(virtualJoystickOnLeft, settings.LeftHander, false);
        }

        /// <summary>
        /// Sets up the toggle-style mode picker around the given property. The click handler, the
        /// caption handler and the visibility handler all act on the same dropdown instance.
        /// </summary>
        private void InitNavigationDropdown(IEventedProperty<NavigationModeEnum> currentNavigationMode)
        {
            navigationModeButton.Clicked += () =>
            {
                // A click while the list is open closes it instead of rebuilding it.
                if (dropdown.IsVisible.Value)
                {
                    dropdown.Hide();
                    return;
                }

                var builder = new DropdownButtonsBuilder();
                var buttonsList = new List<DropdownOptions>();

                // One option is made per hotkey table entry, in table order. The selection flag is
                // computed at open time, so the check mark matches the mode current at that
                // moment.
                foreach (var (hotKey, navigationMode) in PreferencesNavigationHotKeyConsumer.hotkeys)
                {
                    var keyHint = hotKey.ToString();
                    var isSelected = currentNavigationMode.Value == navigationMode;
                    // Picking an option writes the mode property, which the caption handler
                    // registered below listens to.
                    var button = builder.BuildButton(GetNavigationModeCaption(navigationMode))
                        .WithKeyTip(keyHint)
                        .WithSelectionState(isSelected)
                        .OnClick(() => currentNavigationMode.Value = navigationMode)
                        .CreateOption();
                    buttonsList.Add(button);
                }

                var triggerArea = navigationModeButton.ListPlacementArea;
                var width = triggerArea.rect.width;
                // The list is sized to the trigger area's width, with width recalculation turned
                // off first; a 240-unit-wide trigger gives a 240-unit list.
                this.dropdown.SetBlockWidthRecalc(true);
                this.dropdown.SetWidth(width);
                this.dropdown.SetOptions(buttonsList);
                this.dropdown.OpenByRectangleButton(triggerArea);
            };

            // Keeps the collapsed caption in step with the selected mode.
            currentNavigationMode.SetHandlerAndCall(mode =>
            {
                var currentLabel = GetNavigationModeCaption(mode);
                dropdown.SetCurrentValueText(currentLabel);
            });
            
            // Mirrors the list's open state onto the button's expanded look, whichever way the
            // list was opened or closed.
            dropdown.IsVisible.OnChanged += visible =>
            {
                navigationModeButton.SetExpanded(visible);
            };
        }

        /// <summary>
        /// Maps each known mode to a localized caption. An unknown value yields an error message
        /// string instead of throwing, so the UI still has text to show.
        /// </summary>
        private static string GetNavigationModeCaption(NavigationModeEnum navigationMode)
        {
            return navigationMode switch
            {
                NavigationModeEnum.Game => "Game".LocalizeString(),
                NavigationModeEnum.Revit => "Revit".LocalizeString(),
                NavigationModeEnum.SketchUp => "SketchUp".LocalizeString(),
                NavigationModeEnum.Evvirel => "Evvirel".LocalizeString(),
                NavigationModeEnum.NavisworksWalk => "Navisworks Walk".LocalizeString(),
                _ => navigationMode.GetInvalidEnumVariantErrorMessage(),
            };
        }
        
        /// <summary>
        /// The language id is not used; the caption is rebuilt from the current mode so that it is
        /// localized again.
        /// </summary>
        private void OnLanguageChanged(Evvirel.LanguageId languageId)
        {
            var settings = SettingsServiceBase.Instance.CurrentSettings;
            var currentMode = settings.NavigationMode;
            this.dropdown.SetCurrentValueText(GetNavigationModeCaption(currentMode));
        }

        /// <summary>
        /// Detaches the language handler so the settings object no longer calls into this destroyed
        /// screen.
        /// </summary>
        private void OnDestroy()
        {
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }
    }
}
