/*
 * Sizes a container to fit its label's text plus a border on each side. With a positive maxWidth
 * it caps the width and cuts the text down with an ellipsis. Refresh stores the full text and
 * resizes, and RefreshWidth can be rerun later from that stored text.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode()]
public class WidthByLabel : MonoBehaviour
{
    [SerializeField]
    private iGUILabel label;

    [SerializeField]
    private float border = 9f;

    private int maxWidth = 0;

    string shortSign = "...";
    private string FullLabelText { get; set; }
    
    [SerializeField]
    private iGUIElement container;

    GUIContent content;
    GUIContent shortenedContent;
    GUIStyle currentStyle;

    [SerializeField]
    private bool update = false;
    private void Awake()
    {
        if (label == null)
        {
			label = GetComponentInChildren<iGUILabel>();
		}

		if (container == null)
		{
			container = GetComponent<iGUIElement>();
		}

        content = new GUIContent();
        shortenedContent = new GUIContent();
        currentStyle = label.style;
    }

    public void Refresh(string text, int maxWidth = 0)
    {
		this.maxWidth = maxWidth;
		label.label.text = text;
        FullLabelText = text;
        RefreshWidth();
    }

    public void RefreshWidth()
    {
        content.text = FullLabelText;
        // For example, text 100 wide with a border of 9 gives 118. With maxWidth 80 the container
        // becomes 80 wide and the text is shortened.
        var size = label.style.CalcSize(content).x + border * 2;

        if (maxWidth > 0)
        {
            container.setWidth(Mathf.Min(size, maxWidth));

            if (size > maxWidth)
            {
                label.label.text = CalculateShortenedText();
            }
        }
        else
        {
			container.setWidth(size);
		}
    }

    public string GetFullText()
    {
        return FullLabelText;
    }

    private string CalculateShortenedText()
    {
        if (string.IsNullOrEmpty(FullLabelText))
        {
            return string.Empty;
        }

        // The room left for text is the container's width as just set, minus both borders.
        var textWidth = container.getAbsoluteRectNonScaled().width - border * 2;

        var numSign = TextShortener.EstimateVisibleSignsCount(shortenedContent, 
            FullLabelText, 
            textWidth, 
            shortSign, 
            currentStyle);
        
        // The shortener may report that the whole text fits, and then no ellipsis is added.
        if (numSign >= FullLabelText.Length)
        {
            return FullLabelText;
        }

        return FullLabelText.Substring(0, numSign) + shortSign;
    }
}
