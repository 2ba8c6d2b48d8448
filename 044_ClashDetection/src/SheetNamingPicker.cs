/*
 * Lets the user pick how imported sheets are named: from the page label, from the full file name
 * with a page number, or from the parsed file name. Init must run first; it builds the mapping
 * from modes to buttons, restores the last choice from PlayerPrefs and subscribes to language
 * changes. Button clicks switch the mode, save it and raise OnNamingChanged.
 * SetValueSilentNotSaveInPrefs does neither of those last two. Captions are localized again
 * whenever the language changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui5;
using aux;



public class SheetNamingPicker : MonoBehaviour
{
    public enum eNaming
    {
        PAGE_LABEL,
        FULL_FILENAME_AND_PAGE_NUMBER,
        PARSED_FILENAME,
    };

    private const eNaming DEFAULT_NAMING = eNaming.PARSED_FILENAME;
    private const string keySheetFilenaming = "keySheetFilenaming";

    [SerializeField]
    private TextButton5 selectedNaming;
    [SerializeField]
    private TextButtonToggle5 parsedFilenameBtn;
    [SerializeField]
    private TextButtonToggle5 pageLabelBtn;
    [SerializeField]
    private TextButtonToggle5 fullFilenameBtn;

    /// <summary>
    /// This stays null until Init; LanguageChangedHandler checks for that.
    /// </summary>
    private Dictionary<eNaming, Data> naming2data;

    public eNaming NamingValue { get; private set; }

    public event Action OnNamingChanged;

    /// <summary>
    /// Data is a struct, but it holds the button by reference, so RefreshCaption on a copy still
    /// updates the real button.
    /// </summary>
    struct Data
    {
        public TextButtonToggle5 button;
        public string TitleKey;

        public Data(TextButtonToggle5 button, string titleKey)
        {
            this.button = button;
            this.TitleKey = titleKey;
        }

        public void RefreshCaption() {
            button.Title = GetCaption();
		}
         
        public string GetCaption() {
            return UserText.GetLocalizedString(TitleKey);
		}
    }

    public void Init()
    {
        naming2data = new Dictionary<eNaming, Data>
        {
            { eNaming.PAGE_LABEL, new Data(pageLabelBtn, UserText.SheetNamingPageLableKey) },
            { eNaming.FULL_FILENAME_AND_PAGE_NUMBER, new Data(fullFilenameBtn, UserText.SheetNamingFullFileNameKey) },
            { eNaming.PARSED_FILENAME, new Data(parsedFilenameBtn, UserText.NewSheetNamingParsedFilenameKey) },
        };

        foreach (var kv in naming2data)
        {
            var pair = kv;
            var btn = pair.Value.button;

            pair.Value.RefreshCaption();

            btn.clickCallback += () =>
            {
                SetIfNotCurrent(pair.Key);
            };
        }

        // The restored mode is applied without raising the event, but it is written back to
        // PlayerPrefs.
        var loadedValue = PlayerPrefs.GetInt(keySheetFilenaming, (int)DEFAULT_NAMING).FromInt(DEFAULT_NAMING);
        ToggleNaming(loadedValue, true, true);

        Localization.LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
    }

    private void OnDestroy()
    {
        // The localization singleton would otherwise keep calling this destroyed picker.
        Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
    }

    public void SetValueSilentNotSaveInPrefs(eNaming value)
    {
        ToggleNaming(value, silent:true, saveInPrefs:false);
    }

    /// <summary>
    /// Clicking the mode that is already active does nothing: no save and no event.
    /// </summary>
    private void SetIfNotCurrent(eNaming naming)
    {
        if (NamingValue != naming)
            ToggleNaming(naming);
    }

    private void ToggleNaming(eNaming value, bool silent = false, bool saveInPrefs = true)
    {
        NamingValue = value;

        if (saveInPrefs)
            PlayerPrefs.SetInt(keySheetFilenaming, (int)NamingValue);

        foreach (var kv in naming2data)
            kv.Value.button.SetState(NamingValue == kv.Key);

        // The indexer throws for any value outside the three mapped modes.
        selectedNaming.text = naming2data[NamingValue].GetCaption();

        if (!silent)
            OnNamingChanged?.Invoke();
    }

    private void LanguageChangedHandler()
    {
        if (naming2data == null)
            return;

        foreach (var kv in naming2data)
            kv.Value.RefreshCaption();

        if (naming2data.TryGetValue(NamingValue, out var data))
            selectedNaming.text = data.GetCaption();
        else
            Debug.LogError($"Unhandled NamingValue : {NamingValue}");
    }
}
