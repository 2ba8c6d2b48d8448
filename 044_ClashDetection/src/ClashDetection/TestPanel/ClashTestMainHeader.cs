/*
 * Main (leftmost) clash-test header whose width lives in ClashTestsColumnsHelper rather than on
 * the view, so other code reading MainHeaderWidth sees the same value.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ClashDetection.ResultsPanel;

namespace ClashDetection.TestPanel
{
	public class ClashTestMainHeader : MainHeaderBase
	{
		[SerializeField]
		private LayoutElement layoutElement;

		public override int MinWidth => ClashTestsColumnsHelper.MainHeaderMinWidth;
		public override float Width => ClashTestsColumnsHelper.MainHeaderWidth;

		public override void SetWidth(float value)
		{
			value = Mathf.Max(value, ClashTestsColumnsHelper.MainHeaderMinWidth);
			// The helper stores a rounded integer while the layout gets the unclamped float. For
			// example, 120.6 is stored as 121, but minWidth becomes 120.6.
			ClashTestsColumnsHelper.MainHeaderWidth = (int)Mathf.RoundToInt(value);
			layoutElement.minWidth = value;
		}
	}
}
