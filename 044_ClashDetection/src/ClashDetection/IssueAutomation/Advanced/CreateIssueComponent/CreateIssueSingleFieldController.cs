/*
 * Base for fields holding one value of a reference type, read from the action data and flagged as
 * inherited when the action does not set this class's Field. Confirmed edits are passed up through
 * OnChangeValueRequested, and the owner writes them.
 */
using System;
using Evvirel.Clashes;
using info;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public abstract class CreateIssueSingleFieldController<DATA, VIEW_DATA, VIEW> : CreateIssueFieldController<VIEW_DATA, VIEW> where DATA : class
                                                                                where VIEW : class, IInfoFieldView<VIEW_DATA>
    {
        protected DATA value { get; private set; }
        private bool isInheritedValue;
        
        protected abstract SClashesTestIssueAutomation.Field Field { get; }
        
        protected abstract DATA GetValueFromData(SAdvancedAutomationActionCreateIssue data);

        public override void RefreshData(SAdvancedAutomationActionCreateIssue data, bool isViewOnly)
        {
            base.RefreshData(data, isViewOnly);
            
            value = GetValueFromData(data);
            isInheritedValue = data is null || !data.IsExist(Field);

            RefreshView();
        }

        public override void Clear()
        {
            value = null;
            isInheritedValue = false;
            RefreshView();
        }

        /// <summary>
        /// A value counts as inherited only when it is non-null and the action does not set Field
        /// itself; CheckCanSelectNone covers the opposite case of an explicitly set value. For
        /// example, value "x" with Field unset gives inherited true and none not selectable.
        /// </summary>
        protected bool CheckIsInherited()
        {
            return value != null && isInheritedValue;
        }
        
        protected virtual bool CheckCanSelectNone()
        {
            return value != null && !isInheritedValue;
        }

        public event Action<DATA> OnChangeValueRequested;
        protected void ApplyEditResult(DATA newValue)
        {
            OnChangeValueRequested?.Invoke(newValue);
        }
    }
}
