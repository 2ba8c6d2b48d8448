/*
 * Touch mode that polls a delegate every Tick and raises OnTouchDown with the touch position
 * whenever the delegate returns one.
 */
using System;
using UnityEngine;
using static TouchClicks3D;

public class NoTouchMode : IMode
{
	private readonly Func<Vector2?> isTouchDown;

	public NoTouchMode(Func<Vector2?> isTouchDown)
	{
		this.isTouchDown = isTouchDown;
	}
	public event Action<Vector2> OnTouchDown;


	/// <summary>
	/// Checks right away, so a touch already down when the mode starts is reported at once.
	/// </summary>
	public void Activate()
	{
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		var touch = isTouchDown();
		if (touch != null)
			OnTouchDown(touch.Value);
	}
}
