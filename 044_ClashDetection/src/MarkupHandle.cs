/*
 * Selection handle for markup. It tints its fill to fillSelected when selected and white
 * otherwise, and reads and writes its position through its container element.
 */
using iGUI;
using UnityEngine;

public class MarkupHandle : MonoBehaviour, markup.ISelectionHandle, markup.IRecyclable
{
	[SerializeField] iGUIElement container;
	[SerializeField] Color fillSelected;
	[SerializeField] iGUIPanel fill;
	public void ToggleSelection(bool selected)
	{
		fill.backgroundColor = selected ? fillSelected : Color.white;
	}

	public void SetPosition(Vector2 pos)
	{
		container.setPosition(pos);
	}

	public Vector2 getPosition()
	{
		return container.positionAndSize.position;
	}

	public void Recycle()
	{
		this.Recycle(true);
	}
}
