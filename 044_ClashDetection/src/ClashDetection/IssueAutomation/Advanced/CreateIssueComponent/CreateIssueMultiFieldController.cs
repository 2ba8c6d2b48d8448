/*
 * Base for fields whose value is a list of strings, split into a main list and an inherited list
 * read from the action data. It also tracks whether the list view is expanded and raises
 * OnExpandedChanged so an owner can recompute layout height.
 */
using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using info;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public abstract class CreateIssueMultiFieldController : CreateIssueFieldController<IssueInfoData.ListInfo, ListEditableInfoView>
    {
        protected List<string> mainList { get; private set; }
        protected List<string> inheritedList { get; private set; }
        protected bool isExpanded;
        
        protected abstract void GetValueFromData(SAdvancedAutomationActionCreateIssue data, out List<string> mainList, out List<string> inheritedList);
        
        public event Action<List<string>> OnChangeValueRequested;
        
        public override void RefreshData(SAdvancedAutomationActionCreateIssue data, bool isViewOnly)
        {
            base.RefreshData(data, isViewOnly);

            GetValueFromData(data, out List<string> mainList, out List<string> inheritedList);
            this.mainList = mainList;
            this.inheritedList = inheritedList;

            RefreshView();
        }

        public override void Clear()
        {
            mainList = null;
            inheritedList = null;
            isExpanded = false;
            RefreshView();
        }
        
        /// <summary>
        /// Clearing to none is offered only when the main list has at least one entry; inherited
        /// entries alone do not count.
        /// </summary>
        protected bool CheckCanSelectNone()
        {
            return mainList != null && mainList.Count > 0;
        }
        
        protected virtual void ApplyEditResult(List<string> newValue)
        {
            OnChangeValueRequested?.Invoke(newValue);
        }
        
        public event Action OnExpandedChanged;
        protected void HandleExpandClick()
        {
            isExpanded = !isExpanded;
            RefreshView();
            OnExpandedChanged?.Invoke();
        }
        
        /// <summary>
        /// After redrawing, the expanded flag is taken back from the view; if the two differ, the
        /// view's state wins and the change is reported as it would be after a click.
        /// </summary>
        public override void RefreshView()
        {
            base.RefreshView();

            if (view != null && isExpanded != view.IsExpanded)
            {
                isExpanded = view.IsExpanded;
                OnExpandedChanged?.Invoke();
            }
        }
    }
}
