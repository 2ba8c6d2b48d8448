/*
 * Specializes the multi-issue edit base for reference-typed results, where null means no pending
 * change. SaveChanges stores the edit result, HasChanges and the selection background follow it,
 * and ClearChanges resets it. GetCurrentValue works out the value to display.
 */
using vim;

namespace info
{
    public abstract class MultiIssueNullableEditInfoField<TData, TEditData, TEditResult> : MultiIssueEditInfoField<TData, TEditData, TEditResult> where TEditResult : class
    {
        protected TEditResult changedValue;

        protected MultiIssueNullableEditInfoField(IssuesHolder issues, IIssueWarningsExporter exporter,
            Marker.Field field, Marker.OP operation)
            : this(issues, exporter, field, new IssueMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled, operation))
        {

        }

        protected MultiIssueNullableEditInfoField(IssuesHolder issues, IIssueWarningsExporter exporter,
            Marker.Field field, IIssueFieldAccessChecker accessChecker) : base(issues, exporter, field, accessChecker)
        {
        }

        public override bool HasChanges => changedValue != null;

        protected override bool ShowSelectionBackground()
        {
            return HasChanges;
        }

        public override void ClearChanges()
        {
            changedValue = default;
        }

        /// <summary>
        /// A pending change is shown first; without one, IsSameFields decides whether all issues
        /// share a value. An empty list or differing values give IsMultiple true and a default
        /// value; for example, two issues with different values yield null and true.
        /// </summary>
        protected void GetCurrentValue(out TEditResult totalValue, out bool IsMultiple)
        {
            totalValue = default;
            if (issues.list.Count == 0)
            {
                IsMultiple = true;
            }
            else
            {
                bool isSame = true;
                if (changedValue != null)
                {
                    totalValue = changedValue;
                }
                else
                {
                    isSame = IsSameFields(issues, out totalValue);
                }

                IsMultiple = !isSame;
            }

            if (IsMultiple)
            {
                totalValue = default;
            }
        }

        protected override void SaveChanges(TEditResult editedData)
        {
            changedValue = editedData;
        }

        protected abstract bool IsSameFields(IssuesHolder issues, out TEditResult sameData);
    }
}
