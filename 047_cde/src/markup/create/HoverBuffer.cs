/*
 * Throttles a cursor test so Hover calls it at most once per 0.2 seconds of accumulated frame time
 * and returns the cached result in between. Press always re-runs the test and refreshes the cache.
 */
using System;
using UnityEngine;

namespace markup.create
{
    public class HoverBuffer
    {
        bool lastCursor = false;
        Func<Vector2, bool> updateCursor;

        float time2UpdateCursor = 0.2f;
        float timeLeft2UpdateCursor = 0.2f;

        public HoverBuffer(Func<Vector2, bool> updateCursor)
        {
            this.updateCursor = updateCursor;
        }

        /// <summary>
        /// Counts down by Time.deltaTime; calls made before 0.2 s have passed return the initial
        /// false, unless Press has already set a value.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            timeLeft2UpdateCursor -= Time.deltaTime;
            if (timeLeft2UpdateCursor <= 0)
            {
                lastCursor = updateCursor(mouse);
                timeLeft2UpdateCursor = time2UpdateCursor;
            }

            return lastCursor;
        }

        public bool Press(Vector2 mouse)
        {
            lastCursor = updateCursor(mouse);
            return lastCursor;
        }
    }
}
