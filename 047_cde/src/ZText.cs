/*
 * A UI Text that can cap its preferred size and replaces overflowing text with a trailing
 * ellipsis. TextProcessing runs the shortening and records in IsShorten whether anything was cut.
 * Plain text is cut at the last fitting character, found by GetLastVisibleCharIndex, and then
 * trimmed back far enough to make room for the ellipsis. Rich text is first split into text and
 * tag pieces so the cut lands inside a text piece and the tags after it are kept. Assigning a
 * different string raises OnTextWasChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ZText : Text
{
    /// <summary>
    /// Splits text into plain and tag pieces in order, so "ab&lt;b&gt;cd&lt;/b&gt;e" gives "ab",
    /// "&lt;b&gt;", "cd", "&lt;/b&gt;", "e" with the tags flagged. A "&lt;" with no later "&gt;"
    /// ends the loop, and the remainder becomes one plain piece. Two plain pieces therefore never
    /// sit side by side.
    /// </summary>
    private static List<StringProp> GetStringsAndTags(string currentText)
    {
        var stringsAndTags = new List<StringProp>();

        var wasChange = true;
        while (currentText.Length > 0 & wasChange)
        {
            wasChange = false;
            var firstInd = currentText.IndexOf("<");
            if (firstInd >= 0)
            {
                var lastInd = currentText.IndexOf(">", firstInd);

                if (lastInd >= 0)
                {
                    wasChange = true;

                    if (firstInd > 0)
                    {
                        var str = currentText.Substring(0, firstInd);
                        stringsAndTags.Add(new StringProp(str, false));
                    }

                    var tag = currentText.Substring(firstInd, lastInd - firstInd + 1);
                    stringsAndTags.Add(new StringProp(tag, true));
                    if (lastInd + 1 < currentText.Length)
                    {
                        currentText = currentText.Substring(lastInd + 1);
                    }
                    else
                    {
                        currentText = string.Empty;
                    }
                }
            }
        }

        if (currentText.Length != 0)
        {
            stringsAndTags.Add(new StringProp(currentText, false));
        }

        return stringsAndTags;
    }

    class StringProp
    {
        public string str;
        public bool isTag;

        public StringProp(string str, bool isTag)
        {
            this.str = str;
            this.isTag = isTag;
        }
    }

    [SerializeField] [HideInInspector] bool _localize = true;

    public bool IsLocalized => _localize;

    public override string text
    {
        get { return base.text; }
        set
        {
            // Assigning the same string returns early, so the event fires only on an actual
            // change.
            if (base.text == value)
            {
                return;
            }

            base.text = value;
            OnTextWasChanged?.Invoke();
        }
    }

    public event Action OnTextWasChanged;

    [SerializeField] bool localize;
    [SerializeField] bool dotsOnTruncation = true;
    [Space]
    [SerializeField] float maxWidth = -1;
    public float MaxWidth
    {
        get => maxWidth;
        set
        {
            maxWidth = value;
            SetVerticesDirty();
            SetLayoutDirty();
        }
    }
    [SerializeField] float maxHeight = -1;
    public float MaxHeight
    {
        get => maxHeight;
        set
        {
            maxHeight = value;
            SetVerticesDirty();
            SetLayoutDirty();
        }
    }

    const string ellipsisString = "…";

    protected override string
        TextProcessing(string value, TextGenerationSettings settings)
    {
        var result = ShortenText2(value, settings);
        IsShorten = result != value;

        return result;
    }

    float UnitScale => 1;
    public bool IsShorten { get; private set; }

    /// <summary>
    /// Text passes through unchanged when the ellipsis is off, the text is empty, or the generator
    /// reports every character visible. Rich-text mode with both brackets present takes the
    /// tag-aware path.
    /// </summary>
    string ShortenText2(string text, TextGenerationSettings settings)
    {
        if (dotsOnTruncation == false || string.IsNullOrEmpty(text)) return text;
        if (cachedTextGenerator.characterCountVisible == text.Length) return text;

        if (settings.richText && text.Contains("<") && text.Contains(">"))
        {
            return ShortRichText2(text, settings);
        }

        return ShortSimpleText2(text, settings);
    }

    /// <summary>
    /// Tries text pieces from last to first. For piece k, the candidate string is every piece
    /// before k, then piece k, then only the tags after it, and the cut is searched only inside
    /// piece k. On success, the result is the candidate up to the cut, then those trailing tags,
    /// then the ellipsis. If piece k has no cut point, the previous text piece is tried.
    /// </summary>
    string ShortRichText2(string value, TextGenerationSettings settings)
    {
        var stringsAndTags = GetStringsAndTags(value);
        var ellipsisWidth = cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;

        var canShortFromIndex = stringsAndTags.FindLastIndex(t => t.isTag == false);
        while (canShortFromIndex >= 0)
        {
            var leftPart = string.Empty;
            var rightPart = string.Empty;
            var tagsPart = string.Empty;
            for (var i = 0; i < stringsAndTags.Count; i++)
            {
                var s = stringsAndTags[i];
                if (i < canShortFromIndex)
                {
                    leftPart += s.str;
                }
                else if (i == canShortFromIndex)
                {
                    rightPart = s.str;
                }
                else if (s.isTag)
                {
                    tagsPart += s.str;
                }
            }

            var extendedValue = leftPart + rightPart + tagsPart;

            var shortenIndex = GetLastVisibleCharIndex(extendedValue, leftPart.Length,
                leftPart.Length + rightPart.Length - 1, settings, cachedTextGenerator);

            if (shortenIndex != -1) // we can shorted
            {
                var restWidth = 0f;
                for (; shortenIndex >= 0; --shortenIndex)
                {
                    var character = cachedTextGeneratorForLayout.characters[shortenIndex];
                    if (Mathf.Approximately(character.charWidth, 0) == false)
                    {
                        restWidth += character.charWidth * UnitScale;
                        if (restWidth > ellipsisWidth)
                        {
                            break;
                        }
                    }
                }

                if (shortenIndex <= 0)
                {
                    return ellipsisString;
                }

                return extendedValue.Substring(0, shortenIndex) + tagsPart + ellipsisString;
            }

            // Since plain pieces never touch, reaching index 1 as a text piece means index 0 is a
            // tag, so this stop skips no text.
            if (canShortFromIndex - 1 <= 0)
            {
                break;
            }

            canShortFromIndex = stringsAndTags.FindLastIndex(canShortFromIndex - 1, t => t.isTag == false);
        }

        return value;
    }

    /// <summary>
    /// After finding the last fitting character, walks back over non-zero-width characters until
    /// their summed width exceeds the ellipsis width, then cuts before the character that tipped
    /// it. With an ellipsis 10 wide, characters 6 wide and a last fit at 20, index 20 sums 6 and
    /// index 19 sums 12, so characters 0 to 18 are kept.
    /// </summary>
    string ShortSimpleText2(string value, TextGenerationSettings settings)
    {
        var ellipsisWidth = cachedTextGeneratorForLayout.GetPreferredWidth(ellipsisString, settings) * UnitScale;

        var shortenIndex = GetLastVisibleCharIndex(value, 0, value.Length - 1, settings, cachedTextGenerator);

        if (shortenIndex < 0)
        {
            return value;
        }

        var restWidth = 0f;

        for (; shortenIndex >= 0; --shortenIndex)
        {
            var character = cachedTextGeneratorForLayout.characters[shortenIndex];
            if (Mathf.Approximately(character.charWidth, 0) == false)
            {
                restWidth += character.charWidth * UnitScale;
                if (restWidth > ellipsisWidth)
                {
                    break;
                }
            }
        }

        if (shortenIndex >= 0)
        {
            return value.Substring(0, shortenIndex) + ellipsisString;
        }

        return ellipsisString;
    }

    /// <summary>
    /// Returns -1 when the whole value fits the generator's rect width or nothing was generated.
    /// Otherwise it scans back from canShortTo to canShortFrom for the last non-zero-width
    /// character whose right edge, measured from the first character, lies inside the rect. It then
    /// steps forward adding widths until the rect overflows.
    /// </summary>
    int GetLastVisibleCharIndex(string value, int canShortFrom, int canShortTo, TextGenerationSettings settings,
        TextGenerator generator)
    {
        var valueWidth = cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) * UnitScale;
        if (valueWidth <= generator.rectExtents.width || generator.characters.Count == 0) return -1;

        var startCursorPosX = -generator.characters[0].cursorPos.x;

        var lastIndex =
            Math.Min(canShortTo,
                generator.characterCount - 1) // last element of character is a dummy. Height and Width is 0.
            ;

        for (var i = lastIndex; i >= Math.Max(canShortFrom, 0); --i)
        {
            var uiChar = generator.characters[i];
            if (Mathf.Approximately(uiChar.charWidth, 0) == false)
            {
                var offsetX = (startCursorPosX + uiChar.cursorPos.x) * UnitScale;
                var uiCharW = uiChar.charWidth * UnitScale;
                var restWidth = generator.rectExtents.width - offsetX - uiCharW;
                if (restWidth < 0) continue;

                // The forward loop stops at the first overflowing character, and the decrement
                // after it steps back one, or lands on canShortTo if nothing overflowed. An index
                // past the string gives -1.
                ++i;
                offsetX += uiCharW;

                for (; i <= canShortTo; ++i)
                {
                    uiChar = cachedTextGeneratorForLayout.characters[i];
                    if (Mathf.Approximately(uiChar.charWidth, 0)) continue;

                    uiCharW = uiChar.charWidth * UnitScale;
                    offsetX += uiCharW;
                    restWidth = generator.rectExtents.width - offsetX;
                    if (restWidth < 0) break;
                }

                --i;
                if (i < value.Length)
                {
                    return i;
                }

                return -1;
            }
        }

        return -1;
    }

    /// <summary>
    /// With maxWidth at -1 the base value is used. Otherwise the smaller wins, so a 300-wide text
    /// with maxWidth 200 reports 200. Height follows the same rule.
    /// </summary>
    public override float preferredWidth =>
        Mathf.Min(base.preferredWidth, maxWidth == -1 ? base.preferredWidth : maxWidth);

    public override float preferredHeight => Mathf.Min(base.preferredHeight,
        maxHeight == -1 ? base.preferredHeight : maxHeight);
}
