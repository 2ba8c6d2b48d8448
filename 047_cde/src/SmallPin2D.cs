/*
 * A small 2D issue pin whose icon is tinted by status or selection and can show a count of grouped
 * issues. RefreshViewMode swaps the shadow and base sprites as a pair for the pin, round or square
 * style, while Refresh sets the color and the count text. IsSmall always reports true.
 */
using UnityEngine;
using Object = UnityEngine.Object;
using Text = UnityEngine.UI.Text;
using Image = UnityEngine.UI.Image;
using aux;

public class SmallPin2D : Issue2DBase
{
    public enum ViewMode
    {
        Pin,
        Round,
        Square,
    }
    [SerializeField] Text issuesCountText; // text next to issue pin
    [SerializeField] Sprite shadowPin;
    [SerializeField] Sprite basePin;
    [SerializeField] Sprite shadowRound;
    [SerializeField] Sprite baseRound;
    [SerializeField] Sprite shadowSquare;
    [SerializeField] Sprite baseSquare;

    [SerializeField] Image shadowElem;
    [SerializeField] Image icon;

    public override bool IsSmall
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Selection overrides the status color with ColorsDef.base_blue; a count of 0 or less clears
    /// the text, and the text step is skipped when no text element is assigned.
    /// </summary>
    public void Refresh(Color statusColor, bool isSelected, int issuesCount = 0)
    {
        // Set icon color
        if (isSelected) this.icon.color = ColorsDef.base_blue;
        else this.icon.color = statusColor;

        // Set issues count text
        if (this.issuesCountText != null)
            this.issuesCountText.text = issuesCount > 0 ? issuesCount.ToString() : string.Empty;
    }
    public void RefreshViewMode(ViewMode mode)
    {
        switch (mode)
        {
            case ViewMode.Pin:
            // Any mode not listed falls back to the pin sprites.
            default:
                ApplyTexturesSet(shadowPin, basePin);
            break;
            case ViewMode.Round:
                ApplyTexturesSet(shadowRound, baseRound);
            break;            
            case ViewMode.Square:
                ApplyTexturesSet(shadowSquare, baseSquare);
            break;
        }
    }
    /// <summary>
    /// The shadow and icon sprites are set together so both come from the same style.
    /// </summary>
    void ApplyTexturesSet(Sprite shadowTex, Sprite tex1)
    {
        SetStyleTexture(shadowElem, shadowTex);
        SetStyleTexture(icon, tex1);
    }
    void SetStyleTexture(Image elem, Sprite sprite)
    {
        elem.sprite = sprite;
    }
}
