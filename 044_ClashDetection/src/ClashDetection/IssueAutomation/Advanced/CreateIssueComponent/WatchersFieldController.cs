/*
 * Controls the watchers field of an advanced create-issue action, stored as email lists split into
 * the action's own and inherited watchers. The view shows names resolved from those emails and a
 * warning computed over both lists together. The editor selects users by email, and the result is
 * saved back as emails.
 */
using ClashDetection.IssueAutomation;
using info;
using Evvirel.Clashes;
using aux;
using services;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class WatchersFieldController : CreateIssueMultiFieldController
	{
		protected override void GetValueFromData(SAdvancedAutomationActionCreateIssue data, out List<string> mainList, out List<string> inheritedList)
			=> IssueAutomationHelperShared.GetWatchersEmailsUniqueSeparate(data, out mainList, out inheritedList);

		public override IssueInfoData.ListInfo GetViewData()
		{
			List<string> mainNames = null;
			List<string> inheritedNames = null;
			if (mainList != null)
			{
				mainNames = MarkersHelperShared.GetWatchersNamesOrEmails(mainList);
			}
			if (inheritedList != null)
			{
				inheritedNames = MarkersHelperShared.GetWatchersNamesOrEmails(inheritedList);
			}
			string warning = null;
			// The warning covers main and inherited emails together, merged with the account email
			// comparer; when the merge yields null, no warning is set.
			var allEmails = IssueAutomationHelperShared.GetMergedValuesList(mainList, inheritedList, AccountController.EmailEqualityComparer);
			if (allEmails != null)
			{
				(bool hasWarning, string warningMsg) = ModelStateHelper.GetWatchersWarning(allEmails);
				if (hasWarning)
				{
					warning = warningMsg;
				}
			}
			var baseData = GetBaseData(warning);

			return new IssueInfoData.ListInfo
			{
				mainList = mainNames,
				inheritedList = inheritedNames,
				baseData = baseData,
				isExpanded = isExpanded,
				OnExpandClick = HandleExpandClick,
			};
		}
		protected override bool TryOpenEditView(RectTransform sourceTransform)
		{
			List<UserSelectableData> availableUsers = UserSelectableData.GetListFromAccountService();
			List<UserSelectableData> selectedUsers = null;
			// Main emails become the preselected users; with no main emails, selectedUsers stays
			// null.
			if (mainList != null && mainList.Count > 0)
			{
				selectedUsers = UserSelectableData.TryFindOrAddInCollection(mainList, availableUsers);
			}
			// Inherited watchers only join the available users; the call's result is discarded, so
			// they are not preselected.
			if (inheritedList != null && inheritedList.Count > 0)
			{
				UserSelectableData.TryFindOrAddInCollection(inheritedList, availableUsers);
			}

			editContext.OpenWatchersEdit(availableUsers, selectedUsers, sourceTransform, EditController_OnComplete, CheckCanSelectNone());
			return true;
		}

		private void EditController_OnComplete(bool isApplyChanges, HashSet<UserSelectableData> selectedUsers)
		{
			if (isApplyChanges)
			{
				ApplyEditResult(selectedUsers);
			}
			HandleEditViewClosed();
		}
		/// <summary>
		/// An empty selection becomes a null list rather than an empty one before the base
		/// ApplyEditResult stores it.
		/// </summary>
		private void ApplyEditResult(HashSet<UserSelectableData> selectedUserDatas)
		{
			List<string> result = null;
			if (selectedUserDatas.Count > 0)
			{
				result = new List<string>();
				foreach (var data in selectedUserDatas)
				{
					result.Add(data.Email);
				}
			}
			ApplyEditResult(result);
		}
	}
}
