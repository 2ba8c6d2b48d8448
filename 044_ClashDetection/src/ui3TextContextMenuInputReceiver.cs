/*
 * Offers a text context menu for whichever TextControl currently holds focus, ignoring the mouse
 * position. With no focused control, it returns false and a null context.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui.text;

public class ui3TextContextMenuInputReceiver : TextContextMenuReceiver
{
	public override bool TryReceiveContextMenu(Vector2 mouseUIPos, out ITextContextMenuContext context)
	{
		context = null;

		if (TryDetectInputField(mouseUIPos, out var inputField))
		{
			context = new ui3TextContextMenuInputContext(inputField);
		}

		return context != null;
	}

	bool TryDetectInputField(Vector2 mouseUIPos, out TextControl inputField)
	{
		inputField = aux.Singleton<FocusManager>.Instance.FocusedControl;

		return inputField != null;
	}
}
