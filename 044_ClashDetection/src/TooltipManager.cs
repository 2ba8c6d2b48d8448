/*
 * Shows one shared tooltip object with the given text near a screen point. Awake fixes its width
 * to maxWidth and hides it. Show strips colour rich-text spans, caps the text at 10000 characters
 * and sets the label. It then places the tooltip 10 units right of the point and shifts it back
 * inside the screen before activating it.
 */
using System;
using System.Text.RegularExpressions;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class TooltipManager : MonoBehaviour
{
    [SerializeField]
    private GameObject tooltip;

    [SerializeField]
    private Text label;

    [SerializeField]
    private int maxWidth = 300;

    private RectTransform tooltipRect;

    private const bool exludeColorTag = true;

    /// <summary>
    /// Each match is a whole &lt;color=...&gt;...&lt;/color&gt; span; the lazy .*? stops at the
    /// first closing tag and does not cross line breaks, so a span split over lines is left intact.
    /// </summary>
    private static readonly Regex coloredTextRegex = new Regex(@"(?<colored_text><color=(?<color>[^>\s]+)>(?<text>.*?)</color>)",
        RegexOptions.IgnoreCase);

    private static readonly Regex colorRegex = new Regex(@"(<color=(?<color>[\S]+)>\b)",
        RegexOptions.IgnoreCase);

    private void Awake()
    {
        tooltipRect = (RectTransform)tooltip.transform;

        var sizeDelta = tooltipRect.sizeDelta;
        sizeDelta.x = maxWidth;
        tooltipRect.sizeDelta = sizeDelta;

        Hide();
    }

    public void Show(string text, Vector3 pos)
    {
        text = AdoptTextForVisualization(text);

        // Null or empty text leaves the tooltip as it was, shown or hidden.
        if (string.IsNullOrEmpty(text))
            return;

        text = text.Length <= 10000 ? text : text.Substring(0, 10000);

        if (label.text != text)
        {
            label.text = text;
        }

        // Offset 10 units to the right and rounded to whole units.
        pos.x = Mathf.RoundToInt(pos.x + 10f);
        pos.y = Mathf.RoundToInt(pos.y);
        pos.z = 0f;

        tooltipRect.anchoredPosition = pos;

        Reposition();

        tooltip.SetActive(true);
    }

    public void Hide()
    {
        tooltip.SetActive(false);
    }

    private void Reposition()
    {
        // The local rect is offset by the anchored position so its edges can be compared with the
        // screen size.
        Rect rect = tooltipRect.rect;
        Vector2 pos = tooltipRect.anchoredPosition;
        rect.x += pos.x;
        rect.y += pos.y;
        int width = UnityHelpersShared.ui3ScreenWidth;
        int height = UnityHelpersShared.ui3ScreenHeight;
        // For example, with a width of 1920 and xMax of 2000, the tooltip moves left by 80. When
        // both edges overflow, only the far edge is corrected, because of the else.
        if (rect.xMax > width)
        {
            pos.x -= rect.xMax - width;
        }
        else if (rect.xMin < 0)
        {
            pos.x -= rect.xMin;
        }

        if (rect.yMax > height)
        {
            pos.y -= rect.yMax - height;
        }
        else if (rect.yMin < 0)
        {
            pos.y -= rect.yMin;
        }
        tooltipRect.anchoredPosition = pos;
    }

    /// <summary>
    /// Recurses until no colour span is left, since removing one span can expose another.
    /// </summary>
    private static string AdoptTextForVisualization(string input)
    {
        string DeleteColor(Match match)
        {
            Group coloredTextCapture = match.Groups["colored_text"];
            Group textCapture = match.Groups["text"];
            if (!coloredTextCapture.Success || !textCapture.Success)
            {
                // Falls back to the unchanged match if either named group did not capture.
                return match.Value;
            }

            return textCapture.Value;
        }

        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        MatchCollection matches = coloredTextRegex.Matches(input);
        if (matches == null || matches.Count == 0)
        {
            return input;
        }

        input = coloredTextRegex.Replace(input, DeleteColor);
        return AdoptTextForVisualization(input);
    }

    [ContextMenu("TestTooltip")]
    private void TestTooltip()
    {
        string text = @"ff <color=blue>text</color> dsf
ff <color=blue>Mff</color> dsf
ff<color=#FF0000FF>text</color>dsf
ff <b>text</b> dsf
ff <color=blue>text ыва ываыва ы 33 color </color> dsf
ff<color=#ff00AA15>saf ,.a dsf asd</color>dsf
<color=#ff0000ff>colorf<ully</color> amused";
        Vector3 pos = new Vector3(100, 100, 0);
        this.Show(text, pos);
    }
}
