/*
 * Drives the stamp abbreviation row of a multi-issue editor. The base class compares abbreviations
 * across the selection through IsSameFields and hands the result to GetCurrentValue; the view
 * shows the value when it is shared and a multiple state otherwise. Picks from the stamp editor,
 * SetAbrFromStampTemplate and saved containers all set changedValue, either through
 * HandleEditComplete or by direct assignment. InnerApply then writes it to each issue, under the
 * ABBREVIATION apply order.
 */
using System.Collections.Generic;
using aux;
using vim;

namespace info
{
    /// <summary>
    /// Specific multiple issue Info field that displays stamp abbreviation
    /// Also has ability to change abbreviation via editor.
    /// Summary:
    /// - Has two states: Normal (has editor state),  Multiple (has editor state)
    /// </summary>
    public sealed class StampInstanceAbrMultipleEditableInfo 
        : MultiStampEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectStampEdit, string>
    {
        /// <param name="stampIssues">Issues to fetch data from and display data for</param>
        /// <param name="allIssues">Issues used to collect had fields</param>
        /// <param name="exporter">Exports warnings if this field is inherited</param>
        public StampInstanceAbrMultipleEditableInfo(IssuesHolder stampIssues, IssuesHolder allIssues, IIssueWarningsExporter exporter)
            : base(stampIssues, allIssues, exporter, Marker.Field.StampAbbr, Marker.OP.ChangeStampAbbr)
        {
        }

        public void SetAbrFromStampTemplate(string abr)
        {
            HandleEditComplete(abr);
        }
        
        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.ABBREVIATION;

        #region View data

        protected override IssueInfoData.CommonInfo BuildViewData() {
            GetCurrentValue(out var value, out var isMultiple);
            IssueInfoData.ViewMode mode;
            
            string textValue = string.Empty;
            // A null shared abbreviation is shown like differing ones: multiple mode with empty
            // text.
            if (isMultiple || value == null)
            {
                mode = IssueInfoData.ViewMode.MULTIPLE;
            }
            else
            {
                mode = IssueInfoData.ViewMode.NORMAL;
                textValue = value;
            }
            return new IssueInfoData.CommonInfo(GetBaseViewData(), textValue, mode, isInherited);
        }
        
        protected override IssueInfoData.SelectStampEdit GetEditData()
        {
            GetCurrentValue(out var value, out var isMultiple);
            
            List<StampSelectableData> stampData = StampSelectableData.GetListFromService();
            StampSelectableData toSelect = null;
            
            // One issue: its stamp is preselected. All issues share a non-empty value: it is
            // preselected by abbreviation. Otherwise nothing is preselected, and every issue's
            // abbreviation is passed into the list so each differing value can be picked.
            if (issues.list.Count == 1)
            {
                toSelect = StampSelectableData.TryFindOrAddInCollection(issues.list[0].data, stampData);
            }
            else if (!isMultiple && !string.IsNullOrEmpty(value))
            {
                toSelect = StampSelectableData.TryFindOrAddInCollection(value, stampData);
            }
            // if values are different and add them all to list
            else
            {
                foreach (MarkerComponent marker in issues.list)
                {
                    StampSelectableData.TryFindOrAddInCollection(marker.data.StampAbbr, stampData);
                }
            }

            return new IssueInfoData.SelectStampEdit(
                stampData,
                HasChanges,
                toSelect,
                HandleEditComplete,
                HandleEditCancel);
        }

        #endregion
        
        #region External events
        public override string GetFieldName()
        {
            return UserText.Abbreviation;
        }

        /// <summary>
        /// A cleared selection passes null, which InnerApply later skips, so no abbreviation is
        /// written for it.
        /// </summary>
        private void HandleEditComplete(StampSelectableData data) {
            HandleEditComplete(data?.Abr);
        }
        #endregion
        
        protected override bool IsSameFields(IssuesHolder issues, out string sameData)
        {
            // Abbreviations are compared with string ==, which is ordinal and case-sensitive, so
            // "A" and "a" count as different.
            return ListUtil.IsSameFields(
                issues.list,
                s => StampsHelperShared.GetABR(s.data),
                (val1, val2) => val1 == val2,
                out sameData);
        }
        
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue) {
            return changedValue == StampsHelperShared.GetABR(issue.data);
        }
        
        protected override void InnerApply(MarkerComponent issue) {
            // A null or empty pending value leaves the issue untouched.
            if (!string.IsNullOrEmpty(changedValue)) {
                MarkersHelperShared.ChangeStampABR(issue.data, changedValue, applyImmediately);
            }
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            // Stores the pending value as-is, including null when nothing was chosen.
            dataContainer.StampAbbr = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.StampAbbr;
            RefreshData();
        }
    }
}
