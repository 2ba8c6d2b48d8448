/*
 * Drives the combined stamp row, abbreviation plus color, of a multi-issue editor. A shared value
 * exists only when both abbreviation and color match across the selection; the view shows it,
 * marks a clash when every issue is in clash, and otherwise shows the multiple state. Picks from
 * the stamp list, SetStampTemplate and saved containers become a StampData in changedValue. Saving
 * raises OnStampColorChanged when a color is present, and InnerApply writes only the abbreviation
 * to each issue.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;

namespace info
{
    /// <summary>
    /// Specific multiple issue Info field that displays stamp
    /// Also has ability to change it via editor.
    /// Summary:
    /// - Has two states: Normal (has editor state),  Multiple (has editor state)
    /// - Has greyed out state when stamp is not suitable on multiple issues
    /// - Calls OnStampColorChanged event when stamp color change
    /// </summary>
    public sealed class StampInstanceMultipleEditableInfo : MultiStampEditInfoField<IssueInfoData.StampInfo, IssueInfoData.SelectStampEdit, StampInstanceMultipleEditableInfo.StampData>
    {
        /// <summary>
        /// The field combines both stamp flags with bitwise OR, while access is checked against the
        /// abbreviation operation alone.
        /// </summary>
        private const Marker.Field Field = Marker.Field.StampAbbr | Marker.Field.StampColor;
        private const Marker.OP AccessOperation = Marker.OP.ChangeStampAbbr;

        /// <param name="stampIssues">Issues to fetch data from and display data for</param>
        /// <param name="allIssues">Issues used to collect had fields</param>       
        /// <param name="exporter">Exports warnings if this field is inherited</param>
        public StampInstanceMultipleEditableInfo(IssuesHolder stampIssues, IssuesHolder allIssues, IIssueWarningsExporter exporter) 
            : base(stampIssues, allIssues, exporter, Field, AccessOperation)
        {
        }
        
        public event Action<ColorTypeEnum> OnStampColorChanged;

        public void SetStampTemplate(string abr, ColorTypeEnum? color)
        {
            HandleEditComplete(new StampData(abr, color));
        }

        public override string GetFieldName() {
            return UserText.Filters_Stamp;
        }
    
        #region External events
        protected override IssueInfoData.StampInfo BuildViewData() {
            GetCurrentValue(out var value, out bool isMultiple);

            string text;
            ColorTypeEnum? color;
            bool isClash;
            
            // The clash state is only evaluated when a shared stamp exists; without one the row
            // shows no text, no color and no clash.
            if (value != null)
            {
                text = value.Abr;
                color = value.Color;
                isClash = AreAllClashes();
            }
            else
            {
                text = null;
                color = null;
                isClash = false;
            }

            return new IssueInfoData.StampInfo
            {
                baseData = GetBaseViewData(),
                Abr = text,
                Color = color,
                IsClash = isClash,
                IsMultiple = isMultiple
            };
        }
        
        protected override IssueInfoData.SelectStampEdit GetEditData()
        {
            GetCurrentValue(out var value, out var isMultiple);
            
            StampSelectableData toSelect = null;
            List<StampSelectableData> stampSelectableList = StampSelectableData.GetListFromService();

            // One issue: its stamp is preselected. All issues share a stamp: it is preselected by
            // abbreviation. Otherwise nothing is preselected and each issue's stamp data is passed
            // into the list so every differing stamp appears.
            if (issues.list.Count == 1)
            {
                toSelect = StampSelectableData.TryFindOrAddInCollection(issues.list[0].data, stampSelectableList);
            }
            else if (!isMultiple && value != null)
            {
                toSelect = StampSelectableData.TryFindOrAddInCollection(value.Abr, stampSelectableList);
            }
            else
            {
                foreach (MarkerComponent marker in issues.list)
                {
                    StampSelectableData.TryFindOrAddInCollection(marker.data, stampSelectableList);
                }
            }

            return new IssueInfoData.SelectStampEdit(
                stampSelectableList,
                HasChanges,
                toSelect,
                HandleSelectedStamp,
                HandleEditCancel);
        }
        
        /// <summary>
        /// StampSelectableData becomes StampData through the implicit operator below; a null pick
        /// becomes a null pending value.
        /// </summary>
        private void HandleSelectedStamp(StampSelectableData stampSelectable)
        {
            HandleEditComplete(stampSelectable);
        }
        #endregion
        
        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.ABBREVIATION;

        protected override void SaveChanges(StampData editedData)
        {
            base.SaveChanges(editedData);
            // The event fires after the base save and only when the new stamp has a color, so a
            // stamp without color raises nothing.
            if (editedData != null && editedData.Color != null)
            {
                OnStampColorChanged?.Invoke((ColorTypeEnum)editedData.Color);
            }
        }
        
        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
            {
                // Only the abbreviation is written, and true is passed as the immediate flag
                // instead of applyImmediately.
                MarkersHelperShared.ChangeStampABR(issue.data, changedValue.Abr, true);
            }
        }
        
        protected override bool IsSameFields(IssuesHolder issues, out StampData sameData)
        {
            // Both checks must pass; for example two issues with abbreviation X, one red and one
            // blue, give no shared value.
            if (!ListUtil.IsSameFields(
                    issues.list,
                    s => StampsHelperShared.GetABR(s.data),
                    (val1, val2) => val1 == val2,
                    out var stampAbr))
            {
                sameData = null;
                return false;
            }
            
            if (!ListUtil.IsSameFields(
                    issues.list,
                    s => StampsHelperShared.GetStampEnumColor(s.data),
                    (val1, val2) => val1 == val2,
                    out var stampColor))
            {
                sameData = null;
                return false;
            }

            sameData = new StampData(stampAbr, stampColor);
            return true;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            // Only the abbreviation is compared, so a stamp differing only in color counts as
            // unchanged here.
            return changedValue.Abr == StampsHelperShared.GetABR(issue.data);
        }
        
        /// <summary>
        /// True only when IsClash has the same value on every issue and that value is true; mixed
        /// clash states give false.
        /// </summary>
        private bool AreAllClashes()
        {
            return ListUtil.IsSameFields(
                issues.list,
                s => MarkersHelperShared.IsClash(s.data),
                (val1, val2) => val1 == val2,
                out var areAllClashed) && areAllClashed;
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.StampInfo = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.StampInfo;
            RefreshData();
        }
        
        /// <summary>
        /// Immutable pair of abbreviation and optional color, used as the pending value and stored
        /// in the container.
        /// </summary>
        public sealed class StampData
        {
            public readonly string Abr;
            public readonly ColorTypeEnum? Color;

            public StampData(string abr, ColorTypeEnum? color)
            {
                Abr = abr;
                Color = color;
            }  
            
            /// <summary>
            /// Null maps to null so a cleared pick stays a null pending value instead of a
            /// StampData with empty fields.
            /// </summary>
            public static implicit operator StampData(StampSelectableData selectableData)
            {
                if (selectableData == null)
                {
                    return null;
                }
                return new StampData(
                    selectableData.Abr,
                    selectableData.Color);
            }
        }
    }
}
