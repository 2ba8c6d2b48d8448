/*
 * Edits the assignee shared by a set of issues. BuildViewData reads the common value through
 * GetCurrentValue and caches it together with the multiple flag. GetEditData reuses that cache as
 * the preselected user, so the view data must be built before an edit opens. A chosen user arrives
 * through HandleEditComplete. InnerApply writes the pending changedValue to each issue, and the
 * container methods carry it in MultiEditIssuesOpenData.
 */
using aux;
using System.Collections.Generic;
using UnityEngine.Pool;
using vim;

namespace info
{
    public sealed class IssueAssigneeMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, UserSelectableData>
    {
        /// <summary>
        /// Both fields are set by BuildViewData and read by GetEditData, so the view and the editor
        /// describe the same state.
        /// </summary>
        private bool isMultiple;
        private UserSelectableData userSelectableData;

        public IssueAssigneeMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter) : base(issues, exporter, Marker.Field.Assigned, Marker.OP.EditAssigned)
        {
        }

        public void SetAssignee(UserSelectableData data)
        {
            HandleEditComplete(data);
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.ASSIGNEE;
        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out userSelectableData, out isMultiple);

            string text = string.Empty;
            IssueInfoData.ViewMode mode;

            // A null common value shows as MULTIPLE with empty text, the same as differing
            // assignees. Only a single resolved user gets a name.
            if (isMultiple || userSelectableData == null)
            {
                mode = IssueInfoData.ViewMode.MULTIPLE;
            }
            else
            {
                mode = IssueInfoData.ViewMode.NORMAL;
                text = MarkersHelperShared.GetUserName(userSelectableData.Email);
            }

            return new IssueInfoData.CommonInfo(GetBaseViewData(), text, mode, isInherited);
        }

        /// <summary>
        /// Starts from the account service's user list and merges in each issue's current assignee,
        /// so the editor's list also covers assignees found on the issues.
        /// </summary>
        protected override IssueInfoData.SelectUserEdit GetEditData()
        {
            List<UserSelectableData> users = UserSelectableData.GetListFromAccountService();
            foreach (MarkerComponent marker in issues.list)
            {
                UserSelectableData.TryFindOrAddInCollection(marker.data.Assigned, users);
            }

            return new IssueInfoData.SelectUserEdit(
                users,
                HasChanges,
                userSelectableData,
                HandleEditComplete,
                HandleEditCancel,
                isMultiple);
        }

        public override string GetFieldName()
        {
            return aux.UserText.Assignee;
        }

        /// <summary>
        /// Compares the raw email strings with ==, an exact, case-sensitive match. For example, two
        /// issues assigned to the same address written in different letter case count as different.
        /// When all the emails match, the shared email is resolved to a user with GetByEmail.
        /// </summary>
        protected override bool IsSameFields(IssuesHolder issues, out UserSelectableData sameData)
        {
            sameData = null;

            bool isSame = ListUtil.IsSameFields(
                issues.list,
                s => s.data.Assigned,
                (val1, val2) => val1 == val2,
                out string assigned);

            if (isSame)
                sameData = UserSelectableData.GetByEmail(assigned);

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return changedValue.Email == issue.data.Assigned;
        }

        /// <summary>
        /// A null changedValue leaves the issue untouched.
        /// </summary>
        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
                MarkersHelperShared.ChangeAssignee(issue.data, changedValue.Email, applyImmediately);
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.AssigneeInfo = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.AssigneeInfo;
            RefreshData();
        }
    }
}
