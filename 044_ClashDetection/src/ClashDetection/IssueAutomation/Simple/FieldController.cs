/*
 * Provides the shared controller logic that keeps one editable info view in step with a clash
 * test's issue automation data. RefreshData stores the test and the view-only mode and redraws.
 * RefreshView asks the subclass for view data and pushes it to the view. The edit handler placed
 * in the base data opens the subclass's editor. Subclass editors must call HandleEditViewClosed
 * when they finish, so that the open flag resets.
 */
using UnityEngine;

namespace ClashDetection.IssueAutomation.Simple
{
    public interface IFieldController
    {
        void RefreshData(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, bool isViewOnly);
        void RefreshView();
    }

    public abstract class FieldController<VIEW_DATA, VIEW> : IFieldController
        where VIEW : class, info.IRefreshableBy<VIEW_DATA>
    {
        protected VIEW view;
        protected IssueAutomationEditContext editContext;

        protected ClashDetection.TestPanel.ClashTestDataWrapper clashTest;

        protected bool isEditViewOpen = false;
        protected bool isViewOnly;

        public FieldController(VIEW view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            this.editContext = editContext;
            // This first redraw runs before RefreshData and before the subclass constructor body,
            // so clashTest is still null and isViewOnly is false.
            RefreshView();
        }

        public void RefreshData(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, bool isViewOnly)
        {
            this.clashTest = clashTest;
            this.isViewOnly = isViewOnly;
            RefreshView();
        }

        public virtual void RefreshView()
        {
            if (view != null)
            {
                VIEW_DATA viewData = GetViewData();
                view.Refresh(viewData);
            }
        }

        protected abstract VIEW_DATA GetViewData();

        protected info.IssueInfoData.BaseView GetBaseData(string warningCaption = null)
        {
            return new info.IssueInfoData.BaseView()
            {
                showSelectionBackground = false,
                EditHandler = View_OnEditClick,
                isEditable = !isViewOnly,
                isEditingNow = isEditViewOpen,
                warningCaption = warningCaption
            };
        }

        protected abstract bool TryOpenEditView(RectTransform sourceTransform);

        protected void HandleEditViewClosed()
        {
            if (isEditViewOpen)
            {
                isEditViewOpen = false;
                RefreshView();
            }
        }

        private void View_OnEditClick(RectTransform sourceTransform)
        {
            // A second click while an editor is open is ignored; if TryOpenEditView returns false,
            // the flag stays false and nothing is redrawn.
            if (!isEditViewOpen)
            {
                isEditViewOpen = TryOpenEditView(sourceTransform);
                if (isEditViewOpen)
                {
                    RefreshView();
                }
            }
        }
    }
}
