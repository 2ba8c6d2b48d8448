/*
 * Field editor controllers that pass an editor's own input handling through unchanged. The base
 * controller receives the editor, and the toggle and consumer interface calls go straight to that
 * same object. The dropdown variant also keeps the typed preview so it can rebuild its layout and
 * place it next to the edit button within a safe area.
 */
using input2;

namespace info
{
    public class EditFieldController6<TEditData> : InfoFieldEditorController<TEditData>, IToggleConsumer, IConsumer
    {
        private readonly IToggleConsumer consumer;
        
        public EditFieldController6(IFieldEditorConsumer<TEditData> editor) : base (editor)
        {
            // The editor is kept as IToggleConsumer so the explicit interface members can forward
            // to it without casts.
            consumer = editor;
        }

        bool IToggleConsumer.IsActive => consumer.IsActive;

        void IConsumer.Consume(IReusableData inputData)
        {
            consumer.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            consumer.Fill(log);
        }
    }
    
    public class EditDropdownFieldController6<TPreview, TEditData> : EditFieldController6<TEditData>, IEditDropdownFieldController6 where TPreview : class, IFieldEditorConsumer<TEditData>
    {
        protected readonly TPreview Preview;

        public EditDropdownFieldController6(TPreview preview) : base(preview)
        {
            Preview = preview;
        }

        public void CorrectLayout(UnityEngine.RectTransform editBtnTransform, UnityEngine.RectTransform safeArea)
        {
            LayoutDropdown(editBtnTransform, safeArea);
        }
    
        protected virtual DropdownHelper.PositioningSide LayoutDropdown(UnityEngine.RectTransform editBtnTransform, UnityEngine.RectTransform safeArea)
        {
            // The layout is rebuilt first so that positioning uses the preview's current size, not
            // a stale one.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(Preview.RectTransform);
            return DropdownOpener.UpdatePositionBySquareButton(Preview.RectTransform, editBtnTransform, safeArea);
        }
    }
}
