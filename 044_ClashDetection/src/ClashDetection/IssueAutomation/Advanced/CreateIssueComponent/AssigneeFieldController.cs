/*
 * Binds the assignee of an automated create-issue action to its field view. The stored value is a
 * user email, shown as that user's name from the account service, with a warning when the email no
 * longer matches a known user. Editing opens the assignee picker through the shared edit context.
 * A confirmed pick is passed up as the new email for the parent controller to store.
 */
using Localization;
using Evvirel.Clashes;
using aux;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
    public class AssigneeFieldController : CreateIssueSingleFieldController<string, IssueInfoData.CommonInfo, CommonEditableInfoView>
    {
        protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Assignee;

        protected override string GetValueFromData(SAdvancedAutomationActionCreateIssue data)
        {
            return data.GetAssigneeEmail();
        }

        public override IssueInfoData.CommonInfo GetViewData()
        {
            // The caption is the account user name for the email; when it is null or empty, the
            // view mode is chosen for the no-caption case.
            var email = value;
            var caption = Singleton<services.AccountController>.Instance.GetUserName(email);

            var isInherited = CheckIsInherited();
            var viewMode = BaseMultiModeEditableInfoView.GetModeFor(!string.IsNullOrEmpty(caption), false);

            string pickedUserErr = null;
            if (!string.IsNullOrEmpty(email) &&
                Singleton<services.AccountController>.Instance.FindUser(email) == null)
            {
                // User was picked in the UI but does not exist anymore (removed from the project)
                pickedUserErr = UserText.ClashDetection_AssigneeMissing.FormatString(email);
            }
            
            return new IssueInfoData.CommonInfo(GetBaseData(pickedUserErr), caption, viewMode, isInherited);
        }
        
        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            var userList = info.UserSelectableData.GetListFromAccountService();
            var oldValue = value;
            info.UserSelectableData userData = null;
            // An empty current value leaves userData null, so the picker opens with nothing
            // marked; otherwise the email is resolved against the fetched user list.
            if (!string.IsNullOrEmpty(oldValue))
            {
                userData = info.UserSelectableData.TryFindOrAddInCollection(oldValue, userList);
            }
            
            editContext.OpenAssigneeEdit(userList, userData, sourceTransform, EditController_OnComplete, CheckCanSelectNone());
            return true;
        }
        
        private void EditController_OnComplete(bool isApplyChanges, info.UserSelectableData newValue)
        {
            if (isApplyChanges)
            {
                // A null pick sends a null email, which asks the owner to clear the assignee; the
                // edit state is closed whether or not changes were applied.
                ApplyEditResult(newValue?.Email);
            }

            HandleEditViewClosed();
        }
    }
}
