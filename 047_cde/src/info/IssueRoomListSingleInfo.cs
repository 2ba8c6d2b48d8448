/*
 * The room variant of the location tag list: it reads room tags and is labelled with the room
 * filter name.
 */
using aux;
using System;
using vim;

namespace info
{
	public sealed class IssueRoomListSingleInfo : IssueLocationListSingleInfo
	{
		/// <summary>
		/// Chooses the location property the base class reads and passes to the click handler.
		/// </summary>
		protected override IssueLocationPropType propType => IssueLocationPropType.Room;
		public IssueRoomListSingleInfo(MarkerComponent issue, ClashPair? clashId, Action<IssueLocationPropType, string> clickHandler) : base(issue, clashId, clickHandler)
		{
		}

		public override string GetFieldName() => aux.UserText.Filters_Room;
	}

}
