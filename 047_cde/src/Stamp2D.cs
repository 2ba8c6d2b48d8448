/*
 * Styles an issue stamp. It picks clash or regular sprites for the back and stroke, and colors the
 * stroke and text with either the selection color or the stamp color. It also widens a layout
 * element so it fits the text plus fixed padding.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class Stamp2D : Issue2DBase
{
    [Space]
    [SerializeField] private Image back;
    [SerializeField] private Image stroke;
    [SerializeField] private Image status;
    [SerializeField] private Text text;
    
    [Space]
    [SerializeField] private Sprite regularBackSprite;
    [SerializeField] private Sprite regularStrokeSprite;
    
    [Space]
    [SerializeField] private Sprite clashBackSprite;
    [SerializeField] private Sprite clashStrokeSprite;
    
    [Space]
    [SerializeField] private RectTransform widthComponent;
    [SerializeField] private int widthToAddToText;

    public void Refresh(bool isClash, Color statusColor, bool isSelected, Color stampColor)
    {
        var backSprite = isClash ? clashBackSprite : regularBackSprite;
        back.sprite = backSprite;
        // Only the alpha of the back image changes, using backTransparency. Its RGB stays as it
        // was.
        back.color = back.color.WithAlpha(backTransparency);
        var strokeSprite = isClash ? clashStrokeSprite : regularStrokeSprite;
        stroke.sprite = strokeSprite;
        stroke.color = isSelected ? selectionColor : stampColor;
        text.color = isSelected? selectionColor : stampColor;
        // The status image takes the given color whether or not the stamp is selected.
        status.color = statusColor;
    }

    [ContextMenu(nameof(RefreshWidth))]
    private void RefreshWidth()
    {
        // Available from the component's context menu. It re-runs the width calculation on the
        // text already shown.
        SetText(text.text);
    }

    public void SetText(string AB)
    {
        // Width is measured for the new string before it is assigned. For example, a preferred
        // width of 80 with widthToAddToText 24 gives 104, and the height is kept.
        float width = text.GetPreferredWidth(AB);
        
        widthComponent.sizeDelta = new Vector2(x: width + widthToAddToText, y: widthComponent.sizeDelta.y);
        
        text.text = AB;
    }
}
