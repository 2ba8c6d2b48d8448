/*
 * Canvas raycaster whose sort-order priority comes from the editable _priority field, which
 * defaults to 1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace uCP
{

    public class DropperGraphicRaycaster : GraphicRaycaster
    {

        public int _priority = 1;

        public override int sortOrderPriority
        {
            get
            {
                return _priority;
            }
        }

    }
}
