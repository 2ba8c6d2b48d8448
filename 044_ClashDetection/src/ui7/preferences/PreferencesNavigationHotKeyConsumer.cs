/*
 * Maps the keys F5 to F9 to navigation modes. When one of these keys is pressed in an allowed
 * screen state, the chosen mode is written to the current settings. The constructor turns each
 * dictionary entry into a named trigger with a hotkey config. Consume passes input to the shared
 * strategy with those triggers. IsActive limits them to the scene, track recorder, settings,
 * section cut, ruler, test fit and 3D stamps states.
 */
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using settings;
using UnityEngine;

namespace ui7.preferences
{
    public class PreferencesNavigationHotKeyConsumer : IToggleConsumer
    {
        /// <summary>
        /// Public and static, so other code can read the key-to-mode mapping without an instance.
        /// </summary>
        public static readonly IReadOnlyDictionary<KeyCode, NavigationModeEnum> hotkeys = new Dictionary<KeyCode, NavigationModeEnum>
        {
            {KeyCode.F5, NavigationModeEnum.Game},
            {KeyCode.F6, NavigationModeEnum.Revit},
            {KeyCode.F7, NavigationModeEnum.SketchUp},
            {KeyCode.F8, NavigationModeEnum.Evvirel},
            {KeyCode.F9, NavigationModeEnum.NavisworksWalk},
        };

        private readonly List<TriggerData> triggers;
        private readonly FeaturesController featuresController;
        private readonly SettingsServiceBase settings;

        /// <summary>
        /// Evaluated from the current state on each read. Modal and message states are not listed,
        /// so the hotkeys are off there.
        /// </summary>
        public bool IsActive
        {
            get
            {
                switch (featuresController.CurrentState)
                {
                    case ScreensEnum.SCENE_SCREEN:
                    case ScreensEnum.TRACK_RECORDER_SCREEN:
                    case ScreensEnum.SETTINGS_SCREEN:
                    case ScreensEnum.SECTION_CUT:
                    case ScreensEnum.RULER_SCREEN:
                    case ScreensEnum.TEST_FIT_SCREEN:
                    case ScreensEnum.STAMPS_3D_SCREEN:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Both singletons are fetched once here, so they must already exist when this consumer is
        /// built.
        /// </summary>
        public PreferencesNavigationHotKeyConsumer()
        {
            featuresController = Singleton<FeaturesController>.Instance;
            settings           = Singleton<SettingsServiceBase>.Instance;
            triggers           = new List<TriggerData>();
            
            foreach (KeyValuePair<KeyCode, NavigationModeEnum> item in hotkeys)
            {
                // Each closure captures its own mode. For example, the F7 trigger always sets
                // SketchUp.
                KeyCode     key  = item.Key;
                NavigationModeEnum mode = item.Value;
                
                // The trigger is named after its key, for example "Navigation F5".
                var trigger = new TriggerData(
                    $"Navigation {key}",
                    () => HandleNavigationModeHotkey(mode),
                    new HotKeyConfig(key, HotkeyOptions.ArrowLikeBlocker)
                );
                triggers.Add(trigger);
            }
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add(nameof(PreferencesNavigationHotKeyConsumer));
            UIHelperShared.Fill(log, triggers);
        }

        private void HandleNavigationModeHotkey(NavigationModeEnum mode)
        {
            // Writes the mode even when it is already current.
            settings.CurrentSettings.NavigationMode = mode;
        }
    }
}
