/*
 * Computes an edge-scroll direction from the mouse position. The work area is the screen inset by
 * UI-scaled border margins plus a scroll strip, and positions outside it yield a direction that
 * grows with the distance past its edge. The area is cached and rebuilt only when the screen size
 * or UI scale changes.
 */
using UnityEngine;

namespace Measurements2D
{
    public class ScrollOnBorderHelper
    {
        public const float REFRESH_RENDER_TIMER = 1.5f;

        private int left = 0;
        private int right = 0;
        private int top = 0;
        private int bot = 0;
        private int scrollSize = 0;

        private Vector2Int lastScreenSize;
        private RectInt workArea;
        private float lastUIScale;

        /// <summary>
        /// Each margin is the border width times ui3Scale, rounded, plus scrollSize; e.g. left 40
        /// at scale 1.5 with scrollSize 20 gives 80.
        /// </summary>
        private int offsetLeft
        {
            get
            {
                return Mathf.RoundToInt(left * aux.UnityHelpersShared.ui3Scale) + scrollSize;
            }
        }

        private int offsetRight
        {
            get
            {
                return Mathf.RoundToInt(right * aux.UnityHelpersShared.ui3Scale) + scrollSize;
            }
        }

        private int offsetTop
        {
            get
            {
                return Mathf.RoundToInt(top * aux.UnityHelpersShared.ui3Scale) + scrollSize;
            }
        }

        private int offsetBot
        {
            get
            {
                return Mathf.RoundToInt(bot * aux.UnityHelpersShared.ui3Scale) + scrollSize;
            }
        }

        private float dirrectionScale = 2;

        public ScrollOnBorderHelper(int l, int r, int t, int b, int scrollSize)
        {
            left = l;
            right = r;
            top = t;
            bot = b;

            this.scrollSize = scrollSize;
        }

        /// <summary>
        /// Inside the area the result is zero, and past an edge each axis starts at ±1 and grows by
        /// dirrectionScale per scrollSize pixels. Example: xMin 80, scrollSize 20 and mouse.x 70
        /// give a weight of -0.5, so dir.x = -1 - 1 = -2.
        /// </summary>
        public Vector2 GetDir(Vector2 mouse)
        {
            var area = GetNotScrollArea();
            var dir = Vector2.zero;

            if (area.xMin > mouse.x)
            {
                var weight = (mouse.x - area.xMin) / scrollSize;
                dir.x = -1f + weight * dirrectionScale;
            }

            if (area.xMax < mouse.x)
            {
                var weight = (mouse.x - area.xMax) / scrollSize;
                dir.x = 1f + weight * dirrectionScale;
            }

            if (area.yMin > mouse.y)
            {
                var weight = (mouse.y - area.yMin) / scrollSize;
                dir.y = -1f + weight * dirrectionScale;
            }

            if (area.yMax < mouse.y)
            {
                var weight = (mouse.y - area.yMax) / scrollSize;
                dir.y = 1f + weight * dirrectionScale;
            }

            return dir;
        }

        /// <summary>
        /// The rectangle puts the bottom margin at yMin, so y counts up from the bottom of the
        /// screen; the first call builds it unless the screen reports 0 by 0 and the scale is 0.
        /// </summary>
        private RectInt GetNotScrollArea()
        {
            var currScreenSize = new Vector2Int(Screen.width, Screen.height);

            if (currScreenSize != lastScreenSize || aux.UnityHelpersShared.ui3Scale != lastUIScale)
            {
                workArea = new RectInt(
                    offsetLeft,
                    offsetBot,
                    currScreenSize.x - offsetRight - offsetLeft,
                    currScreenSize.y - offsetTop - offsetBot
                );

                lastScreenSize = currScreenSize;
                lastUIScale = aux.UnityHelpersShared.ui3Scale;
            }

            return workArea;
        }
    }
}
