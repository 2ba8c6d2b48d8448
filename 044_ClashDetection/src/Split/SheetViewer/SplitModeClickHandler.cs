/*
 * Gesture handler that reports a click only when the press and the click both happen while
 * IsActive and the press landed inside rectArea. The started flag is cleared on every Click, so
 * each click needs its own press.
 */
using aux;
using UnityEngine;

namespace Split.SheetViewer {
	public class SplitModeClickHandler : EmptyGestureHandler2 {
		public event System.Action<Vector2> OnClicked;
		
		public bool IsActive;
		
		readonly RectTransform rectArea;
		bool clickStartedInRectArea;

		public SplitModeClickHandler(RectTransform rt) => rectArea = rt;
		
		public override bool Press(Vector2 mouse) {
			if (IsActive && UnityHelpersShared.RectangleContainsUIPoint(rectArea, mouse)) {
				clickStartedInRectArea = true;
				return true;
			} else {
				return false;
			}
		}

		public override bool Click(Vector2 mouse) {
			if (IsActive && clickStartedInRectArea) {
				OnClicked?.Invoke(mouse);
				clickStartedInRectArea = false;
				return true;
			} else {
				clickStartedInRectArea = false;
				return false;
			}
		}
	}
}
