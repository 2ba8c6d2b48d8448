/*
 * Attached FormattedText property that turns a string with <bold>, <italic>, <underline> and
 * <linebreak/> tags into WPF inlines, replacing a TextBlock's inlines or setting a new TextBlock
 * as a ContentControl's content. Traverse splits the text with SplitIntoSections, which uses
 * GetTokenInfo to find the first tag and its matching close tag. Each tagged section becomes a
 * Bold, Italic or Underline around a recursive parse of its inner text, untagged text becomes a
 * Run, and several sections are gathered in a Span.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SharedGui.Helpers
{
    public static class TextBlockHelper
    {
        public static readonly DependencyProperty FormattedTextProperty =
            DependencyProperty.RegisterAttached("FormattedText", typeof(string),
                typeof(TextBlockHelper), new UIPropertyMetadata(string.Empty, FormattedTextChanged));

        /// <summary>
        /// Not a property accessor: parses the given string straight into an inline.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static Inline GetFormattedText(string value)
        {
            return Traverse(value);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static string GetFormattedText(DependencyObject obj)
        {
            return (string) obj.GetValue(FormattedTextProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static void SetFormattedText(DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }

        private static void FormattedTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Null or non-string values are ignored, so the previous content stays.
            if (!(e.NewValue is string value)) {return;}

            var inline = Traverse(value);

            if (sender is TextBlock textBlock) // поддержка в TextBlock
            {
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(inline);
            }

            if (sender is ContentControl contentControl) // поддержка кнопок и тд
            {
                contentControl.Content = new TextBlock(inline);
            }
        }

        private static Inline Traverse(string value)
        {
            var sections = SplitIntoSections(value);
            if (sections.Length.Equals(1))
            {
                var content = sections[0];
                if (!GetTokenInfo(content, out var token, out var startIndex, out var endIndex))
                {
                    return new Run(content);
                }

                // Strips the opening tag and its closing tag, which is one character longer:
                // "<bold>hi</bold>" has length 15, so Substring(6, 15 - 1 - 12) gives "hi". A
                // self-closing tag spanning the whole section leaves no inner text.
                var itemText = token.Length.Equals(endIndex - startIndex)
                    ? string.Empty
                    : content.Substring(token.Length, content.Length - 1 - token.Length * 2);

                // Tags match case-insensitively; an unknown tag pair becomes a Run with its tag
                // text kept literally.
                switch (token.ToLowerInvariant())
                {
                    case "<bold>":
                        return new Bold(Traverse(itemText));

                    case "<italic>":
                        return new Italic(Traverse(itemText));

                    case "<underline>":
                        return new Underline(Traverse(itemText));

                    case "<linebreak/>":
                        return new LineBreak();

                    default:
                        return new Run(content);
                }
            }

            // Reached with several sections, or with none for an empty string, which yields an
            // empty Span.
            var result = new Span();
            foreach (var section in sections)
            {
                result.Inlines.Add(Traverse(section));
            }

            return result;
        }

        private static bool GetTokenInfo(string value, out string token, out int startIndex, out int endIndex)
        {
            token = string.Empty;
            endIndex = -1;
            // The token runs from the first '<' to the next '>'; without both, the text is treated
            // as plain.
            startIndex = value.IndexOf("<", StringComparison.OrdinalIgnoreCase);

            if (startIndex < 0) {return false;}

            var si = value.IndexOf(">", startIndex, StringComparison.OrdinalIgnoreCase);

            if (si < 0) {return false;}

            token = value.Substring(startIndex, si - startIndex + 1);
            if (token.EndsWith("/>"))
            {
                endIndex = startIndex + token.Length;
                return true;
            }

            // Builds the close tag by inserting a slash, e.g. "<bold>" becomes "</bold>".
            var endToken = token.Insert(1, "/");
            var nestedSectionCount = 0;

            var curIndex = 0;
            // Counts nesting: an open tag found before the next close tag deepens the count, a
            // close tag reduces it, and an open tag with no close left returns false.
            // "<b>x<b>y</b></b>" ends with endIndex 16, just past the outer close.
            do
            {
                var ci = value.IndexOf(token, curIndex, StringComparison.OrdinalIgnoreCase);
                var cei = value.IndexOf(endToken, curIndex, StringComparison.OrdinalIgnoreCase);
                if (ci >= 0 && ci < cei)
                {
                    nestedSectionCount++;
                    curIndex = ci + token.Length;
                    continue;
                } 
                if (cei >= 0 && nestedSectionCount > 0)
                {
                    nestedSectionCount--;
                    curIndex = cei + endToken.Length;
                    continue;
                } 
                return false;
                
            } while (nestedSectionCount > 0);

            endIndex = curIndex;
            return true;
        }

        private static string[] SplitIntoSections(string value)
        {
            var list = new List<string>();

            // Peels off leading plain text and the first complete tagged section until nothing is
            // left; "a<bold>b</bold>c" becomes "a", "<bold>b</bold>", "c".
            while (!string.IsNullOrEmpty(value))
            {
                if (GetTokenInfo(value, out var token, out var startIndex, out var endIndex))
                {
                    if (startIndex > 0)
                    {
                        list.Add(value.Substring(0, startIndex));
                    }

                    list.Add(value.Substring(startIndex, endIndex - startIndex));
                    value = value.Substring(endIndex);
                }
                else
                {
                    list.Add(value);
                    value = string.Empty;
                }
            }

            return list.ToArray();
        }
    }
}
