/*
 * Stops all but one of a group of ScrollRects from coasting. Each Update call looks for a rect
 * that has just gained velocity and zeroes the velocity of every other rect in the group. A
 * per-rect IsMoving flag, kept between calls, tells a new movement apart from one already under
 * way. The class is not a MonoBehaviour, so its owner has to call Update, typically once per
 * frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace Common
{
    public class ScrollRectVelocityController
    {
        /// <summary>
        /// Holds one entry per rect, in the order the constructor received them. That order decides
        /// which rect wins when several start moving before the same Update call.
        /// </summary>
        private readonly List<ScrollState> scrollStates = new List<ScrollState>();

        public ScrollRectVelocityController(IEnumerable<ScrollRect> scrollRects)
        {
            scrollStates.AddRange(scrollRects.Select(s => new ScrollState(s)));
        }
        
        public ScrollRectVelocityController(params ScrollRect[] scrollRects)
            : this((IEnumerable<ScrollRect>)scrollRects)
        {
        }

        public void Update()
        {
            foreach (var state in scrollStates)
            {
                if (!state.HasVelocity)
                {
                    // Clearing the flag makes the next nonzero velocity on this rect count as a
                    // new movement, which then stops the others.
                    state.IsMoving = false;
                    continue;
                }

                // Only the change from still to moving stops the others. For example, if A is
                // already coasting and B is then flicked, B is flagged and A's velocity is zeroed.
                // The break leaves the remaining entries unchecked until the next call.
                if (!state.IsMoving)
                {
                    state.IsMoving = true;
                    StopOtherScrolls(state);
                    break;
                }
            }
        }

        private void StopOtherScrolls(ScrollState exclude)
        {
            foreach (var state in scrollStates)
            {
                if (state != exclude)
                {
                    state.Stop();
                }
            }
        }

        private class ScrollState
        {
            public bool IsMoving;
            public ScrollRect ScrollRect;
            /// <summary>
            /// This is an exact comparison, so a tiny nonzero component in either axis still counts
            /// as moving.
            /// </summary>
            public bool HasVelocity => ScrollRect.velocity != UnityEngine.Vector2.zero;

            public ScrollState(ScrollRect scrollRect)
            {
                ScrollRect = scrollRect;
            }

            public void Stop()
            {
                ScrollRect.velocity = UnityEngine.Vector2.zero;
                IsMoving = false;
            }
        }
    }
}
