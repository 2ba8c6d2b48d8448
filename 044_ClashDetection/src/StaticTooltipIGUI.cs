/*
 * Builds a tooltip string for an iGUI element and pushes it whenever an input changes. The text
 * comes from the localized string when a key is set, otherwise from the plain text field, with any
 * hotkey appended in parentheses. Start pushes once and, only when a key exists, pushes again on
 * each language change.
 */
using iGUI;
using Localization;
using ui.common;
using UnityEngine;
using UnityEngine.Localization;
using System;

public class StaticTooltipIGUI : MonoBehaviour
{
    [SerializeField] 
    private Element element;

    [SerializeField]
    private string text;

    [SerializeField]
    private LocalizedString localizedKey;

    [SerializeField]
    private bool _localize;

    [NonSerialized]
    private string hotkeyString;

    [HideInInspector, SerializeField] 
    private bool localize = true;

    /// <summary>
    /// A null localizedKey, or one whose table collection name is null or empty, counts as having
    /// no key.
    /// </summary>
    private bool HasLocalizedKey => !(localizedKey?.TableReference.TableCollectionName == null || localizedKey.TableReference.TableCollectionName.Length == 0);

    private void Start()
    {
        RefreshTooltipOnElement();

        if (HasLocalizedKey)
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTooltipOnElement;
    }

    public void SetText(string str) 
    {
        text = str;
        RefreshTooltipOnElement();
    }

    public void SetHotkeys(string hotkeyString)
    {
        this.hotkeyString = hotkeyString;

        RefreshTooltipOnElement();
    }

    private void RefreshTooltipOnElement()
    {
        if (element != null)
        {
            element.Tooltip = GetTooltip();
        }
    }

    private string GetTooltip()
    {
        string result = HasLocalizedKey ? localizedKey.GetLocalizedString() : text;

        // With text "Save" and hotkey "Ctrl+S" the result is "Save (Ctrl+S)"; empty text gives
        // "(Ctrl+S)".
        if (hotkeyString != null)
        {
            if (string.IsNullOrEmpty(result))
                result = $"({hotkeyString})";
            else
                result = $"{result} ({hotkeyString})";
        }
        
        return result;
    }
}
