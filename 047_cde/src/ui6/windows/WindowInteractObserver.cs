/*
 * Wraps another gesture handler, passing every call and result through unchanged, and raises
 * OnInteracted when a press lands inside the given RectTransform. Only Press looks at the point;
 * the event fires before the inner handler runs and whatever that handler returns.
 */
using System;
using aux;
using ui6;
using UnityEngine;

namespace ui6.windows
{
	public class WindowInteractObserver : IAdvancedGestureHandler
	{
		public event Action OnInteracted;
        public WindowInteractObserver(RectTransform rt, IAdvancedGestureHandler internalHandler)
		{
			this.rt = rt;
			this.internalHandler = internalHandler;
		}

		/// <summary>
		/// Hit testing uses the RectangleContainsUIPoint extension on the stored RectTransform.
		/// </summary>
		private bool IsInteract(Vector2 mouse) => rt.RectangleContainsUIPoint(mouse);

		public bool Press(Vector2 mouse)
		{
			if (IsInteract(mouse))
			{
				OnInteracted?.Invoke();
            }
			// Forwarded even when the press is outside the rect, so the inner handler sees every
			// press.
			return internalHandler.Press(mouse);
		}

		public bool Wheel(Vector2 center, float value)
		{
			return internalHandler.Wheel(center, value);
		}

		public void PressUp()
		{
			internalHandler.PressUp();
		}

		public bool RightClick(Vector2 mouse)
		{
			return internalHandler.RightClick(mouse);
		}

		public bool BlockMouseDown(Vector2 mouse)
		{
			return internalHandler.BlockMouseDown(mouse);
		}

		public bool Click(Vector2 mouse)
		{
			return internalHandler.Click(mouse);
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return internalHandler.DoubleClick(mouse);
		}

		public bool Hover(Vector2 mouse)
		{
			return internalHandler.Hover(mouse);
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			return internalHandler.DragStart(mouseFrom, delta);
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			internalHandler.Drag(mouseFrom, delta);
		}

		public void FinishDrag()
		{
			internalHandler.FinishDrag();
		}

        public bool ZoomGesture(Vector2 center, float value)
        {
            return internalHandler.ZoomGesture(center, value);
        }

        private RectTransform rt;
		private IAdvancedGestureHandler internalHandler;
	}
}
