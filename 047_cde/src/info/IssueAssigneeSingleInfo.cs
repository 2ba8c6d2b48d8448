/*
 * Shows and edits a single issue's assignee, with editing governed by the create-comment operation
 * passed to the base. The edit data is the account service's user list, in which the current
 * assignee is found or added. A confirmed pick is written through ChangeAssignee and then reported
 * through OnValueEdited.
 */
using aux;
using vim;

namespace info
{
    public sealed class IssueAssigneeSingleInfo: SingleIssueEditInfoField<IssueInfoData.CommonInfo, IssueInfoData.SelectUserEdit, UserSelectableData>
    {
        public event System.Action OnValueEdited;

        public IssueAssigneeSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Assigned, Marker.OP.CreateComment)
        {
        }

        protected override IssueInfoData.CommonInfo BuildViewData()
        {
            return new IssueInfoData.CommonInfo(GetBaseViewData(), marker.Assigned, false, false);
        }

        protected override IssueInfoData.SelectUserEdit GetEditData()
        {
            var userList = UserSelectableData.GetListFromAccountService();
            UserSelectableData assignedUser = UserSelectableData.TryFindOrAddInCollection(marker.Assigned, userList);
            return new IssueInfoData.SelectUserEdit(userList, false, assignedUser, HandleEditComplete, HandleEditCancel, false);
        }

        public override string GetFieldName()
        {
            return UserText.Assignee;
        }

        protected override void ApplyChanges(UserSelectableData editedData)
        {
            // A null result leaves the assignee unchanged and raises no event.
            if (editedData != null)
            {
                MarkersHelperShared.ChangeAssignee(marker, editedData.Email, true);
                OnValueEdited?.Invoke();
            }
        }
    }
}
