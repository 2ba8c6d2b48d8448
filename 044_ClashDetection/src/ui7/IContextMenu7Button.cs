// Written from its callers: the button that opens a ui7 context menu.
using System;
using UnityEngine;

namespace ui7
{
    public interface IContextMenu7Button
    {
        RectTransform ListPlacementArea { get; }
        RectTransform ButtonAreaRectTransform { get; }
        bool IsExpanded { get; }
        event Action Clicked;
        void SetExpanded(bool isExpanded, bool silent = false);
    }
}
