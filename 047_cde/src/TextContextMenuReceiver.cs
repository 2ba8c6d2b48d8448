/*
 * Base for handlers that can claim a UI position and hand back the menu context to show there.
 */
using UnityEngine;

public abstract class TextContextMenuReceiver
{
    public abstract bool TryReceiveContextMenu(Vector2 mouseUIPos, out ITextContextMenuContext context);
}
