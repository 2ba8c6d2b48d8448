/*
 * Builds the general preferences page and ties each control to a property of the current settings
 * object. Awake wires everything once: the browse button, checkboxes bound to boolean settings,
 * and four dropdowns that share one list and one element prefab, each with its own option list and
 * caption function. The working-folder path lives in a separate model whose path property feeds
 * the input field. A folder picked in the native dialog is checked and then handed to that model.
 * OnShow decides on each showing whether the working-folder row is visible, and a language change
 * refreshes the dropdown titles whose captions are localized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using Evvirel;
using settings;
using UI;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

namespace ui7.preferences
{
    public class GeneralPreferencesScreen7 : PreferencesScreen7Base
    {
        /// <summary>
        /// Row holding all working-folder controls; OnShow shows or hides it as a whole.
        /// </summary>
        [SerializeField]
        private GameObject workingFolderElementContainer;

        [SerializeField]
        private InputField7 workingFolderPath;

        [SerializeField]
        private Button setWorkingPathButton;

        /// <summary>
        /// One list instance shared by all four dropdowns on this page, each paired with its own
        /// toggle button.
        /// </summary>
        [SerializeField]
        private DropdownList7 dropdownList;

        [SerializeField]
        private ContextMenuDropdownListElement7 dropdownElementPrefab;

        [SerializeField]
        private DropdownToggle7 languageButton;

        [SerializeField]
        private DropdownToggle7 uiScaleButton;

        [SerializeField]
        private DropdownToggle7 defaultScreenButton;

        [SerializeField]
        private Checkbox7 spellCheckCheckbox;

        [SerializeField]
        private DropdownToggle7 spellCheckLanguageButton;

        [SerializeField]
        private Checkbox7 rightToLeftSupportCheckbox;

        [SerializeField]
        private Checkbox7 alwaysUpdateCheckbox;

        [SerializeField]
        private Checkbox7 selectModelsCheckbox;

        private Dropdown7<LanguageId, DropdownList7ItemPresenterWithPreferredWidth<LanguageId>> _languageDropdown;

        /// <summary>
        /// Holds the working-folder path: its path property drives the input field, and SetPath
        /// stores a folder the user picked.
        /// </summary>
        private readonly WorkingFolderModel _workingFolderModel = new WorkingFolderModel();

        private Dropdown7<LanguageId, DropdownList7ItemPresenterWithPreferredWidth<LanguageId>> _spellCheckDropdown;

        private Dropdown7<UIScaleEnum, DropdownList7ItemPresenterWithPreferredWidth<UIScaleEnum>> _uiScaleDropdown;

        private Dropdown7<ProjectOpener.StartupMode, DropdownList7ItemPresenterWithPreferredWidth<ProjectOpener.StartupMode>>
            _defaultScreenDropdown;

        /// <summary>
        /// Resets only the general group of settings, not graphics or other groups.
        /// </summary>
        public override void ResetToDefaults()
        {
            SettingsService.Instance.ResetGeneral();
        }

        protected override void Awake()
        {
            base.Awake();

            var currentSettings = SettingsService.Instance.CurrentSettings;
            setWorkingPathButton.onClick.AddListener(OnBrowseFolder);

            // Removed again in OnDestroy.
            currentSettings.CurrentLanguage.OnChanged += OnLanguageChanged;
            // Keeps the input field in step with the model's path whenever it changes.
            _workingFolderModel.CurrentPath.SetHandlerAndCall(SetWorkingFolderPathValue);

            _defaultScreenDropdown = new Dropdown7<ProjectOpener.StartupMode, DropdownList7ItemPresenterWithPreferredWidth<ProjectOpener.StartupMode>>(
                defaultScreenButton, dropdownList);
            _languageDropdown = new Dropdown7<LanguageId, DropdownList7ItemPresenterWithPreferredWidth<LanguageId>>(languageButton,
                dropdownList);
            _spellCheckDropdown = new Dropdown7<LanguageId, DropdownList7ItemPresenterWithPreferredWidth<LanguageId>>(spellCheckLanguageButton,
                dropdownList);
            _uiScaleDropdown = new Dropdown7<UIScaleEnum, DropdownList7ItemPresenterWithPreferredWidth<UIScaleEnum>>(uiScaleButton,
                dropdownList);

            rightToLeftSupportCheckbox.Bind(currentSettings.GetIsRTLEnabledProperty());
            alwaysUpdateCheckbox.Bind(currentSettings.IsAutoUpdateProjectOnOpen);
            selectModelsCheckbox.Bind(currentSettings.SpecifyLinksEachTimeProjectOpens);
            spellCheckCheckbox.Bind(currentSettings.IsSpellCheckerActive);

            // Offers every StartupMode value, captioned by GetStartupModeName.
            _defaultScreenDropdown.Bind(
                currentSettings.StartupMode,
                EnumUtil.GetValues<ProjectOpener.StartupMode>(),
                GetStartupModeName,
                dropdownElementPrefab
            );

            // Eight interface languages. None is absent, so this list offers no Auto choice for
            // the interface language.
            var availableLanguagesList = new List<LanguageId>
            {
                LanguageId.EnglishUSA,
                LanguageId.French,
                LanguageId.German,
                LanguageId.BrazilianPortuguese,
                LanguageId.Russian,
                LanguageId.Spanish,
                LanguageId.ChineseSimplified,
                LanguageId.Japanese
            };

            _languageDropdown.Bind(
                currentSettings.CurrentLanguage,
                availableLanguagesList,
                GetLanguageName,
                dropdownElementPrefab
            );

            // Spell-check offers None, which GetLanguageName shows as Auto. It omits Chinese
            // Simplified and Japanese, which the interface list has.
            var spellCheckLanguagesList = new List<LanguageId>
            {
                LanguageId.None,
                LanguageId.EnglishUSA,
                LanguageId.French,
                LanguageId.German,
                LanguageId.BrazilianPortuguese,
                LanguageId.Russian,
                LanguageId.Spanish
            };

            _spellCheckDropdown.Bind(
                currentSettings.SpellCheckerLanguage,
                spellCheckLanguagesList,
                GetLanguageName,
                dropdownElementPrefab
            );
            // The spell-check language picker is interactable only while the spell checker is
            // switched on.
            currentSettings.IsSpellCheckerActive.SetHandlerAndCall(spellCheckLanguageButton.SetInteractable);

            // None is filtered out of the scale choices, and the remaining values are captioned by
            // GetUIScaleName.
            var uiScaleValuesList = EnumUtil.GetValues<UIScaleEnum>()
                .Where(val => val != UIScaleEnum.None)
                .ToList();

            _uiScaleDropdown.Bind(
                currentSettings.UIScale,
                uiScaleValuesList,
                GetUIScaleName,
                dropdownElementPrefab
            );
        }

        protected override void OnShow()
        {
            // The platform is checked on each showing, and only the Windows player and editor
            // count.
            var isSolution = Application.platform == RuntimePlatform.WindowsPlayer ||
                             Application.platform == RuntimePlatform.WindowsEditor;
            // The row appears only on Windows and only when StartupSettings.IsBinaryConsolidated
            // is false.
            var showWorkingFolderElement = isSolution && !config.StartupSettings.IsBinaryConsolidated;

            workingFolderElementContainer.SetActive(showWorkingFolderElement);
        }

        private async void OnBrowseFolder()
        {
            // The dialog opens at GlobalConfig.WorkingFolder and returns whether a folder was
            // chosen together with its path.
            var (
                isSelected, strPath
                ) = await NativeDialogs.ShowSelectFolderDialogAsync(GlobalConfig.WorkingFolder);

            try
            {
                // Cancelling the dialog leaves the stored path untouched.
                if (!isSelected)
                    return;

                // An empty path or a directory that does not exist is dropped without a message.
                if (!IsPathValid(strPath))
                    return;

                // A failure while storing the path is written to Trace, so it does not escape this
                // async void handler.
                await _workingFolderModel.SetPath(strPath);
            }
            catch (Exception ex)
            {
                Trace.Error(ex.ToString());
            }
        }

        private void SetWorkingFolderPathValue(string path)
        {
            workingFolderPath.SetValue(path, true);
        }

        private void OnLanguageChanged(LanguageId _)
        {
            // Only the UI scale and startup mode captions pass through LocalizeString, so only
            // these titles need redrawing. Language names are fixed strings.
            _uiScaleDropdown.UpdateToggleButtonTitle();
            _defaultScreenDropdown.UpdateToggleButtonTitle();
        }

        private void OnDestroy()
        {
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }
        
        /// <summary>
        /// Returns false for a null or empty path and for a directory that does not exist. It also
        /// returns false after logging if the existence check throws.
        /// </summary>
        private static bool IsPathValid(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;

                if (!System.IO.Directory.Exists(path))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }

        private static string GetUIScaleName(UIScaleEnum uiScale)
        {
            // An unknown value yields the enum's invalid-variant message instead of throwing.
            return uiScale switch
            {
                UIScaleEnum.Auto => "Auto".LocalizeString(),
                UIScaleEnum.Standard => "Standard".LocalizeString(),
                UIScaleEnum.Large => "Large".LocalizeString(),
                _ => uiScale.GetInvalidEnumVariantErrorMessage()
            };
        }

        private static string GetStartupModeName(ProjectOpener.StartupMode startupMode)
        {
            return startupMode switch
            {
                ProjectOpener.StartupMode.Default => "Issue tracker".LocalizeString(),
                ProjectOpener.StartupMode.Mode2d => "2D".LocalizeString(),
                ProjectOpener.StartupMode.Mode3d => "3D".LocalizeString(),
                _ => startupMode.GetInvalidEnumVariantErrorMessage()
            };
        }

        private static string GetLanguageName(LanguageId language)
        {
            // Each name is written in its own language and not localized, so it reads the same in
            // any interface language. None shows as Auto, and any unlisted value falls back to its
            // enum name.
            return language switch
            {
                LanguageId.None => "Auto",
                LanguageId.EnglishUSA => "English",
                LanguageId.French => "Français",
                LanguageId.German => "Deutsch",
                LanguageId.ChineseSimplified => "中文",
                LanguageId.BrazilianPortuguese => "Português",
                LanguageId.Russian => "Русский",
                LanguageId.Spanish => "Español",
                LanguageId.Japanese => "日本語",
                _ => language.ToString()
            };
        }
    }
}
