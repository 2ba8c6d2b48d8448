/*
 * A hover that also works on touch. It notes whether hovering began from a non-negative pointer
 * id, which is how touches are numbered, and clears the hover once no touches remain.
 */
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui7
{
    public class TabletHoverImpl : HoverImpl
    {
        private bool hoveredByTouch;

        public override void OnPointerEnter(PointerEventData eventData)
        {
            if (isHover == false)
            {
                // Set only when hovering begins, so later enter events during the same hover keep
                // the original origin.
                hoveredByTouch = eventData.pointerId > -1;
            }

            base.OnPointerEnter(eventData);
        }

        public override void Update()
        {
            base.Update();

            if (isHover && hoveredByTouch && Input.touchCount == 0)
            {
                Reset();
            }
        }
    }
}
