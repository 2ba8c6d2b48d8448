/*
 * Multi-issue edit field for priority. When every selected issue has the same priority, that
 * priority is shown; otherwise the view is marked multiple. A choice made through SetPriority or
 * the edit dialog is held in changedValue, and InnerApply writes it to each issue. The pending
 * choice can be stored in and restored from a MultiEditIssuesOpenData container.
 */
namespace info
{
    using aux;
    using vim;

    public sealed class IssuePriorityMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.Priority, IssueInfoData.PriorityEdit, RefNullable<Marker.PriorityEnum>>
    {
        public IssuePriorityMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, exporter, Marker.Field.Priority, Marker.OP.EditPriority)
        {
        }

        public void SetPriority(RefNullable<Marker.PriorityEnum> priority) => HandleEditComplete(priority);

        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.PRIORITY;

        protected override IssueInfoData.Priority BuildViewData()
        {
            GetCurrentValue(out RefNullable<Marker.PriorityEnum> value, out bool multiple);
            // value is null when the issues' priorities differ, so the view relies on IsMultiple,
            // not the enum, to show the mixed case.
            return new IssueInfoData.Priority()
            {
                priorityEnum = value,
                isInherited = isInherited,
                IsMultiple = multiple,
                baseData = GetBaseViewData()
            };
        }

        /// <summary>
        /// toSelect preselects the pending priority; canSelectNone lets the user drop it only when
        /// a change is pending.
        /// </summary>
        protected override IssueInfoData.PriorityEdit GetEditData() => new IssueInfoData.PriorityEdit()
        {
            canSelectNone = HasChanges,
            toSelect = changedValue,
            OnReturn = HandleEditComplete,
            OnCancel = HandleEditCancel
        };

        public override string GetFieldName() => UserText.Priority;

        protected override bool IsSameFields(IssuesHolder issues, out RefNullable<Marker.PriorityEnum> sameData)
        {
            sameData = null;
            // Reads Priority from each selected issue; the enum is wrapped only when all match, so
            // a null sameData stands for differing priorities.
            bool isSame = ListUtil.IsSameFields(issues.list, s => s.data.Priority, (val1, val2) => val1 == val2, out Marker.PriorityEnum value);
            if (isSame)
            {
                sameData = new RefNullable<Marker.PriorityEnum>(value);
            }
            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            // Compares the pending priority with the issue's current one; true means applying
            // leaves this issue unchanged.
            return changedValue.Value == issue.data.Priority;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Null means no priority was picked, so the issue keeps its own.
            if (changedValue != null)
            {
                MarkersHelperShared.ChangePriority(issue.data, changedValue.Value, applyImmediately);
            }
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.IssuePriority = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // The restored value overwrites changedValue before RefreshData rebuilds the view.
            changedValue = dataContainer.IssuePriority;
            RefreshData();
        }
    }
}
