/*
 * A results-table cell with a caption, an optional framed icon and a tooltip, whose style switches
 * between two states depending on selection. Caption changes and column width changes only set
 * captionSizeDirty. The next Update then clears the flag and calls RefreshCaptionSize once.
 */
using UnityEngine;
using UnityEngine.UI;
using SelInspector;

namespace ClashDetection.ResultsPanel {
    public class StandartColumnElement : ColumnElement {
        // ============ Fields
        [SerializeField] private Text Caption;
        //=========================================
        [SerializeField] private GameObject IconHolder;
        [SerializeField] private Image Icon;
        [SerializeField] private Image IconFrame;
        //=========================================
        [SerializeField] private ui6.MultiStateButton6 StyleController;
        [SerializeField] private StaticTooltip tooltip;
        //=========================================
        private bool captionSizeDirty;

        // ============ Unity events
        private void Update() {
            if (captionSizeDirty) {
                captionSizeDirty = false;
                RefreshCaptionSize();
            }
        }

        // ============ Functions
        public override void SetIsSelected(bool value) {
            base.SetIsSelected(value);
            // State 1 is the selected style and state 0 the unselected one.
            StyleController.SetState(value ? 1 : 0);
        }

        public void Refresh(string caption, bool isIconEnabled, Sprite frame, Sprite icon, Color iconColor, string tooltipCaption = null) {
            // Checking activeSelf first skips the SetActive call when nothing changes.
            if (IconHolder.activeSelf != isIconEnabled) {
                IconHolder.SetActive(isIconEnabled);
            }

            // With the icon disabled, the sprites and colour are left as they were.
            if (isIconEnabled) {
                IconFrame.sprite = frame;
                Icon.sprite = icon;
                Icon.color = iconColor;
            }

            // The flag is set only when the text actually changes, so refreshing with the same
            // caption causes no extra pass.
            if (Caption.text != caption) {
                Caption.text = caption;
                SetCaptionSizeDirty();
            }

            // The tooltip is set on every call, so omitting tooltipCaption passes null.
            tooltip.SetText(tooltipCaption);
        }

        private void SetCaptionSizeDirty() {
            captionSizeDirty = true;
        }

        public override void OnWidthChangeHandler() {
            SetCaptionSizeDirty();
        }

        private void RefreshCaptionSize() {
        }

    }
}
