/*
 * Hover handler that resets the cursor to default and always claims the hover.
 */
using UnityEngine;


public class HoverNoneHandler : EmptyGestureHandler2
{
	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.DEFAULT);
		return true;
	}
}
