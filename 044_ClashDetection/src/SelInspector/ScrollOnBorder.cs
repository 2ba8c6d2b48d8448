/*
 * Scrolls a ScrollRect while the pointer sits near or past the edges of an area, as during a drag.
 * The area is shrunk by a fraction of its size on each side. When the pointer is outside that
 * inner rectangle, each OnMouseHover call moves the normalized position by the speed divided by
 * the content size, clamped to 0..1. The scroll direction of each axis is kept in horScrolling and
 * verScrolling. When a direction changes, the scroll is rebuilt and OnUpdateState fires.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace SelInspector
{
	public class ScrollOnBorder
	{
		public const   float		DefaultAreaPercent	= 0.1f;
		private UnityEngine.UI.ScrollRect targetScroll;
		private RectTransform		area;
		private float				percent;
		private bool				horizontal;
		private bool				vertical;
		private float				speed;
		/// <summary>
		/// -1 means scrolling toward the start, 1 toward the end and 0 idle; verScrolling uses the
		/// same values.
		/// </summary>
		public int horScrolling;
		public int verScrolling;
		public System.Action OnUpdateState;
		private bool isStateDirty;

		private bool lockGestureByVertical;
		private bool lockGestureByHorizontal;

		public ScrollOnBorder(UnityEngine.UI.ScrollRect scroll, RectTransform area, float areaPercent, 
			bool hor, bool ver, float scrollSpeed = 40f, 
			bool lockGestureByVertical = false, bool lockGestureByHorizontal = false) 
		{
			targetScroll		= scroll;
			this.area			= area;
			percent				= areaPercent;
			horizontal			= hor;
			vertical			= ver;
			speed				= scrollSpeed;
			this.lockGestureByVertical = lockGestureByVertical;
			this.lockGestureByHorizontal = lockGestureByHorizontal;
		}

		public void OnMouseHover(Vector2 uiMousePos) {
			// Reset on each call, so only a direction change during this call triggers the rebuild
			// and event.
			isStateDirty = false;
			if (vertical)
			{
				CheckVertical(uiMousePos);
			}
			if (horizontal)
			{
				CheckHorizontal(uiMousePos);
			}
			if (isStateDirty)
			{
				targetScroll.Rebuild(CanvasUpdate.MaxUpdateValue);
				OnUpdateState?.Invoke();
			}
		}

		private void CheckHorizontal(Vector2 mouse) {
			Vector2 gMouse	= UnityHelpersShared.AdoptUIToScreen(mouse);
			Rect contentArea = GetContentArea();
			if (!CanScroll(gMouse, contentArea)) {
				return;
			}

			float		newValue = targetScroll.horizontalNormalizedPosition;
			// Step in normalized units: with speed 40 and content 800 wide, each call moves 0.05
			// of the scroll range.
			float		delta	 = speed / targetScroll.content.rect.width;
			int prevScrolling = horScrolling;
			horScrolling = 0;
			// The pointer is converted to the same space as the area borders, which include the UI
			// scale.
			if (gMouse.x < contentArea.xMin)
			{
				newValue -= delta;
				horScrolling = -1;
			}
			else if (gMouse.x > contentArea.xMax)
			{
				newValue += delta;
				horScrolling = 1;
			}

			if (prevScrolling != horScrolling)
			{
				isStateDirty = true;
			}

			newValue = Mathf.Clamp01(newValue);

			targetScroll.horizontalNormalizedPosition = newValue;
		}

		/// <summary>
		/// Example: area at x 500 with pivot 0.5, width 400, UI scale 1 and percent 0.05. The raw
		/// edges 300 and 700 move in by 20, to 320 and 680.
		/// </summary>
		private (float left, float right) GetLeftAndRightBorder() {
			float	ax	= area.position.x;
			float	dx	= area.rect.width * UnityHelpersShared.ui3Scale;
			float	l	= ax - area.pivot.x * dx + dx * percent;
			float	r	= ax + (1f - area.pivot.x) * dx - dx * percent;
			return (l, r);
		}

		private void CheckVertical(Vector2 mouse) {
			Vector2	gMouse	= UnityHelpersShared.AdoptUIToScreen(mouse);
			Rect contentArea = GetContentArea();
			if (!CanScroll(gMouse, contentArea)) {
				return;
			}

			float	value	= targetScroll.verticalNormalizedPosition;
			float	delta	= speed / targetScroll.content.rect.height;
			int prevScrolling = verScrolling;
			verScrolling = 0;
			if (gMouse.y < contentArea.yMin) {
				value -= delta;
				verScrolling = -1;
			} else if (gMouse.y > contentArea.yMax) {
				value += delta;
				verScrolling = 1;
			}

			value = Mathf.Clamp01(value);

			targetScroll.verticalNormalizedPosition = value;

			// On a vertical direction change the vertical layout input is also recalculated; the
			// horizontal path only marks the state dirty.
			if (prevScrolling != verScrolling)
			{
				isStateDirty = true;
				targetScroll.CalculateLayoutInputVertical();
			}
		}

		private (float bottom, float top) GetBottomAndTopBorder() {
			float	ay	= area.position.y;
			float	dy	= area.rect.height * UnityHelpersShared.ui3Scale;
			float	b	= ay - area.pivot.y * dy + dy * percent;
			float	t	= ay + (1f - area.pivot.y) * dy - dy * percent;
			return (b, t);
		}

		/// <summary>
		/// Combines both shrunk border pairs into one rectangle. An areaPercent of 0.5 or more
		/// gives zero or negative size.
		/// </summary>
		private Rect GetContentArea()
		{
			var (l, r) = GetLeftAndRightBorder();
			var (b, t) = GetBottomAndTopBorder();
			return new Rect(l, b, r - l, t - b);
		}

		/// <summary>
		/// Without locks, scrolling is allowed anywhere. A lock blocks both axes while the pointer
		/// is beyond the inner rectangle on the locked axis. For example, a vertical lock stops
		/// horizontal scrolling while the pointer is above or below it.
		/// </summary>
		private bool CanScroll(Vector2 mousePosition, Rect contentArea)
		{
			bool mousePosOutByVertical() => mousePosition.y < contentArea.yMin || mousePosition.y > contentArea.yMax;
			bool mousePosOutByHorizontal() => mousePosition.x < contentArea.xMin || mousePosition.x > contentArea.xMax;
			
			if(lockGestureByVertical && mousePosOutByVertical())
				return false;
			
			if(lockGestureByHorizontal && mousePosOutByHorizontal())
				return false;
			
			return true;
		}

	}
}
