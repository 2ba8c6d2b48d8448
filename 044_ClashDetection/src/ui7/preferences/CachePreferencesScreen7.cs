/*
 * Builds the cache preferences screen by binding each serialized control to a property of
 * CachePreferencesModel.Instance when Start runs, so that edits pass between the widgets and the
 * model through UI7Bindings. Checkbox and input pairs cover the attachment size limit, the
 * per-project cache size, and three clean-up rules: by size, by days since last open and by days
 * since last sync. All five numeric fields share one input configuration. The issue-filter
 * dropdown gets its captions from GetIssueFilterName, so a language-change handler refreshes its
 * title; Start subscribes that handler and OnDestroy removes it.
 */
using aux;
using Evvirel;
using settings;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static vim.LoadFullCahceAndGCSettings.CDE;

namespace ui7.preferences
{
    public class CachePreferencesScreen7 : PreferencesScreen7Base
    {
        /// <summary>
        /// Shared by all five numeric input fields: single line, standard input, a number pad on
        /// touch keyboards, and the positive-digits validator from HelperV5.
        /// </summary>
        private static readonly InputFieldCustomSettings fieldsSettings = new InputFieldCustomSettings(
            lineType:  InputField.LineType.SingleLine,
            inputType: InputField.InputType.Standard,
            keyboardType: TouchScreenKeyboardType.NumberPad,
            customValidation: HelperV5.InputFieldValidator_PositiveDigitsOnly);

        [SerializeField] private DropdownList7 dropdownList;
        [SerializeField] private ContextMenuDropdownListElement7 dropdownElementPrefab;
        [SerializeField] private Checkbox7 downloadContents;
        [SerializeField] private DropdownToggle7 issuesOfDownloadAttachmentsButton;
        [SerializeField] private InputField7 maxSizeOfAttachment;

        [SerializeField] private Checkbox7 useCacheSizePerProjectLimit;
        [SerializeField] private InputField7 cacheSizePerProject;

        [SerializeField] private Checkbox7 cleanWhenSizeGreater;
        [SerializeField] private InputField7 cleanSizeLimit;

        [SerializeField] private Checkbox7 cleanAfterLastOpen;
        [SerializeField] private InputField7 lastOpenDaysPassedLimit;

        [SerializeField] private Checkbox7 cleanAfterLastSync;
        [SerializeField] private InputField7 lastSyncDaysPassedLimit;

        /// <summary>
        /// Kept as a field rather than a local because OnLanguageChanged needs it after Start has
        /// finished.
        /// </summary>
        private Dropdown7<IssueFilterEnum, DropdownList7ItemPresenterWithPreferredWidth<IssueFilterEnum>> _issuesTypeDropdown;


        public override void ResetToDefaults()
        {
            // The reset is delegated entirely to SettingsService.ResetCache.
            SettingsService.Instance.ResetCache();
        }

        private void Start()
        {
            CachePreferencesModel model = CachePreferencesModel.Instance;
            // Subscribed so the dropdown title can be re-localized; the handler is removed in
            // OnDestroy.
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged += OnLanguageChanged;
            UI7Bindings.Bind(downloadContents, model.DownloadContents);

            // The options come from EnumUtil.GetValues rather than a hand-written list, so
            // GetIssueFilterName needs a case for each value it returns.
            IReadOnlyList<IssueFilterEnum> allIssuesEnums = EnumUtil.GetValues<IssueFilterEnum>();
            // Pairs the toggle button with the shared dropdownList; it must exist before Bind and
            // before any language change reaches OnLanguageChanged.
            _issuesTypeDropdown = new Dropdown7<IssueFilterEnum, DropdownList7ItemPresenterWithPreferredWidth<IssueFilterEnum>>
                (
                    issuesOfDownloadAttachmentsButton, 
                    dropdownList
                );
            UI7Bindings.Bind(
                _issuesTypeDropdown, 
                model.IssuesOfDownloadsAttachments, 
                allIssuesEnums, 
                GetIssueFilterName,
                dropdownElementPrefab
            );

            UI7Bindings.Bind(maxSizeOfAttachment, model.MaxSizeOfAttachment, fieldsSettings);

            UI7Bindings.Bind(useCacheSizePerProjectLimit, model.UseCacheSizePerProjectLimit);
            UI7Bindings.Bind(cacheSizePerProject, model.CacheSizePerProject, fieldsSettings);

            UI7Bindings.Bind(cleanWhenSizeGreater, model.CleanWhenSizeGreater);
            UI7Bindings.Bind(cleanSizeLimit, model.CleanSizeLimit, fieldsSettings);

            UI7Bindings.Bind(cleanAfterLastOpen, model.CleanAfterLastOpen);
            UI7Bindings.Bind(lastOpenDaysPassedLimit, model.LastOpenDaysPassedLimit, fieldsSettings);

            UI7Bindings.Bind(cleanAfterLastSync, model.CleanAfterLastSync);
            UI7Bindings.Bind(lastSyncDaysPassedLimit, model.LastSyncDaysPassedLimit, fieldsSettings);

        }

        private void OnLanguageChanged(LanguageId arg)
        {
            // Rebuilds the toggle button's title so the selected filter shows in the new language.
            _issuesTypeDropdown.UpdateToggleButtonTitle();
        }

        private void OnDestroy()
        {
            // Matches the += in Start; without it the settings event would keep calling into this
            // destroyed screen.
            SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged -= OnLanguageChanged;
        }

        private static string GetIssueFilterName(IssueFilterEnum issueFilter)
        {
            // Values without a case get their text from GetInvalidEnumVariantErrorMessage instead
            // of a localized name.
            return issueFilter switch
            {
                IssueFilterEnum.None => "None".LocalizeString(),
                IssueFilterEnum.CurrentIssues => "Current Issues".LocalizeString(),
                IssueFilterEnum.All => "All".LocalizeString(),
                _ => issueFilter.GetInvalidEnumVariantErrorMessage()
            };
        }
    }
}
