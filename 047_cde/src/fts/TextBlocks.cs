/*
 * Holds a text together with its blocks, plus a stateless comparer that orders blocks by their end
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace fts
{
public class TextBlocks
{
    public string Text { get; }
    public List<TextBlock> Blocks { get; }


    public TextBlocks(string text, List<TextBlock> blocks ) {
        Text   = text;
        Blocks = blocks;
    }

}

public class TextBlocksIndexComparer : IComparer<TextBlock>
{
    public static readonly TextBlocksIndexComparer Instance = new TextBlocksIndexComparer();


    /// <summary>
    /// Sorts ascending by idxTextEnd, and blocks with equal end indices compare as equal.
    /// </summary>
    public int Compare( TextBlock lhs, TextBlock rhs )
	{
        return lhs.idxTextEnd.CompareTo(rhs.idxTextEnd);
    }
}
}
