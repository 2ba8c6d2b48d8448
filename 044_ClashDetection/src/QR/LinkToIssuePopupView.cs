/*
 * Inspector references for the QR popup: its header, the A4 and sticker toggles, and the save
 * button label.
 */
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace QR
{
    public sealed class LinkToIssuePopupView : PopupBaseView
    {
        [Header("LinkToObjectPopupView")]
        public ZText         header;
        public ToggleButton6 a4Toggle;
        public ToggleButton6 stickerToggle;
        public ZText         saveButtonLabel;
    }
}
