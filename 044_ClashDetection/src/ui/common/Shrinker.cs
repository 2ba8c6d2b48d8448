/*
 * Resizes its holder to a requested size, never below minimalSize, and refreshes the holder's rect
 * only when a dimension actually changed.
 */
using UnityEngine;

namespace ui.common
{
	public class Shrinker : AreaController
	{
		[SerializeField]
		public Vector2 minimalSize;

		public void Resize(Vector2 size)
		{
			if (Holder == null)
			{
				return;
			}
			size.x = Mathf.Max(minimalSize.x, size.x);
			size.y = Mathf.Max(minimalSize.y, size.y);
			bool resizeHolder = false;
			
			// Approximately keeps float noise from triggering a refresh.
			if (!Mathf.Approximately(Holder.positionAndSize.width, size.x))
			{
				Holder.positionAndSize.width = size.x;
				resizeHolder = true;
			}

			if (!Mathf.Approximately(Holder.positionAndSize.height, size.y))
			{
				Holder.positionAndSize.height = size.y;
				resizeHolder = true;
			}
		
			if (resizeHolder)
			{
				Holder.refreshRectSelf();
			}
		}
	}
}
