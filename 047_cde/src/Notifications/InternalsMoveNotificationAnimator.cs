/*
 * Slides the internals rect from an offset of its full width or height back to zero as the
 * animation value goes from 0 to 1, along each axis that has a direction other than None.
 */
using UnityEngine;

namespace Notifications
{
    public class InternalsMoveNotificationAnimator : BaseNotificationAnimator
    {
        [SerializeField]
        [Header("Internals")]
        private RectTransform internals;

        [SerializeField]
        private VerticalMoveDirection verticalMove;

        [SerializeField]
        private HorizontalMoveDirection horizontalMove = HorizontalMoveDirection.None;


        public enum HorizontalMoveDirection
        {
            RightToLeft,
            LeftToRight,
            None
        }

        public enum VerticalMoveDirection
        {
            TopToBottom,
            BottomToTop,
            None
        }


        protected override void SetAnimationValue(float value)
        {
            float x = 0f;
            if (horizontalMove == HorizontalMoveDirection.RightToLeft)
            {
                // Example: width 200 gives x = 200 at value 0, 100 at 0.5 and 0 at 1, so the
                // content enters from the right.
                x = Mathf.Lerp(internals.rect.width, 0, value);
            }
            else if (horizontalMove == HorizontalMoveDirection.LeftToRight)
            {
                // Same path, negated, so the content enters from the left.
                x = -Mathf.Lerp(internals.rect.width, 0, value);
            }

            float y = 0f;
            if (verticalMove == VerticalMoveDirection.TopToBottom)
            {
                // Positive y, so the content comes down from above its resting place.
                y = Mathf.Lerp(internals.rect.height, 0, value);
            }
            else if (verticalMove == VerticalMoveDirection.BottomToTop)
            {
                y = -Mathf.Lerp(internals.rect.height, 0, value);
            }

            // An axis set to None stays at 0, so anchoredPosition always rests at (0, 0) when
            // value is 1.
            internals.anchoredPosition = new Vector2(x, y);
        }
    }
}
