/*
 * Shows and edits one issue's Procore RFI attachment. BuildViewData gives the button a detach or
 * attach handler only when the user has the matching right. Attaching first logs in, marks the RFI
 * link to be opened, and then opens the editor. When the editor completes, a second login comes
 * before either the new-RFI popup or the existing-RFI popup, and either popup hides the editor
 * when it closes. Notifications for this issue update errorMessage and redraw the field.
 */
using System.Collections.Generic;
using amazon.lib;
using aux;
using UnityEngine;
using vim;

namespace info
{
	public sealed class ProcoreAttachmentSingleInfo : SingleIssueEditInfoField<IssueInfoData.RFIAttachment, IssueInfoData.BoolEdit, RefNullable<bool>>, IRespondToIssueProcoreChangeRequest
	{
		/// <summary>
		/// Shown in the view. It is cleared on any Procore field change or new request for this
		/// issue, and set when a change fails or a login fails.
		/// </summary>
		private string errorMessage;
		/// <summary>
		/// Set after a successful login from the attach button and consumed by the next Procore
		/// field change, so the RFI page opens once.
		/// </summary>
		private bool isWaitingToOpenUrl;

		public ProcoreAttachmentSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Procore, Marker.OP.AttachIssueToProcore)
		{
		}

		public void HandleFieldChanged(System.Collections.Generic.List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Procore, changes))
			{
				if (this.isWaitingToOpenUrl)
				{
					string url = ProcoreHelper.GetRFIUrl(this.issue.data);
					if (!string.IsNullOrEmpty(url))
						UnityHelpersShared.OpenURL(url);
					// Reset even when no URL was found, so a later unrelated change does not open
					// a page.
					this.isWaitingToOpenUrl = false;
				}

				this.errorMessage = string.Empty;
				this.RefreshData();
			}
		}

		public void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
		{
			// These notifications can come for any marker, so only the one with this issue's GUID
			// is handled.
			if (this.issue.data.GUID == marker.data.GUID)
			{
				this.errorMessage = string.Empty;
				this.RefreshData();
			}
		}

		public void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result)
		{
			if (this.issue.data.GUID == marker.data.GUID)
			{
				this.errorMessage = result.UserInfo;
				this.RefreshData();
			}
		}

		public override bool HasData
		{
			get
			{
				// Only relevant if the integration is active
				return ProcoreHelper.IsRFIIntegrationActive;
			}
		}

		public override string GetFieldName()
		{
			return "ProcoreAttachmentSingleInfo";
		}

		protected override IssueInfoData.RFIAttachment BuildViewData()
		{
			bool isAttached = ProcoreHelper.IsProcore(this.issue.data);
			// The needed right depends on direction: detach rights for an attached issue, attach
			// rights otherwise. Without that right the handler stays null, so the button gets no
			// click action.
			bool couldLogInIfNeeded = isAttached ? ProcoreHelper.HasRightsToDetachIssueFromProcore(this.issue.data) : ProcoreHelper.HasRightsToAttachIssueToProcore(this.issue.data);
			InfoFieldButtonClickDelegate handler = null;

			if (couldLogInIfNeeded)
			{
				if (isAttached)
					handler = this.OnDetachBtnClick;
				else
					handler = this.OnAttachBtnClick;
			}

			return new IssueInfoData.RFIAttachment()
			{
				isAttached = isAttached,
				clickHandler = handler,
				isWaitingForChange = ProcoreHelper.IssueAttachHelper.IsWaitingForAttachStateChange(this.issue),
				errorMessage = this.errorMessage,
			};
		}

		// The editor offers the two ways to attach: a new RFI (true) or an existing one (false); none is picked at first.
		protected override IssueInfoData.BoolEdit GetEditData() => new IssueInfoData.BoolEdit { refvalue = null, OnReturn = HandleEditComplete, OnCancel = HandleEditCancel, canSelectNone = false };

		private void OnDetachBtnClick(RectTransform sourceTransform)
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DetachFromProcoreWarning, UserText.Yes, UserText.No, (bool isConfirmed) =>
			{
				if (isConfirmed)
				{
					Statistics.AddStat(StatActionType.ProcoreDetachRemote);
					ProcoreHelper.IssueAttachHelper.DetachFromProcore(this.issue);
				}
			});
		}

		private void OnAttachBtnClick(RectTransform sourceTransform)
		{
			IntegrationLoginWindow.Instance.LoginToProcore(isLoggedIn => this.OnLoginAttemptDone(isLoggedIn, sourceTransform), false);
		}

		private void OnLoginAttemptDone(bool isLoggedIn, RectTransform sourceTransform)
		{
			if (isLoggedIn)
			{
				this.isWaitingToOpenUrl = true;
				this.HandleEdit(sourceTransform);
			}
			else
			{
				this.errorMessage = ProcoreHelper.NotLoggedInText;
				this.RefreshData();
			}
		}

		protected override void HandleEditComplete(RefNullable<bool> editedData)
		{
			// A null choice goes straight to the base handler without asking for a login.
			if (editedData == null)
			{
				base.HandleEditComplete(null);
				return;
			}

			// Login is checked again before any popup is shown; a failed login ends the edit with
			// null instead of applying the choice.
			IntegrationLoginWindow.Instance.LoginToProcore(isConfirmed =>
			{
				if (isConfirmed)
					this.ApplyChanges(editedData);
				else
					base.HandleEditComplete(null);
			}, false);
		}

		protected override void ApplyChanges(RefNullable<bool> editedData)
		{
			if (editedData == null)
				return;

			// True opens the create-new-RFI popup and false opens the popup for an existing RFI.
			if (editedData.Value)
				CreateNewRFIPopup.Instance.Show(this.issue.data, this.HandleCreatePopupComplete);
			else
				ElevateToRFIPopup.Instance.Show(this.issue.data, this.HandleElevatePopupComplete);
		}

		private void HandleCreatePopupComplete(bool isSuccess)
		{
			if (isSuccess)
				Statistics.AddStat(StatActionType.ProcoreAttachRemoteNewIssue);

			// The editor is hidden whether or not the popup succeeded; only success records a
			// statistic.
			this.Editor.Hide();
		}

		private void HandleElevatePopupComplete(bool isSuccess)
		{
			if (isSuccess)
				Statistics.AddStat(StatActionType.ProcoreAttachRemoteExistingIssue);

			this.Editor.Hide();
		}
	}
}
