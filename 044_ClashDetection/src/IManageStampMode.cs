/*
 * Stamp-management mode consumed as an input2 IConsumer: it exposes delete and export toggle data
 * and the list view mode. It also handles category and stamp clicks together with the previously
 * selected element, reacts to selection changes and closes.
 */
using input2;
using ui6;

public interface IManageStampMode : IConsumer
{
    ToggleButtonData deleteBtnData { get; }
    ToggleButtonData exportBtnData { get; }
    ManageStampsUI.ViewMode ListElementsMode { get; }

    void Close();
    void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement);
    void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement);
    void HandleSelectionChanged(IStampListElement element);
}
