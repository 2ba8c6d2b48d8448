using UnityEngine;

namespace SSet
{
    /// <summary>
    /// Class to wotch scroll modifications
    /// </summary>
    public class ScrollPositionWatcher
    {
        /// <summary>
        /// Returns true once per real move of at least delta since the last reported position.
        /// Smaller steps add up until they reach delta. The first call counts from 0.
        /// </summary>
        System.Func<float> getPosition;
        float delta;
        
        float lastPosition;

        /// <param name="getPosFunc">Function that should return scroll value</param>
        /// <param name="delta">delta value for changes</param>
        public ScrollPositionWatcher(System.Func<float> getPosFunc, float delta = 0.0001f)
        {
            this.getPosition = getPosFunc;
            this.delta = delta;

            lastPosition = 0;
        }

        /// <summary>
        /// Detect scroll changes by comparing last modifications and delta value
        /// </summary>
        /// <returns></returns>
        public bool IsChanged()
        {
            var currentPosition = getPosition.Invoke();
            bool changed = Mathf.Abs(currentPosition - lastPosition) >= delta;

            if (changed)
            {
                lastPosition = currentPosition;
            }

            return changed;
        }
    }
}
