/*
 * Wraps an iGUI panel as a snap marker that can be positioned and recycled.
 */
using iGUI;
using markup;
using UnityEngine;

public class MarkupSnap : ISnap, IRecyclable
{
	iGUIPanel snap;
	public MarkupSnap(iGUIPanel snap)
	{
		this.snap = snap;
	}
	public void SetPosition(Vector2 p1)
	{
		snap.setPosition(p1);
	}

	public void Recycle()
	{
		snap.Recycle(true);
	}
}
