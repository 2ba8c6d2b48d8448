/*
 * The space variant of the location tag list: it reads space tags and is labelled with the space
 * filter name.
 */
using aux;
using System;
using vim;

namespace info
{
	public sealed class IssueSpaceListSingleInfo : IssueLocationListSingleInfo
	{
		/// <summary>
		/// Chooses the location property the base class reads and passes to the click handler.
		/// </summary>
		protected override IssueLocationPropType propType => IssueLocationPropType.Space;
		public IssueSpaceListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<IssueLocationPropType, string> clickHandler) : base(issue, clashId, clickHandler)
		{
		}

		public override string GetFieldName() => aux.UserText.Filters_Space;
	}

}
