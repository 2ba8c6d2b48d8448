// Written from its callers (InfoFieldEditorController, the GUIMarkerEdit*6 editors): a field editor
// that is filled with the edit data of the field it opens for (IRefreshableBy) and takes input
// while its dropdown is open (EditFieldController6 passes input2 straight to it).
namespace info;

public interface IFieldEditor<in TEditData> : IFieldEditor, IRefreshableBy<TEditData>, input2.IToggleConsumer
{
}
