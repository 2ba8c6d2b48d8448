/*
 * A results-table cell that shows a caption with a dropdown button and recolours itself from a
 * style and the row's selection. Refresh and SetIsSelected each store their input and then call
 * RefreshVisual, so the visual follows the latest pair of style and selection whichever of the two
 * arrives first. In view-only mode the dropdown and the multi-state button stop reacting, and a
 * separate click area turns on whose clicks go out through FireClickEvent. Opening the dropdown is
 * reported through BeforeOpenDropdown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel {
    public class DropdownColumnElement : ColumnElement {
        // ============ Delegates & events
        public event Action BeforeOpenDropdown;

        // ============ Fields
        [SerializeField] private Text DropdownValueCaption;
        [SerializeField] private AppProfiler.DropdownButton DropdownButton;
        [SerializeField] private ui6.MultiStateButton6 MultistateButton;
        [SerializeField] private Button viewModeClickArea;

        private bool isSelected;
        private eStyle currentStyle = eStyle.Normal;

        // ============ Implementation
        public override void SetIsViewOnlyMode(bool value) {
            base.SetIsViewOnlyMode(value);

            DropdownButton.interactable = !value;
            MultistateButton.SetInteractable(!value);
            viewModeClickArea.gameObject.SetActive(value);
        }
        
        public void Refresh(string caption, eStyle style) {
            DropdownValueCaption.text = caption;
            this.currentStyle = style;
            RefreshVisual();
        }

        public override void SetIsSelected(bool value) {
            base.SetIsSelected(value);

            isSelected = value;
            RefreshVisual();
        }

        private void RefreshVisual() {
            // Caption
            TextAnchor captionPosition = TextAnchor.MiddleLeft;

            //Control state
            eButtonControllStyle buttonStyle = eButtonControllStyle.Normal;
            // Only the Closed style moves the caption to the right; Ignored and Normal keep the
            // middle-left default. For example, Ignored with isSelected true gives
            // IgnoredSelected, and with false gives Ignored.
            switch (currentStyle) {
                case eStyle.Closed: {
                    captionPosition = TextAnchor.MiddleRight;
                    buttonStyle = eButtonControllStyle.Deleted;
                    break;
                }
                case eStyle.Ignored: {
                    buttonStyle = isSelected ? eButtonControllStyle.IgnoredSelected : eButtonControllStyle.Ignored;
                    break;
                }
                case eStyle.Normal: {
                    buttonStyle = eButtonControllStyle.Normal;
                    break;
                }
            }
            // The enum value is cast to int and used as the state index, so reordering
            // eButtonControllStyle changes which state is shown: Normal is 0, Ignored 1,
            // IgnoredSelected 2 and Deleted 3.
            MultistateButton.SetState((int)buttonStyle);
            DropdownValueCaption.alignment = captionPosition;
        }

        private void Awake() {
            DropdownButton.BeforeOpening += () => {
                BeforeOpenDropdown?.Invoke();
            };
            viewModeClickArea.onClick.AddListener(FireClickEvent);
        }

        public void SetDropdown(AppProfiler.Dropdown dropdown) {
            DropdownButton.SetDropdown(dropdown);
        }

        public override void BeforeRecycle() {
            // Clearing the event before the base recycle means handlers added during the previous
            // use no longer fire after this element is recycled.
            BeforeOpenDropdown = null;
            base.BeforeRecycle();
        }

        //=====================================================

        public enum eStyle {
            Normal,
            Ignored,
            Closed
        }
        public enum eButtonControllStyle {
            Normal,
            Ignored,
            IgnoredSelected,
            Deleted
        }
    }
}
