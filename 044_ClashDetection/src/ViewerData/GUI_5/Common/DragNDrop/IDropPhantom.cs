/*
 * Drop indicator that can be hidden or shown above or below a target's screen rectangle.
 */
using UnityEngine;

namespace ViewerData.GUI_5.Common.DragNDrop
{
    public interface IDropPhantom
    {
        void Hide();
        void TryShow(Rect targetItemScreenRect, bool isPreferBelow);
    }
}
