/*
 * Main cell of an info row. Refresh indents it by the node offset and writes a localized label
 * built from greyed counts. Its width is measured once and cached until release. It never reports
 * selection borders.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace V50
{
    public class ObjectsTreeInfoViewMain : BaseView5
    {
        [SerializeField] RectTransform widthLayoutRect;
        [SerializeField] LayoutElement leftOffset;
        [SerializeField] Text label;

        float? lastPreferredWidth;

        public void Refresh(int offset, int total, int selected)
        {
            leftOffset.minWidth = offset;

            string label;
            string totalStr = $"<color=#616161>{total}</color>";
            // With selected 3 and total 10, the label is the selected format filled with "3", a
            // greyed divider and "10". With selected 0, only the total format is used.
            if (selected > 0)
            {
                string selectedStr = $"<color=#616161>{selected}</color>";
                string divider = "<color=#616161> | </color>";
                label = string.Format(aux.UserText.Selected_0_1_Total_2_Format, selectedStr, divider, totalStr);
            }
            else
            {
                label = string.Format(aux.UserText.Total_0_Format, totalStr);
            }

            this.label.text = label;
        }

        public override void BeforeRelease()
        {
            base.BeforeRelease();
            // Clearing the cache makes the next bound node get a new measurement.
            lastPreferredWidth = null;
        }

        public float GetPreferredWidth()
        {
            if (lastPreferredWidth == null)
            {
                lastPreferredWidth = LayoutUtility.GetPreferredWidth(widthLayoutRect);
            }
            return lastPreferredWidth.Value;
        }

        public void SetHeight(int elemHeight)
        {
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
        }

        public bool HasSelectionBorders()
        {
            return false;
        }

        /// <summary>
        /// Left empty, which matches HasSelectionBorders always returning false.
        /// </summary>
        public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
        {
        }
    }
}
