// Written from its callers (InfoFieldEditorController): a field editor that is filled with the
// edit data of the field it opens for.
public interface IFieldEditor<in TEditData> : IFieldEditor
{
    void Refresh(TEditData data);
}
