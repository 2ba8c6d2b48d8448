// Written from its subclasses ListZHypertext and RegexZHypertext: a Text whose character ranges react to clicks.
// Subclasses add their ranges in AddListeners; RemoveListeners drops them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public abstract class ZHypertextBase : Text
{
    protected struct ClickableEntry
    {
        public int startIndex;
        public int length;
        public Color color;
        public Action<string> callback;
    }

    protected readonly List<ClickableEntry> clickableEntries = new List<ClickableEntry>();

    /// <summary>Raised on a click anywhere on the text (UrlTextComponent hands it on as its OnClicked).</summary>
    public readonly UnityEngine.Events.UnityEvent onClicked = new UnityEngine.Events.UnityEvent();

    protected abstract void AddListeners();

    public virtual void RemoveListeners()
    {
        clickableEntries.Clear();
    }

    /// <summary>Makes text[startIndex, startIndex + length) clickable; the callback gets that part of the text.</summary>
    protected void OnClick(int startIndex, int length, Color color, Action<string> onClick)
    {
        clickableEntries.Add(new ClickableEntry { startIndex = startIndex, length = length, color = color, callback = onClick });
    }
}
