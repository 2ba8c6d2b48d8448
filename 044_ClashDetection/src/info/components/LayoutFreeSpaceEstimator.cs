using UnityEngine;

namespace info.components {
    /// <summary>
    /// Base class for components that report how much of a row's width its content can use.
    /// </summary>
    public abstract class LayoutFreeSpaceEstimator : MonoBehaviour {
        /// <param name="totalAvailableWidth">Already accounting parent canvas scale.</param>
        /// <returns>Size of space that a content can use and still fit into layout.</returns>
        public abstract Vector2 GetEstimateFreeSpace(float totalAvailableWidth);
    }
}
