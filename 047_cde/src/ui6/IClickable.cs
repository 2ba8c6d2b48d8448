/*
 * Two small interfaces, one raising OnClick and one OnDoubleClick, so a type can offer either or
 * both.
 */
using System;

namespace ui6
{
    public interface IClickable
    {
        event Action OnClick;
    }

    public interface IDoubleClickable
    {
        event Action OnDoubleClick;
    }
}
