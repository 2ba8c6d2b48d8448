// Written from its callers: a list item presenter that also reports hover (ListItemPresenter6).
using System;

namespace ui6
{
    public interface IListItemPresenter6<DATA> : IListItemPresenter<DATA>
    {
        event Action OnBeginHover;
        event Action OnEndHover;
    }
}

namespace ui6
{
    // Written from its callers: a list item presenter with its data (ListItemPresenter).
    public interface IListItemPresenter<DATA> : IListItemPresenter
    {
        DATA data { get; }
    }
}
