/*
 * Adapts an input field's copy/paste menu context to a text context menu view. Activate opens the
 * view with only the actions that apply. When there is neither text nor anything to paste, it
 * marks itself done at once. Each action, and cancel, sets IsDone. TextContextMenuTrigger then
 * calls Release, which hides the view and runs the field's done callback.
 */
using UnityEngine.UI;

public sealed class TextContextMenuInputContext : ITextContextMenuContext
{
    public bool IsDone { get; private set; }

    private InputField.CopyPasteMenuContext uiContext;
    private ITextContextMenuView view;

    public TextContextMenuInputContext(InputField.CopyPasteMenuContext uiContext)
    {
        this.uiContext = uiContext;
    }

    public void Activate(ITextContextMenuView view)
    {
        this.view = view;
        bool has_text = uiContext.isExistText;
        // Paste is offered when the clipboard has text and the field is editable. It is also
        // offered whenever extended paste is available, even if the field is read-only.
        bool can_paste =
            (ClipboardHelper.HasTextToPaste && !uiContext.isReadOnly) || uiContext.isExtendedPasteAvailable;
        if (has_text || can_paste)
        {
            // Copy entries get a null action when there is no text, and paste gets null when
            // nothing can be pasted.
            var data = new ITextContextMenuView.OpenData
            {
                layoutData = new ITextContextMenuView.UI5LayoutData
                {
                    layoutAnchor = uiContext.layoutAnchor,
                    safeClickArea = uiContext.safeClickArea
                },
                cancelAction = OnCanceled,
                copyAction = has_text ? OnCopyClicked : null,
                copyAllAction = has_text ? OnCopyAllClicked : null,
                pasteAction = can_paste ? OnPasteClicked : null
            };
            view.Open(data);
            return;
        }

        IsDone = true;
    }

    public void Release()
    {
        view?.Hide();
        view = null;
        // Both references are cleared, so a second Release neither hides the view nor runs the
        // callback again.
        uiContext?.onDoneCallback?.Invoke();
        uiContext = null;
    }

    private void OnCopyClicked()
    {
        uiContext.copyAction?.Invoke();
        IsDone = true;
    }

    private void OnCopyAllClicked()
    {
        uiContext.copyAllAction?.Invoke();
        IsDone = true;
    }

    private void OnPasteClicked()
    {
        uiContext.pasteAction?.Invoke();
        IsDone = true;
    }

    private void OnCanceled()
    {
        IsDone = true;
    }
}
