/*
 * Lists an issue's location tags of one kind, here the level, as read-only values that can be
 * clicked. The abstract base holds the issue, the optional clash pair and the click handler. It
 * asks the shared helper for tags of the kind each subclass returns from propType, and rebuilds
 * the list when the position or clash fields change. Subclasses add only the kind and the field
 * name.
 */
using aux;
using System;
using System.Collections.Generic;
using vim;

namespace info
{
	public sealed class IssueLevelListSingleInfo : IssueLocationListSingleInfo
	{
		protected override IssueLocationPropType propType => IssueLocationPropType.Level;

		public IssueLevelListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<IssueLocationPropType, string> clickHandler) : base(issue, clashId, clickHandler)
		{
		}

		public override string GetFieldName() => aux.UserText.Filters_Level;
	}

	public abstract class IssueLocationListSingleInfo : SingleInfoField<IssueInfoData.ReadonlyList<string>>, IRespondToIssueFieldChange
	{
		private readonly vim.Marker data;
		private readonly ClashPair? clashId;
		private readonly MarkerComponent issue;
		private readonly Action<IssueLocationPropType, string> clickHandler;

		/// <summary>
		/// Init runs inside the base constructor, before any subclass constructor body, so an
		/// override must not depend on subclass fields. The shown overrides return constants.
		/// </summary>
		protected abstract IssueLocationPropType propType { get; }

		protected IssueLocationListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<IssueLocationPropType, string> clickHandler) {
			this.issue = issue;
			this.data = issue.data;
			this.clashId = clashId;
			this.clickHandler = clickHandler;

			Init();
		}

		public override bool HasData => MarkersHelperShared.HasLocationTags(data, propType, clashId);

		private void HandleValueClick(string value)
		{
			// The handler receives the tag kind along with the clicked value, so one handler can
			// serve every location list.
			clickHandler?.Invoke(propType, value);
		}
		private ICollection<string> ExtractMetas(Marker marker) => MarkersHelperShared.ExtractLocationTagsSet(marker, propType, clashId);
		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			// The tags are read from the clash items of a clash issue, else from the position
			// properties, so a change to any of these fields refreshes the list.
			if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Prop | Marker.Field.Clash | Marker.Field.RClash, changes))
				RefreshData();
		}
		/// <summary>
		/// Sealed, so every location list builds its view the same way and varies only through
		/// propType.
		/// </summary>
		protected sealed override IssueInfoData.ReadonlyList<string> BuildViewData()
		{
			// A null handler leaves OnClick null, so the values are shown without click behaviour.
			Action<string> clickAction = clickHandler != null ? HandleValueClick : (Action<string>)null;
			return new IssueInfoData.ReadonlyList<string>()
			{
				Elements = ExtractMetas(data),
				OnClick = clickAction
			};
		}
	}

}
