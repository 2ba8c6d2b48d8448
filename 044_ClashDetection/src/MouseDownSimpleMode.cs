/*
 * Waits for the given mouse button to be released and then raises OnMouseUp, with no drag or
 * camera tracking.
 */
using System;
using UnityEngine;
using static MouseClicks3D;
public class MouseDownSimpleMode : IMode
{
	public event Action OnMouseUp;

	private readonly int mouseIndex;
	private Vector2 mouseDownPos;

	public MouseDownSimpleMode(int mouseIndex)
	{
		this.mouseIndex = mouseIndex;
	}

	public void Activate()
	{
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		if (IsMouseUp(mouseIndex))
			OnMouseUp?.Invoke();
	}

	public void HandleUserMovedCameraWithKeys()
	{
	}
}
