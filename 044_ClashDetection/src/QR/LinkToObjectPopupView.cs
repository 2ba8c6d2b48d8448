/*
 * Holds the popup's serialized widgets and fits its scroll area to the screen. RefreshHeight first
 * rebuilds the layouts immediately so the rect sizes are current. It then sets the scroll view
 * height to the content height, capped by the safe area minus both toolbars, with no flexible
 * growth. Example: a 900-unit safe area, toolbars of 60 and 80 units, and 1000 units of content
 * give a 760-unit scroll view; 500 units of content give 500.
 */
using System;
using ClashDetection.GroupingPopupComponents;
using static DeepLinksManager.ObjectCommand;
using UnityEngine;
using System.Linq;
using aux;
using ui6;
using UnityEngine.UI;
using CameraType = DeepLinksManager.ObjectCommand.CameraType;

namespace QR
{
    public sealed class LinkToObjectPopupView : PopupBaseView
    {
        /// <summary>
        /// Pairs a camera mode with the toggle that selects it. The popup finds the modes and their
        /// toggles through this array.
        /// </summary>
        [Serializable]
        public struct ObjectViewOption
        {
            public CameraType type;
            public ToggleButton6 toggle;
        }

        [Header("LinkToObjectPopupView")]
        public ZText header;
        public Button copyLinkBtn;
        public ToggleButton6 a4Toggle;
        public ToggleButton6 stickerToggle;
        public ObjectViewOption[] objectViewOptions;
        public ToggleButton6 selectObjectToggle;
        public ToggleButton6 openPropertiesToggle;
        public ZText focusOnObjectLabel;
        public ZText saveButtonLabel;

        [Header("Scroll")]
        [SerializeField] private LayoutElement scrollViewLayout;
        [SerializeField] private RectTransform scrollContentRT;

        [Space]
        [SerializeField] private RectTransform topToolbarRT;
        [SerializeField] private RectTransform bottomToolbarRT;

        public void RefreshHeight()
        {
            if (PopupRectTransform == null)
                return;

            LayoutRebuilder.ForceRebuildLayoutImmediate(PopupRectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContentRT);

            var safeArea = DropdownOpener.GetSafeAreaRect();
            var maxScrollViewHeight = safeArea.height
                                      - topToolbarRT.rect.height
                                      - bottomToolbarRT.rect.height;

            scrollViewLayout.minHeight = scrollViewLayout.preferredHeight
                = Mathf.Min(scrollContentRT.rect.height, maxScrollViewHeight);
            scrollViewLayout.flexibleHeight = 0;
        }
    }
}
