/*
 * Adapts the height-aware list builder to an iGUI scroll view: content height, scroll offset and
 * area height are read from and written to that view.
 */
namespace ui6
{
	using iGUI;
	using UnityEngine;

	public class CustomHeightListBuilderIGUI : CustomHeightListBuilder
	{
		[SerializeField]
		private iGUIScrollView scrollView = default;

		public void SetScrollContainerPassive(bool passive)
		{
			iGUIHelper.SetScrollsContainerPassive(scrollView, passive);
		}

		protected override float GetContentHeight() => scrollView.rect.height;
		protected override float GetScrollPosition() => scrollView.scrollPosition.y;
		protected override void SetScrollPosition(float pos) => scrollView.setVerticalScrollPosition(pos);
		/// <summary>
		/// After the base class updates visibility, the current areaHeight is pushed to the scroll
		/// view and its rect is refreshed.
		/// </summary>
		protected override void RefreshElementsVisibility()
		{
			base.RefreshElementsVisibility();
			SetAreaHeight(areaHeight);
		}

		protected override void SetAreaHeight(float areaHeight)
		{
			scrollView.areaHeight = areaHeight;
			scrollView.refreshRect();
		}
	}
}
