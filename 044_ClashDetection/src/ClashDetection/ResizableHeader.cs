/*
 * A column header whose width and x position are written through its RectTransform. It reports a
 * HeaderBorder hover when the pointer lies inside the border rect.
 */
using aux;
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection
{
    public class ResizableHeader : MonoBehaviour
    {
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private RectTransform borderRT;

        public float Width => rectTransform.rect.width;

        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            // With no border rect assigned, the header never offers a resize.
            if (borderRT == null)
            {
                return eHeaderGestureConsumer.None;
            }
            return borderRT.RectangleContainsUIPoint(mousePos) ? eHeaderGestureConsumer.HeaderBorder : eHeaderGestureConsumer.None;
        }

        /// <summary>
        /// Width reads rect.width while this writes sizeDelta.x; the two agree only when the
        /// horizontal anchors coincide.
        /// </summary>
        public void SetWidth(float w)
        {
            rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y); 
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }
    }
}
