/*
 * The zone variant of the location tag list: it reads zone tags and is labelled with the zone
 * filter name.
 */
using aux;
using System;
using vim;

namespace info
{
	public sealed class IssueZoneListSingleInfo : IssueLocationListSingleInfo
	{
		/// <summary>
		/// Chooses the location property the base class reads and passes to the click handler.
		/// </summary>
		protected override IssueLocationPropType propType => IssueLocationPropType.Zone;
		public IssueZoneListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<IssueLocationPropType, string> clickHandler) : base(issue, clashId, clickHandler)
		{
		}

		public override string GetFieldName() => aux.UserText.Filters_Zone;
	}

}
