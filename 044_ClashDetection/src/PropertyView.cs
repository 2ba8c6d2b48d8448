/*
 * Draws one name/value row of a property list. Repaint names the object after its row index, lays
 * it out at a given sibling index and column widths, sets both texts and stamps the rendered
 * frame. The width estimators let a caller size the columns from text before repainting.
 */
using UnityEngine;
using ui.common;

public struct Property
{
    /// <summary>
    /// Placeholder row with an empty name and "..." as its value.
    /// </summary>
    public static readonly Property Ellipsis = new Property(string.Empty, "...");
    public readonly string name;
    public readonly string value;

    public Property(string name, string value)
    {
        this.name = name;
        this.value = value;
    }
}

[RequireComponent(typeof(ui.common.Area))]
public sealed class PropertyView : MonoBehaviour
{
    [SerializeField] private ui.common.Element nameElement;
    [SerializeField] private ui.common.Element valueElement;

    private ui.common.Area holder;

    private const float spaceBetweenItems = 2f;

    private void Awake()
    {
        holder = GetComponent<ui.common.Area>();
    }

    public void Release()
    {
        this.Recycle();
    }

    /// <summary>
    /// Holds Time.renderedFrameCount from the last Repaint, so callers can tell which rows were
    /// drawn in the current frame.
    /// </summary>
    public int WasRenderedInFrame { get; private set; }

    public void Repaint(int siblingIndex, float nameWidth, float valueWidth, float height, Property attribute)
    {
        name = $"{siblingIndex}.{attribute.name}";

        UpdateLayout(siblingIndex, nameWidth, valueWidth, height);

        nameElement.Title = attribute.name;
        valueElement.Title = attribute.value;

        WasRenderedInFrame = Time.renderedFrameCount;
    }

    private void UpdateLayout(int siblingIndex, float nameWidth, float valueWidth, float height)
    {
        Rect rect = holder.rect;
        int paddingAndMarginHorizontal = holder.padding.horizontal + holder.margin.horizontal +
                                         holder.itemsMargin.horizontal;
        rect.x = 0f;
        // Only rows after the first get the 2-unit gap on top.
        rect.y = siblingIndex == 0 ? 0f : spaceBetweenItems;
        // For example, name 80, value 120 and 10 of padding plus margins give a row 210 wide.
        rect.width = nameWidth + valueWidth + paddingAndMarginHorizontal;
        rect.height = height;

        nameElement.setWidth(nameWidth);
        valueElement.setWidth(valueWidth);
        holder.positionAndSize = rect;

        transform.SetSiblingIndex(siblingIndex);

        holder.refreshRect();
    }

    /// <summary>
    /// Shared by all instances and reused for every estimate, so no content object is allocated per
    /// call.
    /// </summary>
    private static GUIContent estimateWidthContent = new GUIContent();

    public float EstimateNameWidth(string value)
    {
        return EstimateWidth(value, nameElement.Style);
    }

    public float EstimateValueWidth(string value)
    {
        return EstimateWidth(value, valueElement.Style);
    }

    private float EstimateWidth(string value, GUIStyle style)
    {
        // A null style or empty text counts as zero width; otherwise the style's maximum width for
        // the text is used.
        if (style == null || string.IsNullOrEmpty(value))
        {
            return 0f;
        }
        
        estimateWidthContent.text = value;
        float maxWidth = 0f;
        style.CalcMinMaxWidth(estimateWidthContent, out _, out maxWidth);
        return maxWidth;
    }
}
