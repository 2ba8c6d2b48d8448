/*
 * Base for fields that edit one value across several issues, built on MultiEditInfoField. It
 * refreshes on issue-list updates and on field-change notifications. An access checker decides per
 * issue whether a pending change may be applied, and the same checker drives a warning that counts
 * the issues that cannot be edited. Subclasses hold the pending value, compare it with existing
 * values, write it in InnerApply, and save or restore it through the open-data container.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace info
{
    public abstract class MultiIssueEditInfoField<TData, TEditData, TEditResult> : MultiEditInfoField<TData, TEditData, TEditResult>,
        IRespondToIssueFieldChange, IMultiInfoField, IMultiEditIssueOpenDataHandler
    {
        protected IssuesHolder issues;
        protected bool isInherited;
        protected bool applyImmediately;
        private readonly IIssueWarningsExporter exporter;
        private readonly Marker.Field field;
        private readonly IIssueFieldAccessChecker accessChecker;

        public abstract bool HasChanges { get; }

        /// <summary>
        /// This default path builds an access checker over the held issues for the operation. The
        /// other constructor lets a subclass supply its own checker.
        /// </summary>
        protected MultiIssueEditInfoField(IssuesHolder issues, IIssueWarningsExporter exporter, Marker.Field field, Marker.OP operation)
            : this(issues, exporter, field, new IssueMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled, operation))
        {
            this.field = field;
        }

        protected MultiIssueEditInfoField(IssuesHolder issues, IIssueWarningsExporter exporter, Marker.Field field, IIssueFieldAccessChecker accessChecker)
        {
            this.accessChecker = accessChecker;
            this.issues = issues;
            this.exporter = exporter;
            this.field = field;
            issues.OnListUpdated += Issues_OnListUpdated;
            // Init runs last, after every field is assigned.
            Init();
        }

        private void Issues_OnListUpdated()
        {
            RefreshData();
        }

        public override bool HasData => issues.list.Count != 0;

        void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
        {
            // Assigned is always added to the watched fields, so an assignee change refreshes
            // every such field.
            if (MarkersHelperShared.IssuesHaveChange(issues.list, field | Marker.Field.Assigned, changes))
            {
                RefreshData();
            }
        }

        protected override bool ShowSelectionBackground()
        {
            return HasChanges;
        }

        public virtual bool IssueHasField(MarkerComponent issue)
        {
            return true;
        }

        public void ApplyTo(MarkerComponent issue)
        {
            // Issues that fail CanApplyChangesTo are skipped without notice.
            if (CanApplyChangesTo(issue))
            {
                InnerApply(issue);
            }
        }

        protected override bool HasChangeAccess()
        {
            return accessChecker.HasAccess();
        }

        public virtual bool CanApplyChangesTo(MarkerComponent issue)
        {
            return accessChecker.HasAccess(issue) || (HasChanges && ChangedValueIsSameAsOld(issue));
        }

        /// <summary>
        /// The warning uses the plain access test rather than CanApplyChangesTo, so issues whose
        /// value already matches still count as non-editable. Subclasses can change which list is
        /// checked.
        /// </summary>
        protected override WarningButtonClickDelegate CheckForWarnings()
        {
            if (!HasChanges)
            {
                return null;
            }

            return MarkersHelperShared.TryCreateWarningClickDelegate(GetIssuesToCheckForWarnings(), exporter, accessChecker.HasAccess, FormWarningMessageForNonEditableIssues);
        }

        protected virtual List<MarkerComponent> GetIssuesToCheckForWarnings()
        {
            return issues.list;
        }

        /// <summary>
        /// The default message reports only how many issues are non-editable out of the total;
        /// subclasses can override it to give reasons.
        /// </summary>
        protected virtual string FormWarningMessageForNonEditableIssues(List<MarkerComponent> nonEditableIssues, List<MarkerComponent> totalIssues)
        {
            return FormWarningMessageForNonEditableIssues(nonEditableIssues.Count, totalIssues.Count);
        }

        protected string FormWarningMessageForNonEditableIssues(int nonEditableIssuesCount, int totalIssuesCount)
        {
            return MarkersHelperShared.FormWarningMessageForNonEditableIssues(nonEditableIssuesCount, totalIssuesCount);
        }

        public abstract void ClearChanges();

        protected abstract bool ChangedValueIsSameAsOld(MarkerComponent issue);
        protected abstract void InnerApply(MarkerComponent issue);
        public abstract void SaveDataToContainer(MultiEditIssuesOpenData dataContainer);
        public abstract void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer);
    }
}
