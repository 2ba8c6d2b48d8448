// Written from its callers (InfoFieldEditorController, IFieldEditorConsumer): a field editor that is
// filled with the edit data of the field it opens for.
namespace info
{
    public interface IFieldEditor<in TEditData> : IFieldEditor
    {
        void Refresh(TEditData data);
    }
}
