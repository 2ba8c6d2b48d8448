/*
 * Multi-edit base for fields that exist only on stamp issues. It edits the stamp subset but checks
 * access and warnings against all selected issues, using a stamp-aware checker for the stamp
 * operation. Its warning text separates issues that lack the field from stamps that lack the
 * operation.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using vim;

namespace info
{
    public abstract class MultiStampEditInfoField<TData, TEditData, TEditResult> : MultiIssueNullableEditInfoField<TData, TEditData, TEditResult> where TEditResult : class
    {
        private readonly Marker.OP stampOperation;
        private readonly IssuesHolder allIssues;

        public MultiStampEditInfoField(IssuesHolder stampIssues, IssuesHolder allIssues, IIssueWarningsExporter exporter,
            Marker.Field stampField, Marker.OP stampOperation) : base(stampIssues, exporter, stampField,
            new StampInstanceMultipleInfoAccessChecker(stampOperation, allIssues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled))
        {
            this.allIssues = allIssues;
            this.stampOperation = stampOperation;
        }

        protected override List<MarkerComponent> GetIssuesToCheckForWarnings()
        {
            return allIssues.list;
        }

        /// <summary>
        /// Only issues whose data is a stamp carry this field.
        /// </summary>
        public override bool IssueHasField(MarkerComponent issue)
        {
            return StampsHelperShared.IsStamp(issue.data);
        }

        protected override string FormWarningMessageForNonEditableIssues(List<MarkerComponent> nonEditableIssues, List<MarkerComponent> totalIssues)
        {
            // Splits the non-editable issues into those that are not stamps and stamps on which
            // the operation is not enabled.
            var stampsWithoutFieldSet = nonEditableIssues.Where(i => !IssueHasField(i)).ToHashSet();
            var stampsWithoutOperation = nonEditableIssues.Where(i => IssueHasField(i) && !vim.Marker.api.IsEnable(i.data, stampOperation)).ToList();
            // When both groups are present, the combined message is used. When only the field is
            // missing, the field message is used; for example, 2 non-stamps among 5 issues. When
            // only rights are missing, the base count message is used.
            if (stampsWithoutFieldSet.Count > 0 && stampsWithoutOperation.Count > 0)
            {
                return StringExtensions.FormatString(UserText.GetLocalizedStringByPlatform("IssueTracker.MultiEdit.NotEnoughRightsAndNotSuchFieldWarningFormat",
                        "IssueTracker.MultiEdit.NotEnoughRightsAndNotSuchFieldWarningFormat.NoExport"),
                    stampsWithoutFieldSet.Count,
                    stampsWithoutOperation.Count,
                    totalIssues.Count);
            }
            if (stampsWithoutFieldSet.Count > 0 && stampsWithoutOperation.Count == 0)
            {
                return StringExtensions.FormatString(UserText.GetLocalizedStringByPlatform("IssueTracker.MultiEdit.NotSuchFieldWarningFormat",
                        "IssueTracker.MultiEdit.NotSuchFieldWarningFormat.NoExport"),
                    stampsWithoutFieldSet.Count, totalIssues.Count);
            }
            return base.FormWarningMessageForNonEditableIssues(nonEditableIssues, totalIssues);
        }
    }
}
