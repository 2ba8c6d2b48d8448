/*
 * Drives the stamp color row of a multi-issue editor. IsSameFields finds whether every selected
 * issue has the same stamp color and wraps it for GetCurrentValue; the view receives the value
 * together with a multiple flag. SetColor, the color editor and saved containers all set
 * changedValue, and InnerApply writes it to each issue unless it is null.
 */
using aux;
using vim;

namespace info
{
    /// <summary>
    /// Specific multiple issue Info field that displays stamp color
    /// Also has ability to change it via editor.
    /// Summary:
    /// - Has two states: Normal (has editor state),  Multiple (has editor state)
    /// </summary>
    public sealed class StampInstanceColorMultipleEditableInfo : MultiStampEditInfoField<IssueInfoData.ColorInfo, IssueInfoData.ColorEdit, RefNullable<ColorTypeEnum>>
    {
        /// <param name="stampIssues">Issues to fetch data from and display data for</param>
        /// <param name="allIssues">Issues used to collect had fields</param>
        /// <param name="exporter">Exports warnings if this field is inherited</param>
        public StampInstanceColorMultipleEditableInfo(IssuesHolder stampIssues, IssuesHolder allIssues, IIssueWarningsExporter exporter) 
            : base(stampIssues, allIssues, exporter, Marker.Field.StampColor, Marker.OP.ChangeStampColor)
        {
        }
        
        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.СOLOR;

        public void SetColor(RefNullable<ColorTypeEnum> color)
        {
            HandleEditComplete(color);
        }

        #region View data

        protected override IssueInfoData.ColorInfo BuildViewData()
        {
            GetCurrentValue(out var value, out var isMultiple);
            return new IssueInfoData.ColorInfo
            {
                valueEnum = value,
                isInherited = isInherited,
                IsMultiple = isMultiple,
                baseData = GetBaseViewData()
            };
        }
        
        /// <summary>
        /// canSelectNone follows HasChanges, and the editor opens on the pending color.
        /// </summary>
        protected override IssueInfoData.ColorEdit GetEditData() {
            return new IssueInfoData.ColorEdit
            {
                canSelectNone = HasChanges,
                toSelect = changedValue,

                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel
            };
        }
        #endregion
        
        #region External events

        public override string GetFieldName()
        {
            return UserText.Color;
        }
        #endregion
        
        protected override bool IsSameFields(IssuesHolder issues, out RefNullable<ColorTypeEnum> sameData)
        {
            // Assigned null up front because out parameters must be set on every path; it stays
            // null when colors differ, and a shared color is wrapped in a RefNullable.
            sameData = null;
            bool areSame = ListUtil.IsSameFields(
                issues.list,
                s => StampsHelperShared.GetStampEnumColor(s.data),
                (val1, val2) => val1 == val2,
                out ColorTypeEnum data);

            if (areSame)
            {
                sameData = new RefNullable<ColorTypeEnum>(data);
            }
            return areSame;
        }
        
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue) {
            // Compares the pending wrapped color with the issue's current stamp color.
            return changedValue.Value == StampsHelperShared.GetStampEnumColor(issue.data);
        }
        
        protected override void InnerApply(MarkerComponent issue) {
            // A null pending value writes nothing to the issue.
            if (changedValue != null) {
                MarkersHelperShared.ChangeStampColor(issue.data, changedValue.Value, applyImmediately);
            }
        }
        
        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.StampColor = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.StampColor;
            RefreshData();
        }
    }
}
