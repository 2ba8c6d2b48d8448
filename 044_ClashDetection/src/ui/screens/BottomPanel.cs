/*
 * Moves the bottom edge of both layout roots up by the panel height while the panel is visible,
 * and back to zero when it is hidden.
 */
using iGUI;
using UnityEngine;

namespace ui.screens {
	public sealed class BottomPanel : ChildHolderPanel {
		public static BottomPanel Instance => aux.Singleton<BottomPanel>.Instance;
		[SerializeField]
		private iGUIElement ui3LayoutRoot;

		[SerializeField]
		private RectTransform ui5LayoutRoot;

		private const int bottomPanelHeight = 48;
		
		protected override void VisibilityChanged() {
			var height = Visible ? bottomPanelHeight : 0;
			var margin = ui3LayoutRoot.margin;
			margin.bottom = height;
			ui3LayoutRoot.setMargin(margin);
			// Setting offsetMin also resets the left inset to 0.
			ui5LayoutRoot.offsetMin = new Vector2(0, height);
		}
	}
}
