// Written from its caller (SearchSetRowPresenter, a row that takes part in list drags): a row asked
// whether it takes the start of a drag, the drag itself and the drop at a pointer position.
using UnityEngine;

namespace Properties
{
    public interface IGestureDragHandler
    {
        bool ConsumeDragStart(Vector2 mousePos, Vector2 delta);
        bool ConsumeDrag(Vector2 mouse, Vector2 delta);
        bool ConsumeDrop(Vector2 mouse);
    }
}
