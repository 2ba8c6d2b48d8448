/*
 * Lets a plain Unity button act as an IContextMenu7Button. The extension method wraps the button
 * in a private adapter. The adapter re-raises the button's clicks as Clicked and exposes the two
 * rect transforms given at creation: one for the clickable area and one for placing the list.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui7
{
    public static class ContextMenu7ButtonFactory
    {
        public static IContextMenu7Button ToContextMenuButton(this Button button, RectTransform clickableArea, RectTransform listPlacementArea)
        {
            return new UnityButtonToContextMenuButtonAdapter(button, clickableArea, listPlacementArea);
        }

        private class UnityButtonToContextMenuButtonAdapter : IContextMenu7Button
        {
            public event Action Clicked;

            public bool IsExpanded { get; private set; }
            public RectTransform ButtonAreaRectTransform { get; }
            public RectTransform ListPlacementArea { get; }
            
            public UnityButtonToContextMenuButtonAdapter(Button button, RectTransform clickableArea, RectTransform listPlacementArea)
            {
                button.onClick.AddListener(OnClick);
                ButtonAreaRectTransform = clickableArea;
                ListPlacementArea = listPlacementArea;
            }

            /// <summary>
            /// Only the flag is recorded and nothing else changes, so silent has no effect here.
            /// </summary>
            public void SetExpanded(bool isExpanded, bool silent = false)
            {
                IsExpanded = isExpanded;
            }

            private void OnClick()
            {
                Clicked?.Invoke();
            }
        }
    }
}
