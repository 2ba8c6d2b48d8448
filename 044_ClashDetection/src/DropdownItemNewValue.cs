/*
 * Dropdown row with an optional "new" badge next to its caption, and a width estimate built from
 * text metrics so the row can be sized before it is laid out.
 */
using UnityEngine;

public class DropdownItemNewValue : DropdownItemBase
{
    /// <summary>
    /// A single generator shared by every instance for width measurement.
    /// </summary>
    static TextGenerator widthCheckerTextGen = new();

    [SerializeField] float baseStaticWidth;

    [Header("is new view: holder")]
    [SerializeField] GameObject isNewView;
    [SerializeField] float isNewStaticWidth;

    [Header("is new view: label")]
    [SerializeField] ZText isNewLabel;
    [SerializeField] float isNewLabelMinWidth;

    public void Refresh(string value, bool isSelected, bool isToggled, string isNewCaption, bool isPassive = false)
    {
        Refresh(value, isSelected, isToggled, isPassive);

        // The badge holder is shown only when the caption is non-empty. The badge text is set
        // either way.
        var isNewIsNotEmpty = !string.IsNullOrEmpty(isNewCaption);
        isNewView.SetActive(isNewIsNotEmpty);
        isNewLabel.text = isNewCaption;
    }

    public float GetEstimateWidth(string value, string isNewCaption)
    {
        // Width is base width plus label text width. With a badge caption, it adds the badge
        // static width and the badge text width, which is at least isNewLabelMinWidth. For
        // example, 20 + 60 + 8 + max(12, 30) = 118.
        var result = baseStaticWidth;

        result += GetTextPreferredWidth(label, value);

        if (!string.IsNullOrEmpty(isNewCaption))
        {
            result += isNewStaticWidth;

            var isNewWidth = GetTextPreferredWidth(isNewLabel, isNewCaption);
            isNewWidth = Mathf.Max(isNewWidth, isNewLabelMinWidth);

            result += isNewWidth;
        }

        return result;
    }

    private float GetTextPreferredWidth(ZText labelToCheck, string text)
    {
        var settings = labelToCheck.GetGenerationSettings(labelToCheck.rectTransform.rect.size);
        widthCheckerTextGen.PopulateWithErrors(text, settings, gameObject);
        // The preferred width from the generator is in pixels, so it is divided by the label's
        // pixelsPerUnit to give layout units.
        return Mathf.Min(widthCheckerTextGen.GetPreferredWidth(text, settings) / labelToCheck.pixelsPerUnit);
    }
}
