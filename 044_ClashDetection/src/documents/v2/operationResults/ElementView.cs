/*
 * Lays out one result row: a name with an icon, and an optional error text below it, with the row
 * sized to the measured text. GetPreferredHeight measures both captions against widths that
 * CacheSizes stores once, and it keeps the heights it finds. RefreshLayout reuses the stored error
 * height to size the error area and lift the content above it.
 */
using ui6;
using UnityEngine;

namespace documents.v2.operationResults
{
    public class ElementView : BaseView5
    {
        private const float minMainContentHeight = 24;
        private const float topOffset = 9;
        private const float botOffset = 10;
        private const float spaceBetweenContentAndError = 2;

        /// <summary>
        /// Shared by all instances and zero until CacheSizes runs, so any height measured before
        /// then uses a zero width.
        /// </summary>
        private static float cachedNameWidth;
        private static float cachedErrorWidth;

        [SerializeField] RectTransform contentContainer;
        [SerializeField] UnityEngine.UI.Image icon;
        [SerializeField] UnityEngine.UI.Text nameCaption;
        [SerializeField] RectTransform errorContainer;
        [SerializeField] UnityEngine.UI.Text errorCaption;

        float prefNameHeight;
        float prefErrorHeight;

        public void Refresh(Sprite icon, string caption, string error)
        {
            this.icon.sprite = icon;
            nameCaption.text = caption;
            errorCaption.text = error;
            errorCaption.gameObject.SetActive(!string.IsNullOrEmpty(error));

            RefreshLayout();
        }

        void RefreshLayout()
        {
            // Must run first, because it sets prefErrorHeight, which the error branch below reads.
            var prefHeight = GetPreferredHeight(nameCaption.text, errorCaption.text);
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, prefHeight);

            var prefBotOffset = botOffset;

            if (errorCaption.gameObject.activeSelf)
            {
                prefBotOffset += prefErrorHeight + spaceBetweenContentAndError;
                errorContainer.sizeDelta = new Vector2(errorContainer.sizeDelta.x, prefErrorHeight);
            }

            // Bottom inset of the content is 10 alone, or 10 plus the error height plus 2 when an
            // error is shown; a 30-unit error gives 42.
            contentContainer.offsetMin = new Vector2(0, prefBotOffset);
        }

        public float GetPreferredHeight(string caption, string error)
        {
            // Height is 9 + 10 + max(name height, 24), plus 2 + error height when there is an
            // error. A 16-unit name with a 30-unit error gives 19 + 24 + 2 + 30 = 75.
            var offset = topOffset + botOffset;

            var height = HelperV5.CalculateCaptionHeight(nameCaption, caption, new Vector2(cachedNameWidth, 0));
            prefNameHeight = Mathf.Max(height, minMainContentHeight);
            offset += prefNameHeight;

            if (!string.IsNullOrEmpty(error))
            {
                offset += spaceBetweenContentAndError;
                prefErrorHeight = HelperV5.CalculateCaptionHeight(errorCaption, error, new Vector2(cachedErrorWidth, 0));
                offset += prefErrorHeight;
            }

            return offset;
        }

        public static void CacheSizes(ElementView prefab, Transform parent)
        {
            var element = prefab.Spawn(parent);
            // Layout is rebuilt before the widths are read, so the rects reflect the row's real
            // layout.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(element.thisContainer);
            cachedNameWidth = element.nameCaption.rectTransform.rect.width;
            cachedErrorWidth = element.errorCaption.rectTransform.rect.width;
            element.Recycle();
        }
    }
}
