/*
 * Hover fallback that sets the cursor from Clicks3D and always claims the hover.
 */
using UnityEngine;


public class HoverHandlerFallback3D : EmptyGestureHandler
{
	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(Clicks3D.cursor);
		return true;
	}
}
