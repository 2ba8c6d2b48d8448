/*
 * Extra message-box button that is configured, shown, recolored and placed below a message rect.
 */
using UnityEngine;

public interface IExtraActionButton
{
	void Refresh(cde.messageBox.ButtonConfig buttonConfig);
	void SetVisible(bool visible);
	void UpdateColorStyle(Color? newColor);
	void SetPositionBellow(RectTransform msgRect);
}
