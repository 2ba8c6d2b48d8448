
/*
 * Adds an expanded or collapsed state to list fields; subclasses pass it to the view through
 * GetViewData.
 */
namespace ClashDetection.IssueAutomation.Simple
{
    public abstract class ExpandableFieldController : FieldController<info.IssueInfoData.ListInfo, info.ListEditableInfoView>
    {
        protected bool isExpanded = false;

        protected ExpandableFieldController(info.ListEditableInfoView view,
                                            IssueAutomationEditContext editContext) : base(view, editContext)
        {
        }

        protected void HandleExpandClick()
        {
            isExpanded = !isExpanded;
            RefreshView();
        }

        public override void RefreshView()
        {
            base.RefreshView();

            if (view != null)
            {
                // Reads the state back after each redraw, so isExpanded follows whatever the view
                // finally shows.
                isExpanded = view.IsExpanded;
            }
        }
    }
}
