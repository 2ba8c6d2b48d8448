/*
 * Marker whose ignore flag drops an element from content-size sums.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    public sealed class ui3ElementLayout : AreaController
    {
        [SerializeField] 
        public bool ignore;
    }
}
