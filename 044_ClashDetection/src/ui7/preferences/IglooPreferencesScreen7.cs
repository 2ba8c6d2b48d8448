/*
 * Builds the navigation controller page as a two-option dropdown over a boolean. Start creates the
 * dropdown and uses the bridge's current flag as the initial choice. Submitting a choice asks the
 * bridge to switch, and changes to the bridge's property toggle the dropdown so it stays in step.
 */
using System.Collections.Generic;

using aux;

using Evvirel;

using UI;

using UnityEngine;

namespace ui7.preferences
{
    /// <summary>
    /// Picks which controller drives navigation: true means Igloo and false means Evvirel. The
    /// option order puts Evvirel first.
    /// </summary>
    public class IglooPreferencesScreen7 : PreferencesScreen7Base
    {
        private const string IglooControllerString = "Igloo";
        private const string EvvirelControllerString = "Evvirel";

        [SerializeField]
        private DropdownList7 dropdownList;

        [SerializeField]
        private ContextMenuDropdownListElement7 dropdownListElementPrefab;

        [SerializeField]
        private DropdownToggle7 currentControllerButton;

        private readonly List<bool> _options = new()
        {
            false,
            true
        };

        private Dropdown7<bool, DropdownList7ItemPresenterWithPreferredWidth<bool>> _currentControllerDropdown;

        /// <summary>
        /// Looked up through the singleton on every access instead of being cached.
        /// </summary>
        private ViewerIglooControllerBridge iglooController => Singleton<ViewerIglooControllerBridge>.Instance;

        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetIgloo();
        }

        private void Start()
        {
            // Removed again in OnDestroy.
            SettingsService.Instance.CurrentSettings.CurrentLanguage.OnChanged += OnLanguageChanged;
            _currentControllerDropdown = new Dropdown7<bool, DropdownList7ItemPresenterWithPreferredWidth<bool>>(currentControllerButton,
                dropdownList);
            _currentControllerDropdown.Submitted += OnSelectOption;
            _currentControllerDropdown.Initialize(_options,
                val => new DropdownList7ItemPresenterWithPreferredWidth<bool>(
                    val, GetIglooCaption, dropdownListElementPrefab, HelperV5.UIElementHeight),
                iglooController.iglooControlsNavigation);
            // Keeps the dropdown following the bridge, including when the flag changes from
            // elsewhere.
            iglooController.iglooControlsNavigationProp.SetHandlerAndCall(OnIglooControlsChanged);
        }

        private void OnIglooControlsChanged(bool isIgloo)
        {
            _currentControllerDropdown.Toggle(isIgloo);
        }

        private void OnLanguageChanged(LanguageId _)
        {
            // Refreshes the title on a language change, even though GetIglooCaption returns fixed
            // strings.
            _currentControllerDropdown.UpdateToggleButtonTitle();
        }

        private void OnDestroy()
        {
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }

        private void OnSelectOption(bool isIgloo)
        {
            iglooController.SwitchIglooControlsNavigation(isIgloo);
        }

        private static string GetIglooCaption(bool isIgloo)
        {
            // The captions are constant strings and are not localized.
            return isIgloo ? IglooControllerString : EvvirelControllerString;
        }
    }
}
