/*
 * Item for the status filter: its caption comes from the issue state or else from a custom status,
 * with an "(A) " or "(M) " prefix added when IsAuto is set. The order key is data.Order.
 */
using ClashDetection.ResultsPanel;
using ui6;
using vim;

namespace ClashDetection
{
	public sealed class StatusFilterItemPresenter : ListItemPresenter6<ClashStatusDropdownItem, AggregateClashStatus>
	{
		public StatusFilterItemPresenter(ClashStatusDropdownItem prefab, AggregateClashStatus data) : base(prefab, data, data.Order, 32)
		{
		}

		protected override string GetCaption()
		{
			// The issue-state caption is tried first; a null result from it, or a missing
			// IssueState, falls through to the custom-status lookup.
			string caption = data.IssueState.HasValue
				? ClashDetectionDataHelper.GetCaption(data.IssueState.Value)
				: null;
			if (caption == null)
			{
				var customStatus = CustomStatusHelper.GetStatusByName(data.CustomStatusId);
				caption = customStatus.HasValue ? customStatus.Value.GetNameLocalizedIfNeeded() : null;
			}

			// Without IsAuto the caption is returned unchanged. IsAuto true prefixes
			// AutoClosedLetter and false prefixes ManuallyClosedLetter, so a status captioned
			// Closed with IsAuto true reads "(A) Closed". A null caption still gets its prefix,
			// since interpolating null adds nothing.
			return !data.IsAuto.HasValue
				? caption
				: $"({(data.IsAuto == true ? StatusFilterPresenter.AutoClosedLetter : StatusFilterPresenter.ManuallyClosedLetter)}) {caption}";
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				View.overrideHeight = height;
				// The view receives the whole status object rather than the caption.
				View.Refresh(data, IsSelected, IsToggled);
			}
		}
	}
}
