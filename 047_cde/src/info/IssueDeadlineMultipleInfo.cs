/*
 * Edits the deadline shared by a set of issues; the pending value is a RefNullable<DateTime> in
 * changedValue. BuildViewData and GetEditData both ask GetCurrentValue for the common deadline, so
 * the editor opens on that date, or on NONE_DEADLINE when the issues differ. InnerApply writes a
 * non-null pending value to each issue, and the container methods carry it in
 * MultiEditIssuesOpenData.
 */
using System;
using vim;

namespace info
{
    public sealed class IssueDeadlineMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.DateEdit, RefNullable<DateTime>>
    {
        public IssueDeadlineMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter) : base(issues, exporter, Marker.Field.Deadline, Marker.OP.EditDeadline)
        {
        }

        public void SetDeadline(RefNullable<DateTime> data)
        {
            HandleEditComplete(data);
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.DEADLINE;
        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out RefNullable<DateTime> deadline, out bool isMultiple);

            string text = string.Empty;
            IssueInfoData.ViewMode mode;

            // Differing deadlines and a missing common value both show as MULTIPLE with empty
            // text.
            if (isMultiple || deadline == null)
            {
                mode = IssueInfoData.ViewMode.MULTIPLE;
            }
            else
            {
                mode = IssueInfoData.ViewMode.NORMAL;
                text = MarkersHelperShared.GetDeadlineString(deadline.Value);
            }

            return new IssueInfoData.CommonInfo(GetBaseViewData(), text, mode, isInherited);
        }

        protected override IssueInfoData.DateEdit GetEditData()
        {
            GetCurrentValue(out RefNullable<DateTime> deadline, out bool isMultiple);
            // A common deadline is converted with DeadlineLocal before it reaches the editor, and
            // canSelectNone follows HasChanges.
            return new IssueInfoData.DateEdit()
            {
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel,
                date = (isMultiple || deadline == null) ? MarkersHelperShared.NONE_DEADLINE : MarkersHelperShared.DeadlineLocal(deadline.Value),
                canSelectNone = HasChanges,
            };
        }

        public override string GetFieldName()
        {
            return aux.UserText.Deadline;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
                MarkersHelperShared.ChangeDeadline(issue.data, changedValue.Value, applyImmediately);
        }

        /// <summary>
        /// Two deadlines count as the same when they differ by less than a whole day in either
        /// direction, because TimeSpan.Days truncates toward zero. For example, 10:00 and 09:00 the
        /// next day differ by 23 hours, Days is 0, and they match. The shared value comes back from
        /// ListUtil.
        /// </summary>
        protected override bool IsSameFields(IssuesHolder issues, out RefNullable<DateTime> sameData)
        {
            sameData = null;

            bool isSame = aux.ListUtil.IsSameFields(
                issues.list,
                s => s.data.Deadline,
                (val1, val2) => (val1 - val2).Days == 0,
                out DateTime assigned);

            if (isSame)
                sameData = new RefNullable<DateTime>(assigned);

            return isSame;
        }

        /// <summary>
        /// Uses exact DateTime equality here, not the one-day tolerance of IsSameFields.
        /// </summary>
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return (changedValue.Value == issue.data.Deadline);
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.DeadlineInfo = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.DeadlineInfo;
            RefreshData();
        }
    }
}
