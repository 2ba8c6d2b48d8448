/*
 * Measures a UI Text's preferred width, handing the shared helper zero width and the text's
 * current height.
 */
using UnityEngine.UI;
using UnityEngine;

public static class ZTextExtensions
{
	public static float GetPreferredWidth(this Text text, string message = null)
	{
		var parentRectSize = new Vector2(0, text.rectTransform.rect.height);
		return UIHelperShared.GetPreferredWidth(text, parentRectSize, message);
	}
}
