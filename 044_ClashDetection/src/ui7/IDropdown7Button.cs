// Written from its callers: the button that opens a ui7 dropdown.
global using IDropdown7Button = ui7.IDropdown7Button;
using System;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine;
using aux;

namespace ui7
{
    public interface IDropdown7Button
    {
        RectTransform ListPlacementArea { get; }
        void SetExpanded(bool isExpanded, bool silent = false);
        bool IsExpanded { get; }
        RectTransform ToggleAreaRectTransform { get; }
        void ShowSelectedText(string value);
        void ShowPlaceholderText(string value = null);
        event Action Clicked;
    }
}
