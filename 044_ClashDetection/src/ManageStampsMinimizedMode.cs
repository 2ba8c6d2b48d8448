/*
 * Fills the stamp-management mode slot with a mode that does nothing: no toolbar buttons, the
 * regular list layout, and no reaction to clicks, selection changes or input.
 */
using ui6;
using ui5;
using info;
using input2;
using vim;

public class ManageStampsMinimizedMode : IManageStampMode, input2.IConsumer
{
	/// <summary>
	/// Returns the type's default value on every read, so this mode builds no delete or export
	/// button state.
	/// </summary>
	public ToggleButtonData deleteBtnData => default(ToggleButtonData);
	public ToggleButtonData exportBtnData => default(ToggleButtonData);

	public ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.REGULAR;

	public void Close() { }

	public void HandleSelectionChanged(IStampListElement element) { }

	public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement) { }

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement) { }

    public void Consume(IReusableData inputData) { }

    public void Fill(Input2Log log) { }
}
