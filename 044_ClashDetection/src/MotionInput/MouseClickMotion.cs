/*
 * Raises a ray event when the chosen mouse button is pressed and released without the pointer
 * moving far, ignoring presses that begin over hovered UI.
 */
using UnityEngine;

namespace MotionInput
{
	public sealed class MouseClickMotion : MotionBase
	{
		private const int MinMouseButton = 0;
		private const int MaxMouseButton = 10;

		[SerializeField] [Range(MinMouseButton, MaxMouseButton)] private int _mouseButtonNum;

		private Vector2? mouseDownPos;

		private void LateUpdate()
		{
			Vector2 mousePosition = GetMousePosition();

			if (Input.GetMouseButtonDown(_mouseButtonNum) && !IsBlocked())
			{
				mouseDownPos = mousePosition;
			}

			// The press position is cleared on release even when the pointer moved too far, so a
			// drag ends without a click.
			if (mouseDownPos != null && !Input.GetMouseButton(_mouseButtonNum))
			{
				if (!IsFarFromMouseDown(mouseDownPos, in mousePosition))
				{
					var ray = aux.UnityHelpersShared.GetRayFromMouse();
					RaiseMotionEvent(this, new RayRef(ray));
				}

				mouseDownPos = null;
			}
		}

		private bool IsBlocked()
		{
			return UIHelper.IsAnyElementHovered;
		}
	}
}
