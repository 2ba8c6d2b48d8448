/*
 * Shows an issue type: an optionally upper-cased caption, an icon with its colour, and a localized
 * tooltip. Refresh by name looks the type up, and when none is found, it uses the given name as
 * the caption.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;

public class IssueTypeView : MonoBehaviour
{
    [Header("Elements")]
    [SerializeField]
    private ZText title;
    [SerializeField]
    private Image typeImage;
    [SerializeField]
    private StaticTooltip tooltip;
    [Header("Options")]
    [SerializeField]
    private bool capitalizeCaption = true;

    public void Refresh(string customTypeName)
    {
        var customType = CustomStatusHelper.GetCustomTypeByName(customTypeName);
        Refresh(customType, customTypeName);
    }

    public void Refresh(Marker.CustomType? customType, string noTypeName = "")
    {
        // Refresh caption.
        string typeName = customType?.GetNameLocalizedIfNeeded() ?? noTypeName;
        title.text = GetCaption(typeName);

        // Refresh icon.
        var (icon, color) = CustomStatusHelper.GetIssueTypeIconAndColor(in customType);
        // A null icon hides the image and leaves its old sprite and colour in place.
        bool customIconValid = icon != null;
        typeImage.gameObject.SetActive(customIconValid);
        if (customIconValid)
        {
            typeImage.sprite = icon;
            typeImage.color = color;
        }

        // Refresh tooltip
        if (tooltip != null && customType.HasValue)
        {
            tooltip.Text = string.IsNullOrEmpty(customType.Value.Description)
                ? string.Format("IssueTracker.IssueType.TooltipShort".LocalizeString(), typeName)
                : string.Format("IssueTracker.IssueType.Tooltip".LocalizeString(), typeName,
                    customType.Value.Description);
        }
    }

    private string GetCaption(string text) {
        // ToUpper follows the current culture's casing rules.
        return capitalizeCaption ? text.ToUpper() : text;
    }
}
