/*
 * Column cell with three states: nothing shown, a marker for several custom types, or one custom
 * type's name shown through IssueTypeView.
 */
using UnityEngine;
using vim;

namespace ClashDetection.ResultsPanel
{
	public class IssueCustomTypeColumnElement : ColumnElement
    {
		[SerializeField]
		private IssueTypeView customTypeView;

		[SerializeField]
		private GameObject multipleView;

		[SerializeField]
		private StaticTooltip tooltip;

		/// <summary>
		/// Only the empty state clears the tooltip; the other two leave its text as it was.
		/// </summary>
		public void RefreshAsEmptyView()
		{
			multipleView.SetActive(false);
			customTypeView.gameObject.SetActive(false);

			tooltip.Text = string.Empty;
		}

		public void RefreshAsMultipleView()
		{
			multipleView.SetActive(true);
			customTypeView.gameObject.SetActive(false);
		}

		public void RefreshAsCommonView(in Marker.CustomType customType)
		{
			multipleView.SetActive(false);
			customTypeView.gameObject.SetActive(true);

			customTypeView.Refresh(customType.Name);
		}
    }
}
