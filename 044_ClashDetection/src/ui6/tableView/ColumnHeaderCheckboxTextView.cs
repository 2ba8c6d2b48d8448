/*
 * Column header with a checkbox and a caption. Checkbox state changes are re-raised as
 * CheckboxStateChanged. The caption is either shown as given or treated as a localization key, and
 * only a key is resolved again when OnLocalizationChanged runs.
 */
using System;
using UnityEngine;
using aux;
using ui7;
using UnityEngine.UI;

namespace ui6.tableView
{
    public class ColumnHeaderCheckboxTextView : ColumnHeaderViewBase
    {
        [SerializeField] private RectTransform checkboxContainer;
        [SerializeField] Checkbox7 checkbox;
        [SerializeField] Text caption;

        bool isLocalizable;
        /// <summary>
        /// captionKey is written only for localizable captions. After a plain caption it still
        /// holds the older key, but the false isLocalizable flag keeps that key from being used.
        /// </summary>
        string captionKey;

        public event Action<CheckboxStatesEnum> CheckboxStateChanged;

        protected override void Awake()
        {
            base.Awake();
            checkbox.StateChanged += (state) =>
            {
                CheckboxStateChanged?.Invoke(state);
            };            
        }

        public void RefreshCaption(string caption, bool isLocalizable)
        {
            this.isLocalizable = isLocalizable;

            if (isLocalizable)
            {
                captionKey = caption;
                // The key is stored before localizing, so a later language change can resolve it
                // again.
                this.caption.text = caption.LocalizeString();
            }
            else
            {
                this.caption.text = caption;
            }
        }

        public void RefreshCheckbox(CheckboxStatesEnum state)
        {
            checkbox.SetState(state);
        }

        public float GetCheckboxContainerWidth()
        {
            // Reads the container's current rect, so the value reflects the latest layout pass.
            return checkboxContainer.rect.width;
        }

        public override void OnLocalizationChanged()
        {
            base.OnLocalizationChanged();

            if (isLocalizable)
            {
                caption.text = captionKey.LocalizeString();
            }
        }
    }
}
