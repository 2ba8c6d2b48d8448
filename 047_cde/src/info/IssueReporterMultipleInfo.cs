/*
 * Multi-issue edit field for the reporter, identified by email. The view shows one user name only
 * when all selected issues share a reporter and the lookup gives a user; otherwise it switches to
 * the multiple mode with an empty name. The edit dialog lists users from the account service
 * extended with every current reporter, and InnerApply writes the chosen user's email to each
 * issue. The pending choice can be stored in and restored from a MultiEditIssuesOpenData
 * container.
 */
namespace info
{
    using System.Collections.Generic;
    using aux;
    using vim;

    public sealed class IssueReporterMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, UserSelectableData>
    {
        public IssueReporterMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, exporter, Marker.Field.Reporter, Marker.OP.EditReporter)
        {
        }

        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.REPORTER;

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            GetCurrentValue(out UserSelectableData value, out bool isMultiple);
            IssueInfoData.ViewMode mode;
            string username = string.Empty;
            // A null value is also treated as multiple, so a shared email that GetByEmail cannot
            // resolve shows the same as differing reporters.
            if (isMultiple || value == null)
            {
                mode = IssueInfoData.ViewMode.MULTIPLE;
            }
            else
            {
                mode = IssueInfoData.ViewMode.NORMAL;
                // Only the email is kept in the shared value; the displayed name is looked up from
                // it here.
                username = MarkersHelperShared.GetUserName(value.Email);
            }

            return new IssueInfoData.CommonInfo(GetBaseViewData(), username, mode, isInherited);
        }

        protected override IssueInfoData.SelectUserEdit GetEditData()
        {
            List<UserSelectableData> usersData = UserSelectableData.GetListFromAccountService();
            // Each selected issue's reporter is found in the list or added to it, so current
            // reporters stay selectable even when the account service does not return them.
            foreach (MarkerComponent issue in issues.list)
            {
                UserSelectableData.TryFindOrAddInCollection(issue.data.Reporter, usersData);
            }

            return new IssueInfoData.SelectUserEdit(usersData, HasChanges, changedValue, HandleEditComplete, HandleEditCancel, false);
        }

        public override string GetFieldName() => UserText.Reporter;

        protected override bool IsSameFields(IssuesHolder issues, out UserSelectableData sameData)
        {
            sameData = null;
            // Reporters are compared as email strings; only a shared email is resolved to a user
            // through GetByEmail.
            bool isSame = ListUtil.IsSameFields(issues.list, s => s.data.Reporter, (val1, val2) => val1 == val2, out string email);
            if (isSame)
            {
                sameData = UserSelectableData.GetByEmail(email);
            }

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            // Matching is by email, so two UserSelectableData objects for the same address count
            // as the same reporter.
            return changedValue.Email == issue.data.Reporter;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
            {
                // Only the email of the chosen user is written to the issue.
                MarkersHelperShared.ChangeReporter(issue.data, changedValue.Email, applyImmediately);
            }
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            dataContainer.IssueReporter = changedValue;
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // The restored user replaces any pending choice before the view is rebuilt.
            changedValue = dataContainer.IssueReporter;
            RefreshData();
        }
    }
}
