using System;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;

/// <summary>
/// The uGUI counterpart of StaticTooltipIGUI: a fixed tooltip text (or a localized key) with optional
/// hotkeys, shown by the TooltipManager while the pointer is over the object.
/// </summary>
public class StaticTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private string text;

    [SerializeField]
    private LocalizedString localizedKey;

    [NonSerialized]
    private string hotkeyString;

    private bool shown;

    /// <summary>
    /// A localized key counts only when it names a table collection; otherwise the plain text field
    /// is used.
    /// </summary>
    private bool HasLocalizedKey => !(localizedKey?.TableReference.TableCollectionName == null || localizedKey.TableReference.TableCollectionName.Length == 0);

    public string Text
    {
        get => text;
        set => SetText(value);
    }

    public void SetText(string str)
    {
        text = str;
        if (shown)
            Show(Input.mousePosition);
    }

    public void SetHotkeys(string hotkeyString)
    {
        this.hotkeyString = hotkeyString;
    }

    /// <summary> The text shown: the localized key or the text, then the hotkeys in brackets. </summary>
    public string Tooltip
    {
        get
        {
            string result = HasLocalizedKey ? localizedKey.GetLocalizedString() : text;
            if (hotkeyString != null)
                result = string.IsNullOrEmpty(result) ? $"({hotkeyString})" : $"{result} ({hotkeyString})";
            return result;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (enabled)
            Show(eventData.position);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    private void OnDisable()
    {
        Hide();
    }

    private void Show(Vector3 position)
    {
        shown = true;
        Singleton<TooltipManager>.Instance.Show(Tooltip, position);
    }

    private void Hide()
    {
        if (!shown)
            return;
        shown = false;
        if (Singleton<TooltipManager>.IsInstantiated())
            Singleton<TooltipManager>.Instance.Hide();
    }
}
