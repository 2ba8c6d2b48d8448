/*
 * Places four PropertyConditionDropdown controls (category, property, operation, value) inside the
 * row in one of three layouts. It reports the resulting height through layoutElement. Widths come
 * from relative weights (operation 1, value 3, others 2), and heights from each dropdown's
 * GetEstimateHeight. RefreshLayout places the dropdowns left to right from the padding and starts
 * new rows as the layout requires. GetEstimateHeight runs the same width and height math without
 * moving anything, taking the value caption as an argument.
 */
using UnityEngine;
using UnityEngine.UI;

public class PropertyConditionLayout : MonoBehaviour
{
    [SerializeField] RectTransform rt;
    [SerializeField] LayoutElement layoutElement;
    [SerializeField] PropertyConditionDropdown categoryDropdown;
    [SerializeField] PropertyConditionDropdown propertyDropdown;
    [SerializeField] PropertyConditionDropdown operationDropdown;
    [SerializeField] PropertyConditionDropdown valueDropdown;
    [SerializeField] RectOffset padding;
    [SerializeField] Vector2 spacing;

    /// <summary>
    /// The layout stored by the last RefreshLayout call, and used by the parameterless
    /// RefreshLayout.
    /// </summary>
    [SerializeField] Layout layout;

    /// <summary>
    /// Relative width weights used by GetWidthForChildByLayout.
    /// </summary>
    const int SmallRelativeWidth = 1;
    const int NormalRelativeWidth = 2;
    const int LargeRelativeWidth = 3;

    /// <summary>
    /// The width stored by the last RefreshLayout call.
    /// </summary>
    float availableWidth;

    /// <summary>
    /// Set at the end of RefreshLayout from the heights actually applied.
    /// </summary>
    public float Height => layoutElement.preferredHeight;

    public enum Layout
    {
        SingleRow,
        TwoRows,
        MultiRows
    }

    /// <summary>
    /// Only the value dropdown gets a caption. The other three are estimated without one, so each
    /// yields its minHeight.
    /// </summary>
    public float GetEstimateHeight(float availableWidth, Layout layout, string valuesCaption)
    {
        var catWidth = GetWidthForChildByLayout(availableWidth, layout, categoryDropdown);
        var catHeight = categoryDropdown.GetEstimateHeight(catWidth);

        var propWidth = GetWidthForChildByLayout(availableWidth, layout, propertyDropdown);
        var propHeight = propertyDropdown.GetEstimateHeight(propWidth);

        var opWidth = GetWidthForChildByLayout(availableWidth, layout, operationDropdown);
        var opHeight = operationDropdown.GetEstimateHeight(opWidth);

        var valWidth = GetWidthForChildByLayout(availableWidth, layout, valueDropdown);
        var valHeight = valueDropdown.GetEstimateHeight(valWidth, valuesCaption);

        return GetTotalHeight(layout, catHeight, propHeight, opHeight, valHeight);
    }

    public void RefreshLayout(float availableWidth, Layout layout)
    {
        this.layout = layout;
        this.availableWidth = availableWidth;

        RefreshLayout();
    }

    void RefreshLayout()
    {
        // y grows downward as negative values, so rows move down by subtracting.
        float posX = padding.left;
        float posY = -padding.top;

        var catWidth = GetWidthForChildByLayout(availableWidth, layout, categoryDropdown);
        var catHeight = categoryDropdown.GetEstimateHeight(catWidth);

        var propWidth = GetWidthForChildByLayout(availableWidth, layout, propertyDropdown);
        var propHeight = propertyDropdown.GetEstimateHeight(propWidth);

        var opWidth = GetWidthForChildByLayout(availableWidth, layout, operationDropdown);
        var opHeight = operationDropdown.GetEstimateHeight(opWidth);

        var valWidth = GetWidthForChildByLayout(availableWidth, layout, valueDropdown);
        // The value height is measured from the caption that dropdown currently shows.
        var valHeight = valueDropdown.GetEstimateHeight(valWidth, valueDropdown.Caption);

        if (layout == Layout.SingleRow)
        {
            posX = RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);
            posX = RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);
            posX = RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);
            posX = RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else if (layout == Layout.TwoRows)
        {
            posX = RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);
            posX = RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);

            // Uses the heights applied to the dropdowns' rects, not the estimates, to offset the
            // second row.
            var row1Height = categoryDropdown.Height > propertyDropdown.Height ?
                categoryDropdown.Height : propertyDropdown.Height;

            posX = padding.left;
            posY -= row1Height + spacing.y;
            posX = RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);
            posX = RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else if (layout == Layout.MultiRows)
        {
            posX = RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);
            posY -= categoryDropdown.Height + spacing.y;
            posX = padding.left;

            posX = RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);
            posY -= propertyDropdown.Height + spacing.y;
            posX = padding.left;

            posX = RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);
            posY -= operationDropdown.Height + spacing.y;
            posX = padding.left;

            posX = RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else
        {
            Debug.LogError("Invalid layout - cannot refresh");
        }

        // The total is taken from the applied child heights.
        layoutElement.preferredHeight = GetTotalHeight(layout,
            categoryDropdown.Height, propertyDropdown.Height, operationDropdown.Height, valueDropdown.Height);
    }

    /// <summary>
    /// Returns the x for the next child: this child's width plus spacing.x.
    /// </summary>
    float RefreshChildSizeAndPos(PropertyConditionDropdown child, float width, float height, float posX, float posY)
    {
        child.SetSizeAndPosition(width, height, posX, posY);
        posX += spacing.x + width;
        return posX;
    }

    /// <summary>
    /// Single row: the tallest child plus padding. Two rows: the taller of each pair plus one
    /// spacing. Multi rows: all four heights plus three spacings. An unknown layout logs an error
    /// and returns 0.
    /// </summary>
    float GetTotalHeight(Layout layout, float catHeight, float propHeight, float opHeight, float valHeight)
    {
        float totalHeight = 0;

        if (layout == Layout.SingleRow)
        {
            totalHeight = Mathf.Max(catHeight, propHeight, opHeight, valHeight) + padding.top + padding.bottom;
        }
        else if (layout == Layout.TwoRows)
        {
            float row1Height = catHeight > propHeight ? catHeight : propHeight;
            float row2Height = opHeight > valHeight ? opHeight : valHeight;
            totalHeight = row1Height + row2Height + spacing.y + padding.top + padding.bottom;
        }
        else if (layout == Layout.MultiRows)
        {
            totalHeight = catHeight + propHeight + opHeight + valHeight + spacing.y * 3 + padding.top + padding.bottom;
        }
        else
        {
            Debug.LogError("Invalid layout - cannot calc height");
        }

        return totalHeight;
    }

    /// <summary>
    /// SingleRow splits the row by total weight 8. With available 800, padding 20 and spacing 10,
    /// the width is 750 after three gaps, so 93.75 per unit. Category gets 188, operation 94 and
    /// value 281 after rounding. TwoRows divides by 4, so category and property each take half a
    /// row, and operation and value take a quarter and three quarters. MultiRows gives each child
    /// the full width.
    /// </summary>
    float GetWidthForChildByLayout(float availableWidth, Layout layout, PropertyConditionDropdown child)
    {
        float width = 0;

        int childRelativeWidth = GetChildRelativeWidth(child);
        var available = availableWidth - padding.horizontal;

        if (layout == Layout.SingleRow)
        {
            const int totalRelativeWidth = SmallRelativeWidth + NormalRelativeWidth * 2 + LargeRelativeWidth;
            available = available - spacing.x * 3;
            width = (available / totalRelativeWidth) * childRelativeWidth;
        }
        else if (layout == Layout.TwoRows)
        {
            available = available - spacing.x;
            width = (available / (NormalRelativeWidth * 2)) * childRelativeWidth;
        }
        else if (layout == Layout.MultiRows)
        {
            width = available;
        }
        else
        {
            Debug.LogError("Invalid layout - cannot calc child width");
        }

        return Mathf.Round(width);
    }

    /// <summary>
    /// Compares by reference. Any dropdown other than operation or value, including category and
    /// property, gets the normal weight.
    /// </summary>
    int GetChildRelativeWidth(PropertyConditionDropdown child)
    {
        int relativeWidth;
        if (child == operationDropdown)
        {
            relativeWidth = SmallRelativeWidth;
        }
        else if (child == valueDropdown)
        {
            relativeWidth = LargeRelativeWidth;
        }
        else
        {
            relativeWidth = NormalRelativeWidth;
        }

        return relativeWidth;
    }
}
