/*
 * Unity view for one property cell of a gallery row. It shows a preformatted string with the given
 * alignment, a selected or idle background and the cell width, and it turns its button's clicks
 * into events. Unlike the name cell there is no Init step, because every Refresh sets all of the
 * content.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace cde.maingallery
{
    public class MainGalleryPropertyItem : BaseView5, IClickable, IDoubleClickable
    {
        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action OnDoubleShiftClick;

        [SerializeField]
        public float height;

        [SerializeField]
        private Image bgImage;

        [SerializeField]
        private ZText label;

        [SerializeField]
        private DoubleClickButton thisDCBtn;

        [Header("Configurations")]
        [SerializeField]
        private BackgroundColors backgroundColors;

        private void Start()
        {
            thisDCBtn.onClick.AddListener(HandleClick);
            thisDCBtn.onDoubleClick.AddListener(HandleDoubleClick);
        }

        /// <summary>
        /// The presenter supplies the value string and the alignment, so this view does no
        /// formatting of its own.
        /// </summary>
        public void Refresh(string valueStr, bool isSelected, float width, TextAnchor textAnchor = TextAnchor.MiddleLeft)
        {
            bgImage.color = isSelected ? backgroundColors.selected : backgroundColors.idle;

            label.text = valueStr;
            label.alignment = textAnchor;

            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        private void HandleClick()
        {
            OnClick?.Invoke();
        }

        private void HandleDoubleClick()
        {
            // Holding either Shift key at the double click raises OnDoubleShiftClick instead of
            // OnDoubleClick, never both.
            if (InputHelper.IsAnyShiftPressed)
            {
                OnDoubleShiftClick?.Invoke();
                return;
            }
            OnDoubleClick?.Invoke();
        }

        [Serializable]
        private class BackgroundColors
        {
            [SerializeField]
            public Color idle;
            [SerializeField]
            public Color selected;
        }
    }
}
