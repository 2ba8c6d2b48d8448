/*
 * Shows one text cell of a revision row. It sets the cell's caption and, through
 * IHasWidthAndPosition, lets a row lay the cell out by changing only its width and horizontal
 * offset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class ColumnView : MonoBehaviour, IHasWidthAndPosition
    {
        [SerializeField] Text caption;
        [SerializeField] RectTransform rectTransform;

        public void SetCaption(string value)
        {
            caption.text = value;
        }

        public void SetWidth(float w)
        {
            // Only the width changes; the height set in the prefab layout is kept.
            rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y);
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }
    }
}
