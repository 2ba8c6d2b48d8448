// Written from its callers: an input field's text context menu session.
using UnityEngine.UI;

    public interface ITextContextMenuContext
    {
        void Release();
        void Activate(ITextContextMenuView view);
        bool IsDone { get; }
    }
