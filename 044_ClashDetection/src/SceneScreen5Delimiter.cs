/*
 * Delimiter view whose label and line are shown or hidden independently. The row height is set to
 * the sum of the heights of the visible parts.
 */
using UnityEngine;
using ui6;
using UnityEngine.UI;

/// <summary>
/// Визуализация UI-примитива "разделитель", который используются в плоском списке, который проецируется из дерева групп.
/// </summary>
public class SceneScreen5Delimiter: BaseView5
{
    [SerializeField] RectTransform heightElement;
    [SerializeField] RectTransform labelElement;
    [SerializeField] RectTransform lineElement;

    [SerializeField] ZText label;
    [SerializeField] float labelHeight;
    [SerializeField] float lineHeight;

    public void Refresh(string text, bool visibleLine)
    {
        label.text = text;

        // Null or empty text hides the label part.
        var visibleLabel = !string.IsNullOrEmpty(text);

        labelElement.gameObject.SetActive(visibleLabel);
        lineElement.gameObject.SetActive(visibleLine);

        var height = GetHeightByState(visibleLabel, visibleLine);
        heightElement.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    /// <summary>
    /// For example, labelHeight 20 and lineHeight 1 give 21 with both visible, 1 with the line
    /// only, and 0 with neither, which collapses the row.
    /// </summary>
    public float GetHeightByState(bool visibleLabel, bool visibleLine)
    {
        var height = 0f;

        if(visibleLabel)
            height += labelHeight;

        if(visibleLine)
            height += lineHeight;

        return height;
    }
}
