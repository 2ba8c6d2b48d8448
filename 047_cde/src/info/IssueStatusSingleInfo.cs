/*
 * Shows an issue's status, including its custom workflow status name when custom statuses are
 * available. The status is edited from a list built for the workflow in force. The field reacts to
 * both status fields and takes its edit permission from an access checker built for the issue, not
 * from a single edit operation. A warning tied to the current custom status takes precedence over
 * the usual warning check. Applying sends the chosen status string to the shared helper and
 * ignores null.
 */
using System.Collections.Generic;
using System.Linq;
using vim;


namespace info
{
	public sealed class IssueStatusSingleInfo:
		SingleIssueEditInfoField<IssueInfoData.Status, IssueInfoData.StatusEdit, string> 
	{
		public IssueStatusSingleInfo(MarkerComponent issue) : base(issue,
			Marker.Field.Status | Marker.Field.CustomStatus,
			new IssueStatusAccessChecker(issue.data)
		)
		{ }


		protected override IssueInfoData.Status BuildViewData()
		{
			aux.TypeHelperShared.LogTask("REV-21195");
			vim.Marker marker = this.marker;
			// When the custom status API is absent, the name stays null and the helper is not
			// called.
			string customStatusName = CustomStatusHelper.api != null ? CustomStatusHelper.GetStatus(marker)?.Name : null;
			return new IssueInfoData.Status()
			{
				customStatusName = customStatusName,
				isAutoClosed = marker.StatusIsAuto,
				isInherited = false,
				IsMultiple = false,
				baseData = GetBaseViewData()
			};
		}

		protected override IssueInfoData.StatusEdit GetEditData()
		{
			// Computed once, so the list filtering and the editor's canClose flag agree.
			bool canClose = MarkersHelperShared.CanCloseIssue(marker);
			var availableStatuses = IssueStatusSingleInfo.GetAvailableStatuses(marker, canClose);
			return new IssueInfoData.StatusEdit
			{
				availableStatuses = availableStatuses,
				canClose = canClose,
				canSelectNone = false,
				OnReturn = HandleEditComplete,
				OnCancel = HandleEditCancel,
			};
		}
		public override string GetFieldName() => aux.UserText.Status;
		protected override WarningButtonClickDelegate CheckForWarnings()
			=> (CustomStatusHelper.GetWarningForCurrentStatus(marker)) ?? base.CheckForWarnings();

		protected override void ApplyChanges(string editedData)
		{
			if (editedData != null)
				MarkersHelperShared.ChangeStatus(marker, editedData);
		}

		/// <summary>
		/// Choices depend on how many workflow types are visible. With several, the issue's
		/// workflow is used, or the default type's if it has none, and done-category statuses are
		/// hidden unless the user may close. With one, its statuses are offered, filtered the same way.
		/// With none, the list is empty.
		/// </summary>
		private static IEnumerable<vim.Marker.CustomStatus> GetAvailableStatuses(vim.Marker marker, bool canClose)
		{
			// Materialised, so the types can be counted and then read without querying again.
			var visibleTypes = CustomStatusHelper.GetAllVisibleTypes().ToArray();
			int typesCount = visibleTypes.Length;
			if (typesCount > 1)
			{
				var currentType = CustomStatusHelper.GetCustomWorkflow(marker) ??
				               CustomStatusHelper.GetCustomWorkflow(CustomStatusHelper.GetAllVisibleTypes().First(t => t.IsDefault));
				IEnumerable<Marker.CustomStatus> statuses = CustomStatusHelper.GetCustomStatuses(currentType);
				if (!canClose)
					statuses = statuses.Where(s => !CustomStatusHelper.IsDoneCategory(s));
				return statuses;
			}
			if (typesCount == 1)
			{
				// With exactly one visible type, FirstOrDefault yields that type.
				IEnumerable<Marker.CustomStatus> statuses = CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(visibleTypes.FirstOrDefault()));
				if (!canClose)
					statuses = statuses.Where(s => !CustomStatusHelper.IsDoneCategory(s));
				return statuses;
			}
			return Enumerable.Empty<vim.Marker.CustomStatus>();
		}
	}
}
