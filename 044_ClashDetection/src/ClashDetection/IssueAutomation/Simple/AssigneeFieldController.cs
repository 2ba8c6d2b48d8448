/*
 * Field controller for the simple automation's assignee. It builds the displayed info from the
 * stored assignee email and the account service. It opens the shared assignee editor through the
 * edit context and writes the chosen email back with SetSimpleAutomationAssignee.
 */
using amazon.lib;
using aux;
using info;
using services;
using System.Collections.Generic;

namespace ClashDetection.IssueAutomation.Simple
{
	public class AssigneeFieldController : FieldController<IssueInfoData.CommonInfo, CommonEditableInfoView>
	{
		public AssigneeFieldController(CommonEditableInfoView view, IssueAutomationEditContext editContext) : base(view, editContext)
		{
		}

		protected override IssueInfoData.CommonInfo GetViewData()
		{
			string assignedUserEmail = clashTest?.GetSimpleAutomationAssigneeEmail();
			string assignedUserName = Singleton<AccountController>.Instance.GetUserName(assignedUserEmail);

			// Inherited means an email is present but the Assignee field is absent from the
			// automation settings.
			bool isInherited = (assignedUserEmail != null) && CheckCurrentAssigneeIsInherited();

			// The display mode depends on whether a user name was resolved, not on whether an
			// email is stored.
			IssueInfoData.ViewMode state = BaseMultiModeEditableInfoView.GetModeFor(string.IsNullOrEmpty(assignedUserName) == false, isMultiple: false);

			string warning = null;
			// A warning is shown when the stored email matches no known user; the name lookup
			// above may then be empty.
			if (string.IsNullOrEmpty(assignedUserEmail) == false && Singleton<AccountController>.Instance.FindUser(assignedUserEmail) == null)
			{
				warning = UserText.ClashDetection_AssigneeMissing.FormatString(assignedUserEmail);
			}

			return new IssueInfoData.CommonInfo(GetBaseData(warning), assignedUserName, state, isInherited);
		}

		protected override bool TryOpenEditView(UnityEngine.RectTransform sourceTransform)
		{
			List<UserSelectableData> selectable = UserSelectableData.GetListFromAccountService();

			string assignee = clashTest?.GetSimpleAutomationAssigneeEmail();

			UserSelectableData selectedAssignee = null;
			if (string.IsNullOrEmpty(assignee) == false)
			{
				// The current assignee is found in the list or added to it, so it stays selectable
				// even when the account service does not list it.
				selectedAssignee = UserSelectableData.TryFindOrAddInCollection(assignee, selectable);
			}

			editContext.OpenAssigneeEdit(selectable, selectedAssignee, sourceTransform, EditController_OnComplete, canSelectNone: CheckCanSelectNone());
			return true;
		}

		/// <summary>
		/// Changes are applied only when confirmed, and a null selection stores a null email.
		/// HandleEditViewClosed runs in either case.
		/// </summary>
		private void EditController_OnComplete(bool isApplyChanges, UserSelectableData newValue)
		{
			if (isApplyChanges == true)
			{
				ApplyEditResult(newValue?.Email);
			}

			HandleEditViewClosed();
		}

		private void ApplyEditResult(string email)
		{
			ResultInfo setRes = clashTest.SetSimpleAutomationAssignee(email);

			if (setRes.IsOk == false)
			{
				UnityEngine.Debug.LogErrorFormat("Failed to set issue automation assignee for clash test {0} - result {1}", clashTest.Name, setRes);
			}
		}

		private bool CheckCurrentAssigneeIsInherited()
		{
			Evvirel.Clashes.SClashesTestIssueAutomation? automationSettings = clashTest?.Data?.Revision?.Customization?.IssueAutomation;

			return automationSettings?.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Assignee) == false;
		}

		/// <summary>
		/// The none option is offered only for an assignee set directly on this test: a null email
		/// gives false, and so does an inherited one.
		/// </summary>
		private bool CheckCanSelectNone()
		{
			string assignee = clashTest?.GetSimpleAutomationAssigneeEmail();
			return assignee != null && CheckCurrentAssigneeIsInherited() == false;
		}
	}
}
