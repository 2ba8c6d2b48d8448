/*
 * Renders one revision row on a MultistateButton and reports single and double clicks as events.
 * Refresh shows the number, author, local date and time, and a status label, and picks the button
 * state from the status flags. Reset blanks the text fields and drops subscribers before reuse.
 */
namespace ui.screens.revisions
{
	using System;
	using UnityEngine;
	using iGUI;
	using ui.common;

	[RequireComponent(typeof(MultistateButton))]
	public sealed class RevisionView : MonoBehaviour
	{
		public const float Height = 30;

		[SerializeField]
		private Element statusElement;

		[SerializeField]
		private Element revisionElement;

		[SerializeField]
		private Element authorElement;

		[SerializeField]
		private Element dateElement;

		[SerializeField]
		private Element timeElement;

		private MultistateButton Holder;

		public event Action OnSingleClick;
		private void FireSingleClick()
		{
			OnSingleClick?.Invoke();
		}

		public event Action OnDoubleClick;
		private void FireDoubleClick()
		{
			OnDoubleClick?.Invoke();
		}

		public float Y => Holder.positionAndSize.y;

		private void Awake()
		{
			Holder = GetComponent<MultistateButton>();
			Holder.clickCallback += FireSingleClick;
			Holder.doubleClickCallback += FireDoubleClick;
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date, float y, float width, int order)
		{
			Holder.positionAndSize.y = y;
			Holder.positionAndSize.width = width;
			Holder.order = order;
			// Layout fields are written first, then the content overload fills the text.
			Refresh(revision, status, author, date);
		}

		public void Refresh(long revision, RevisionModelStateEnum status, string author, DateTime date)
		{
			// The display is one-based, so revision 0 shows "1".
			revisionElement.Title = (revision + 1).ToString();
			authorElement.Title = author;
			// The same converted local time feeds both the date and the time field.
			var converted = date.ToLocalTime();
			dateElement.Title = string.Format(aux.UserText.shortDateFormating, converted);
			timeElement.Title = string.Format(aux.UserText.shortTimeFormating, converted);
			// Latest takes priority over Current. With both flags set, the latest label shows;
			// with neither, the label is empty.
			statusElement.Title = (status.HasInt(RevisionModelStateEnum.Latest)) ? aux.UserText.latestRevision : ((status.HasInt(RevisionModelStateEnum.Current)) ? aux.UserText.currentRevision : string.Empty);
			// Selected takes priority: state 2 when selected, 1 when only current, otherwise 0.
			Holder.CurrentState = (status.HasInt(RevisionModelStateEnum.Selected)) ? 2 : (status.HasInt(RevisionModelStateEnum.Current) ? 1 : 0);
		}

		public void Reset()
		{
			Holder.CurrentState = 0;
			revisionElement.Title = string.Empty;
			authorElement.Title = string.Empty;
			dateElement.Title = string.Empty;
			statusElement.Title = string.Empty;
			OnSingleClick = null;
			OnDoubleClick = null;
		}
	}
}
