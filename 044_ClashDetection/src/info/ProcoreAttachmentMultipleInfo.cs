using System.Linq;
using aux;
using vim;

namespace info
{
	/// <summary>
	/// Information and editor for the Procore RFI attachments in multiple select mode.
	/// Shows a hint text, and a toggle button that the user can click to elevate or de-elevate all the selected issues to/from a Procore RFI.
	/// </summary>
	public class ProcoreAttachmentMultipleInfo : BaseInfoField<IssueInfoData.MultiRFIAttachment>, IRespondToIssueFieldChange
	{
		private readonly IssuesHolder issues;

		// Value set to true means all the issues will change to being elevated
		public RefNullable<bool> ChangedValue { get; private set; }

		public ProcoreAttachmentMultipleInfo(IssuesHolder issues)
		{
			this.issues = issues;
			this.ChangedValue = null;

			// We need to refresh the data if new issues are added
			this.issues.OnListUpdated += this.Issues_OnListUpdated;

			this.Init();
		}

		/// <summary>
		/// Does the pending change apply to this Issue?
		/// It applies only if it changes the Issue's current state and the user has the rights to attach or detach it.
		/// </summary>
		public bool CanApplyChangesTo(MarkerComponent issue)
		{
			if (ChangedValue == null)
				return false;

			// An issue already in the target state is skipped, e.g. detaching a set where one
			// issue was never elevated leaves that one untouched.
			if (ChangedValue.Value == ProcoreHelper.IsProcore(issue.data))
				return false; //Already isn't change

			if (ChangedValue.Value) //Will attach
			{
				if (!ProcoreHelper.HasRightsToAttachIssueToProcore(issue.data))
					return false; //No permission
			}
			else if (!ProcoreHelper.HasRightsToDetachIssueFromProcore(issue.data))
				return false; //No permission

			return true;
		}

		/// <summary>
		/// The list got updated. Refresh the data so we display the right things from the start.
		/// </summary>
		private void Issues_OnListUpdated()
		{
			RefreshData();
		}

		protected override IssueInfoData.MultiRFIAttachment BuildViewData()
		{
			State state = GetCurrentState();

			string mainCaption;
			string btnCaption;
			string hintCaption;

			var btnInteractable = true;

			//Main Caption - The main text showing all at a glance - i.e. "Elevated", "Not Elevated" or "Multiple"
			//Btn Caption - The toggle caption - i.e. "Elevate", "Detach" or "Cancel"
			//Hint Caption - A hint that shows up at at the end of the field row - i.e. "Elevate All Issues to Procore RFI"

			switch (state)
			{
				case State.NoneElevated:
					btnCaption = UserText.Elevate;
					hintCaption = UserText.ElevateAllToSingleRFI;
					mainCaption = UserText.NotElevated;
					// The button is enabled only if the user may act on every selected issue, even
					// though CanApplyChangesTo filters issues one by one when applying.
					btnInteractable = issues.list.All(x => ProcoreHelper.HasRightsToAttachIssueToProcore(x.data));
					break;
				case State.AllElevated:
					btnCaption = UserText.Detach;
					hintCaption = UserText.DetachIssueFromProcore;
					mainCaption = UserText.ElevatedToRFI;
					btnInteractable = issues.list.All(x => ProcoreHelper.HasRightsToDetachIssueFromProcore(x.data));
					break;
				case State.WillElevateAll:
					btnCaption = UserText.Cancel;
					hintCaption = UserText.CancelElevate;
					mainCaption = UserText.ElevateAll;
					break;
				case State.WillDetachAll:
					btnCaption = UserText.Cancel;
					hintCaption = UserText.CancelDetach;
					mainCaption = UserText.DetachAll;
					break;
				// Reached only in the Multiple state, since the pending states have their own
				// cases; a mixed set can only be detached, not elevated.
				default:
					btnCaption = UserText.Detach;
					hintCaption = UserText.DetachMultipleIssuesFromProcore;
					mainCaption = UserText.Multiple;
					btnInteractable = issues.list.All(x => ProcoreHelper.HasRightsToDetachIssueFromProcore(x.data));
					break;
			}


			return new IssueInfoData.MultiRFIAttachment()
			{
				isSelected = ChangedValue != null,
				isInteractable = btnInteractable,
				ClickHandler = this.HandleClick,
				btnCaption = btnCaption,
				hintCaption = hintCaption,
				mainCaption = mainCaption,
			};
		}

		private void HandleClick()
		{
			//What am I changing to?
			State state = GetCurrentState();

			switch (state)
			{
				case State.NoneElevated:
					ChangedValue = new RefNullable<bool>(true); //Now everything will be elevated
					break;
				case State.AllElevated:
				case State.Multiple:
					//Remove the elevation from all issues
					Trace.Confirmation(
					   issues.list.Count > 1 ? UserText.DetachFromProcoreWarningMultiple : UserText.DetachFromProcoreWarning, 
						UserText.Yes, 
						UserText.No, 
						this.HandleDetachMultipleConfirmation);
					break;
				// WillElevateAll also falls through to here, so a second click on Elevate cancels
				// the pending change instead of flipping it.
				case State.WillDetachAll:
				default:
					ChangedValue = null;
					break;
			}

			//Need to refresh the whole section since I might change the status
			if (GetCurrentState() != state)
				RefreshData();

		}

		//After confirming detach all
		private void HandleDetachMultipleConfirmation(bool isConfirmed)
		{
			if (isConfirmed)
			{
				ChangedValue = new RefNullable<bool>(false);
				RefreshData();
			}
		}

		private enum State
		{
			NoneElevated,
			AllElevated,
			Multiple, //Could be empty list - either way, no value
			WillElevateAll,
			WillDetachAll,
		}


		/// <summary>
		/// What's my real result?
		/// </summary>
		private State GetCurrentState()
		{
			GetCurrentValue(out RefNullable<bool> totalValue, out bool isMultiple);

			//After adjustment
			if (ChangedValue == null)
			{
				if (isMultiple)
					return State.Multiple;

				// Reached only when every issue agrees, so totalValue is non-null here.
				if (!totalValue.Value)
					return State.NoneElevated;

				return State.AllElevated;
			}
			else
			{
				if (!ChangedValue.Value)
					return State.WillDetachAll;

				return State.WillElevateAll;
			}
		}


		/// <summary>
		/// Does my pending change apply to all of the issues, or am I a mix, with no single value applying to all?
		/// </summary>
		private void GetCurrentValue(out RefNullable<bool> totalValue, out bool isMultiple)
		{
			totalValue = null;

			// An empty selection counts as mixed, so the state is Multiple and totalValue stays
			// null; HasData is false in that case.
			if (issues.list.Count == 0)
			{
				isMultiple = true;
				return;
			}

			bool sameBaseValue = true;
			if (ChangedValue != null)
			{
				totalValue = ChangedValue;
			}
			else
			{
				sameBaseValue = IsSameFields(issues, out var baseValue);
				if (sameBaseValue)
					totalValue = baseValue;
			}

			isMultiple = !sameBaseValue;

			// totalValue is cleared so callers never read a value for a mixed set.
			if (isMultiple)
				totalValue = null;
		}

		/// <summary>
		/// Are all of the Issues currently elevated, or are none of them elevated?
		/// </summary>
		private bool IsSameFields(IssuesHolder issues, out RefNullable<bool> sameData)
		{
			sameData = null;
			var isSame = ListUtil.IsSameFields(issues.list,
				getter: s => //First get the data
				{
					// Any issue whose procore data is present counts as elevated.
					return s.data.procore != null;
				},
				isEqual: (val1, val2) => //Then compare between all values
				{
					return val1 == val2;
				},
				out bool baseValue);

			if (isSame)
				sameData = new RefNullable<bool>(baseValue);

			return isSame;
		}

		public override bool HasData => this.issues.list.Count != 0;

		public override string GetFieldName()
		{
			return "ProcoreAttachmentMultipleInfo";
		}

		public void HandleFieldChanged(System.Collections.Generic.List<IssueChange> changes)
		{
			if (MarkersHelperShared.IssuesHaveChange(issues.list, Marker.Field.Procore, changes))
				RefreshData();
		}

		public void SaveDataToContainer(MultiEditIssuesOpenData data)
		{
			// The pending change is stored here, so it survives when the multi-edit view is closed
			// and opened again.
			data.ProcoreAttachmentValue = this.ChangedValue;
		}


		public void RefreshDataFromContainer(MultiEditIssuesOpenData data)
		{
			this.ChangedValue = data.ProcoreAttachmentValue;
			this.RefreshData();
		}
	}
}
