// Written from its callers: a row of the preset editor's property list.
global using IProp = Properties.IProp;

namespace Properties
{
    public partial interface IProp : ui6.IDrawableCustomHeight
    {
        bool ConsumeHover(UnityEngine.Vector2 mouse);
        bool ConsumeDragStart(UnityEngine.Vector2 mouse, UnityEngine.Vector2 delta);
        bool ConsumeDrag(UnityEngine.Vector2 mouse, UnityEngine.Vector2 delta);
        bool ConsumeDrop(UnityEngine.Vector2 mouse);
        void EndDrag();
        void GetActiveDropdownGesturesHandlers(System.Collections.Generic.List<UnityEngine.RectTransform> list);
    }
}
