// Written from its callers: an element that can be selected (SelectableBehaviour).
using System;

namespace ui7
{
    public interface ISelectableBehaviour
    {
        bool IsSelected { get; }
        event Action<ISelectableBehaviour, bool> SelectedChanged;
        void SetSelected(bool state, bool silent = false);
        /// <summary>Asked whether hovering may move the selection (a group holds it back right after keyboard moves).</summary>
        event Func<bool> ShouldRedirectHoveredToSelectedChecker;
    }
}
