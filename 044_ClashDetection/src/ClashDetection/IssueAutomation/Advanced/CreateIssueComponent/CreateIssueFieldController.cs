/*
 * Base for one field of the create-issue editor. It keeps the field's sub-view, the edit context
 * and the view-only and edit-open flags, and builds the shared part of every view data item.
 * Subclasses supply GetViewData, TryOpenEditView and Clear. A click on the view's edit control
 * calls TryOpenEditView, and the subclass must call HandleEditViewClosed when its editor finishes
 * so the field stops showing as being edited.
 */
using Localization;
using Evvirel.Clashes;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public abstract class CreateIssueFieldController<VIEW_DATA, VIEW> where VIEW : class, IInfoFieldView<VIEW_DATA>
    {
        protected VIEW view;
        protected IssueAutomationEditContext editContext;
        protected bool isViewOnly { get; private set; }
        protected bool isEditViewOpen { get; private set; }

        public void SetView(VIEW view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            this.editContext = editContext;
            RefreshView();
        }

        public virtual void ReleaseView()
        {
            view?.Clear();
            view = null;
            editContext = null;
        }
        
        public virtual void RefreshView()
        {
            if (view != null)
            {
                VIEW_DATA data = GetViewData();
                view.Refresh(data);
            }
        }

        public virtual void RefreshData(SAdvancedAutomationActionCreateIssue data, bool isViewOnly)
        {
            this.isViewOnly = isViewOnly;
        }
        
        /// <summary>
        /// The edit handler is always View_OnEditClick; isEditable follows view-only mode, and
        /// isEditingNow follows the open-editor flag.
        /// </summary>
        protected IssueInfoData.BaseView GetBaseData(string warningCaption = null)
        {
            return new IssueInfoData.BaseView()
            {
                showSelectionBackground = false,
                EditHandler = View_OnEditClick,
                isEditable = !isViewOnly,
                isEditingNow = isEditViewOpen,
                warningCaption = warningCaption
            };
        }

        public abstract void Clear();

        protected void HandleEditViewClosed()
        {
            if (isEditViewOpen)
            {
                isEditViewOpen = false;
                RefreshView();
            }
        }
        
        protected abstract bool TryOpenEditView(RectTransform sourceTransform);
        
        /// <summary>
        /// Clicks are ignored while an editor is open; the view is redrawn only when
        /// TryOpenEditView reports that it opened, so isEditingNow becomes true.
        /// </summary>
        private void View_OnEditClick(RectTransform sourceTransform)
        {
            if (!isEditViewOpen)
            {
                isEditViewOpen = TryOpenEditView(sourceTransform);
                if (isEditViewOpen)
                {
                    RefreshView();
                }
            }
        }
        
        public abstract VIEW_DATA GetViewData();
    }
}
