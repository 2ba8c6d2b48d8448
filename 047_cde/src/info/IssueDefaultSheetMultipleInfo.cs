/*
 * Edits the default sheet of a set of issues. HasData hides the field when every selected issue
 * was created on a sheet. GetEditData offers a list that starts with None, then the sheets every
 * issue can take, then the other existing sheets, and it marks the pending sheet as current.
 * IsSameFields resolves the common sheet GUID to a sheet, and InnerApply writes a non-null pending
 * sheet to each issue. The container methods carry the pending sheet in MultiEditIssuesOpenData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine.Pool;
using ralveto;
using static ralveto.Project;
using vim;

namespace info
{
    public sealed class IssueDefaultSheetMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.DefaultSheetEdit, Sheet>
    {
        public IssueDefaultSheetMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter) : base(issues, exporter, Marker.Field.DefaultSheet, Marker.OP.ChangeDefaultSheet)
        {
        }

        /// <summary>
        /// Returns false when the base reports no data, or when All finds every issue created on a
        /// sheet. A single issue that is not on a sheet is enough to show the field.
        /// </summary>
        public override bool HasData
        {
            get
            {
                bool hasData = base.HasData;
                if (!hasData)
                    return false;
                bool hasSheets = issues.list.All(issue => MarkersHelperShared.IsMarkerCreatedOnSheet(issue.data));
                return !hasSheets;
            }
        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out Sheet data, out bool isMultiple);

            string text = string.Empty;
            IssueInfoData.ViewMode mode;

            // When the issues agree, a null sheet means they share no default sheet, and the None
            // text is shown.
            if (isMultiple)
            {
                mode = IssueInfoData.ViewMode.MULTIPLE;
            }
            else
            {
                mode = IssueInfoData.ViewMode.NORMAL;
                text = data == null ? aux.UserText.None : data.GetFullName();
            }

            return new IssueInfoData.CommonInfo(GetBaseViewData(), text, mode, isInherited);
        }

        protected override IssueInfoData.DefaultSheetEdit GetEditData()
        {
            List<IssueInfoData.DefaultSheetEdit.SheetWrapper> sheets = BuildSheetsList();
            IssueInfoData.DefaultSheetEdit.SheetWrapper current = null;
            // Matches by UUID against the newly built list; the null-conditional covers any
            // wrapper without a Sheet. With no pending sheet, Current stays null.
            if (changedValue != null)
            {
                current = sheets.Find(s => s.Sheet?.UUID == changedValue.UUID);
                current?.MakeThisPossible();
            }

            return new IssueInfoData.DefaultSheetEdit()
            {
                Sheets = sheets,
                CanSelectNone = HasChanges,
                Current = current,
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel
            };
        }

        public override string GetFieldName()
        {
            return aux.UserText.GetLocalizedString("Default sheet");
        }

        /// <summary>
        /// Returns None, then the intersection of every issue's possible sheets, then the remaining
        /// existing sheets as other sheets. The pooled list is changed here and given back when the
        /// using block ends.
        /// </summary>
        private List<IssueInfoData.DefaultSheetEdit.SheetWrapper> BuildSheetsList()
        {
            using (SheetsHelper.GetSheetsPooled(out List<Sheet> allExistingOrderedByTitle))
            {
                List<IssueInfoData.DefaultSheetEdit.SheetWrapper> listOfAllPossibleSheets = new List<IssueInfoData.DefaultSheetEdit.SheetWrapper>();
                bool firstMarker = true;
                foreach (MarkerComponent issue in issues.list)
                {
                    // The first issue's possible sheets seed the list, keeping only those found
                    // among the existing sheets. Each later issue removes the entries it cannot
                    // take, so the list ends as the intersection.
                    List<IssueSheetCache.Sheet> possibleSheets = Markers2.Instance.GetPossibleIssueSheets(issue, null);
                    if (firstMarker)
                    {
                        firstMarker = false;

                        foreach (IssueSheetCache.Sheet sheetData in possibleSheets)
                        {
                            var sheet = allExistingOrderedByTitle.FirstOrDefault(s => s.UUID == sheetData.UUID);
                            if (sheet != null)
                                listOfAllPossibleSheets.Add(IssueInfoData.DefaultSheetEdit.SheetWrapper.CreatePossible(sheet));
                        }
                    }
                    else
                    {
                        listOfAllPossibleSheets.RemoveAll(s => possibleSheets.All(p => p.UUID != s.Sheet.UUID));
                    }
                }

                // The capacity allows one slot for None plus every existing sheet, which is the
                // most the list can hold.
                List<IssueInfoData.DefaultSheetEdit.SheetWrapper> finalList = new List<IssueInfoData.DefaultSheetEdit.SheetWrapper>(allExistingOrderedByTitle.Count + 1)
                {
                    IssueInfoData.DefaultSheetEdit.SheetWrapper.None
                };

                finalList.AddRange(listOfAllPossibleSheets);

                // Removing the offered sheets from the pooled list leaves only the others, which
                // are appended in that list's order. For example, if issue A can take S1, S2 and
                // S3, issue B can take S2 and S3, and S1 to S4 exist, the result is None, S2, S3
                // as possible sheets, then S1 and S4 as other sheets.
                allExistingOrderedByTitle.RemoveAll(s => listOfAllPossibleSheets.Any(p => p.Sheet.UUID == s.UUID));
                foreach (Sheet sheet in allExistingOrderedByTitle)
                {
                    finalList.Add(IssueInfoData.DefaultSheetEdit.SheetWrapper.CreateOther(sheet));
                }


                return finalList;
            }
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.DEFAULT_SHEET;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
                MarkersHelperShared.ChangeDefaultSheet(issue.data, changedValue, applyImmediately);
        }

        /// <summary>
        /// Compares the default_sheet GUIDs, with null for an issue that has no default sheet. On a
        /// match the GUID is read again from the first issue; a null or empty GUID leaves sameData
        /// null, which means no sheet.
        /// </summary>
        protected override bool IsSameFields(IssuesHolder issues, out Sheet sameData)
        {
            sameData = null;

            bool isSame = aux.ListUtil.IsSameFields(
                issues.list,
                marker => marker.data.default_sheet?.Guid,
                (a, b) => a == b,
                out string val);

            if (isSame)
            {
                string guid = issues.list[0].data.default_sheet?.Guid;
                if (!string.IsNullOrEmpty(guid))
                    sameData = SheetsHelper.GetSheetDocByUUID(guid);
            }

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return changedValue.UUID == issue.data.default_sheet?.Guid;
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.DefaultSheet = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.DefaultSheet;
            RefreshData();
        }
    }
}
