/*
 * List item presenter for one sheet entry in the default-sheet dropdown. The caption comes from
 * the wrapper's Caption, and when a view is bound it is refreshed with the caption and the
 * selected and toggled flags.
 */
namespace info
{
    public class SheetSingleSelectablePresenter : ui6.ListItemPresenter6<DropdownItemSimple, IssueInfoData.DefaultSheetEdit.SheetWrapper>
    {
        public SheetSingleSelectablePresenter(DropdownItemSimple prefab, IssueInfoData.DefaultSheetEdit.SheetWrapper data, string orderInGroup) :
            base(prefab, data, orderInGroup)
        {
        }

        override protected string GetCaption()
        {
            return data.Caption;
        }

        override protected void RefreshView()
        {
            // No view may be bound yet; in that case the refresh is skipped.
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
