using System;
using System.Collections.Generic;
using markup;
using UnityEngine;

namespace fts
{
    /// <summary>
    /// Finds the search string in a sheet page's text and gives one highlight rectangle per text
    /// block a match touches (a block ends where its idxTextEnd says, the next starts there).
    /// </summary>
    public class FoundTextHighlightMupGenerator
    {
        public List<RectMarkupData> GetMarkups(string request, ISheetView sheetView)
        {
            var result = new List<RectMarkupData>();
            TextBlocks textBlocks = sheetView?.GetPageTextBlocks();
            // The index request comes quoted (FtsHelpers.ProcessRequestString); the page text is not.
            string str = request.Trim('"');
            if (textBlocks?.Text == null || textBlocks.Blocks == null || str.Length == 0) return result;

            var blocks = textBlocks.Blocks;
            var highlighted = new HashSet<int>();
            for (int start = textBlocks.Text.IndexOf(str, StringComparison.OrdinalIgnoreCase); start >= 0;
                 start = textBlocks.Text.IndexOf(str, start + 1, StringComparison.OrdinalIgnoreCase))
            {
                int i = blocks.BinarySearch(new TextBlock { idxTextEnd = start }, TextBlocksIndexComparer.Instance);
                // A block ending exactly at start holds the text before it: the match begins in the next one.
                i = i < 0 ? ~i : i + 1;
                for (; i < blocks.Count && (i == 0 || blocks[i - 1].idxTextEnd < start + str.Length); i++)
                {
                    if (highlighted.Add(i)) result.Add(CreateHighlight(blocks[i].bbox));
                }
            }
            return result;
        }

        static RectMarkupData CreateHighlight(VectorDocumentProcessor.BBox bbox)
        {
            var center = new Vector2((bbox.left + bbox.right) / 2, (bbox.top + bbox.bottom) / 2);
            var size = new Vector2(bbox.right - bbox.left, bbox.top - bbox.bottom);
            return new RectMarkupData(eRectType.RECT, center, size) { eFillColor = vim.ColorTypeEnum.Yellow, eStrokeColor = vim.ColorTypeEnum.Yellow };
        }
    }
}
