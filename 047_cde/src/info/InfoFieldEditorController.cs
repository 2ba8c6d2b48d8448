/*
 * Connects an IFieldEditor to the controller calls: OpenEdit sets the title, loads the data and
 * shows the editor, and Hide hides and clears it again. IsOpen records which of the two ran last.
 */
using UnityEngine;

namespace info
{
    public class InfoFieldEditorController<TEditData> : IFieldEditorController<TEditData>
    {
        private readonly IFieldEditor<TEditData> editor;

        public bool IsOpen { get; private set; }

        public InfoFieldEditorController(IFieldEditor<TEditData> editor)
        {
            this.editor = editor;
        }

        public virtual void OpenEdit(string title, TEditData data, RectTransform sourceTransform)
        {
            editor.Title = title;
            editor.Refresh(data);
            editor.ToggleVisible(true);
            IsOpen = true;
        }

        public virtual void Hide()
        {
            IsOpen = false;
            editor.ToggleVisible(false);
            editor.Clear();
        }
    }
}
