/*
 * Wraps an iGUI panel as a selection line, forwarding position, colour and alpha to it and
 * recycling the panel when released.
 */
using iGUI;
using markup;
using UnityEngine;

public class MarkupSelectionLine : ISelectionLine, IRecyclable
{
	iGUIPanel line;

	public MarkupSelectionLine(iGUIPanel line)
	{
		this.line = line;
	}
	public void SetPosition(Vector2 p1, Vector2 p2)
	{
		line.SetLinePosition(p1, p2);
	}

	public void SetSelectionColor(Color col)
	{
		line.color = col;
	}

	public void SetAlpha(float a)
	{
		line.color.a = a;
	}

	public void Recycle()
	{
		line.Recycle(true);
	}
}
