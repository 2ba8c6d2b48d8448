/*
 * Row view for an RFI. Repaint writes heights, titles, selection and passive state, and a
 * container name, refreshing the container rect only when a height changed. The estimate methods
 * measure text with the info element's style and width, so a presenter can size rows before they
 * are shown.
 */
using iGUI;
using System;
using UnityEngine;
using ui.common;
using ui6;
using aux;

namespace rfi.elevating
{
    public sealed class RFIView : BaseViewIGUI
    {
        [SerializeField] private ToggleButton area;
        [SerializeField] private Element idElement;
        [SerializeField] private Element infoElement;

        /// <summary>
        /// One static content object is reused for every measurement, and its text is overwritten
        /// on each call.
        /// </summary>
        private static GUIContent contentCache = new GUIContent();

        public void Repaint(long id, string number, string description, float descriptionHight, float totalHeight, bool isSelected, bool isPassive)
        {
            // A refresh is needed if either the description height or the total height differs
            // from the current rect. Otherwise refreshRect is skipped.
            bool needRefreshContainerRect = !Mathf.Approximately(infoElement.rect.height, descriptionHight);
            infoElement.positionAndSize.height = descriptionHight;

            needRefreshContainerRect |= !Mathf.Approximately(thisContainer.rect.height, totalHeight);
            thisContainer.positionAndSize.height = totalHeight;

            if(needRefreshContainerRect)
                thisContainer.refreshRect();

            // A null or empty number shows the draft label. Otherwise the title is "#" followed by
            // the number.
            idElement.Title = string.IsNullOrEmpty(number) ? UserText.GetLocalizedString("Draft RFI") : "#" + number;
            infoElement.Title = description;
            area.CurrentState = isSelected ? 1 : 0;
            area.Passive = isPassive;

            // The id is zero-padded to eight digits, for example 42 becomes "00000042.rfi".
            thisContainer.name = string.Format("{0:00000000}.rfi", id);
        }

        public event Action OnClicked
        {
            add { area.clickCallback += value; }
            remove { area.clickCallback -= value; }
        }

        public float EstimateDescriptionHeight(string description)
        {
            contentCache.text = description;
            float textWidth = infoElement.rect.width;
            return infoElement.Style.CalcHeight(contentCache, textWidth);
        }

        /// <summary>
        /// Example: a description height of 40 gives 33 + 40 + 8 + 1 = 82.
        /// </summary>
        public float EstimateTotalHeight(float descriptionHight)
        {
            // 33 - header
            // 8 - rfi-title offset (таблица из макета)
            // 1 - разделитель
            return 33f + descriptionHight + 8f + 1;
        }
    }
}
