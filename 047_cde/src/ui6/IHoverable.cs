/*
 * Declares events raised when hovering over an element begins and ends.
 */
using System;
using UnityEngine.EventSystems;

namespace ui6
{
    public interface IHoverable
    {
        event Action OnBeginHover;
        event Action OnEndHover;
    }

    /// <summary>
    /// Adds Unity pointer enter, exit and move callbacks plus Reset and Update.
    /// </summary>
    public interface IHoverableStrategy : IHoverable, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        void Reset();
        void Update();
    }

}
