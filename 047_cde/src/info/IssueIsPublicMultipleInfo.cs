/*
 * Multi-issue edit field for whether issues are public. The view shows Yes or No when every
 * selected issue agrees and flags the mixed case otherwise. The user's choice arrives through
 * SetIsPublic or the edit callback into changedValue, and InnerApply writes it to each issue. The
 * pending choice can be saved to and restored from a MultiEditIssuesOpenData container.
 */
namespace info
{
    using aux;
    using vim;

    public sealed class IssueIsPublicMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.BoolEdit, RefNullable<bool>>
    {
        public IssueIsPublicMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, exporter, Marker.Field.Visibility, Marker.OP.EditVisibility)
        {
        }

        public void SetIsPublic(RefNullable<bool> value) => HandleEditComplete(value);

        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.VISIBILITY;

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out RefNullable<bool> value, out bool isMultiple);
            // A null value (issues disagree, or nothing shared) shows as No, the same as false;
            // isMultiple is passed separately so the view can still mark the mixed state.
            string text = (value != null && value.Value) ? UserText.Yes : UserText.No;
            return new IssueInfoData.CommonInfo(GetBaseViewData(), text, isMultiple, false);
        }

        protected override IssueInfoData.BoolEdit GetEditData() => new IssueInfoData.BoolEdit()
        {
            refvalue = changedValue,
            OnReturn = HandleEditComplete,
            OnCancel = HandleEditCancel,
            canSelectNone = HasChanges
        };

        public override string GetFieldName() => UserText.Public;

        protected override bool IsSameFields(IssuesHolder issues, out RefNullable<bool> sameData)
        {
            sameData = null;
            // Compares IsPublic across all selected issues; only when they agree is the shared
            // bool wrapped, so a null sameData means the issues differ.
            bool isSame = ListUtil.IsSameFields(issues.list, s => MarkersHelperShared.IsPublic(s.data), (val1, val2) => val1 == val2, out bool value);
            if (isSame)
            {
                sameData = new RefNullable<bool>(value);
            }

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            // True when the pending visibility already matches this issue, meaning applying would
            // not change it.
            return changedValue.Value == MarkersHelperShared.IsPublic(issue.data);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null changedValue means nothing was chosen, so the issue's access is left as it
            // is.
            if (changedValue != null)
            {
                MarkersHelperShared.SetAccess(issue.data, changedValue.Value, applyImmediately);
            }
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.IsIssuePublic = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // The restored value replaces any pending choice, and RefreshData then rebuilds the
            // view from it.
            changedValue = dataContainer.IsIssuePublic;
            RefreshData();
        }
    }
}
