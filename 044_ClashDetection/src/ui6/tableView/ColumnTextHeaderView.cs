/*
 * Column header with one caption inside a horizontal layout whose alignment can be left or right.
 * The caption is shown as given or treated as a localization key, and only a key is resolved again
 * when the language changes.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui7;

namespace ui6.tableView
{
    public class ColumnTextHeaderView : ColumnHeaderViewBase
    {
        public enum ElementsAlign
        {
            Left,
            Right
        }
        [SerializeField] HorizontalLayoutGroup layoutGroup;
        [SerializeField] Text caption;

        bool isLocalizable;
        string captionKey;

        /// <summary>
        /// Alignment is reapplied on every call and defaults to Left, so updating the caption
        /// resets a right alignment unless align is passed again.
        /// </summary>
        public void Refresh(string caption, bool isLocalizable, ElementsAlign align = ElementsAlign.Left)
        {
            this.isLocalizable = isLocalizable;

            if (isLocalizable)
            {
                captionKey = caption;
                this.caption.text = caption.LocalizeString();
            }
            else
            {
                this.caption.text = caption;
            }

            SetElementsAlign(align);
        }

        public void SetElementsAlign(ElementsAlign align)
        {
            // Any value besides Left and Right falls back to MiddleLeft; both anchors keep the
            // content vertically centred.
            TextAnchor anchor = align switch
            {
                ElementsAlign.Left => TextAnchor.MiddleLeft,
                ElementsAlign.Right => TextAnchor.MiddleRight,
                _ => TextAnchor.MiddleLeft,
            };
            layoutGroup.childAlignment = anchor;
        }

        public override void OnLocalizationChanged()
        {
            base.OnLocalizationChanged();

            if(isLocalizable)
            {
                caption.text = captionKey.LocalizeString();
            }
        }
    }
}
