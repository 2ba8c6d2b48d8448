/*
 * Long-press mode that fires OnTouchUp each tick once TouchClicks3D reports no touch.
 */
using System;
using UnityEngine;

public class LongPressingMode : TouchClicks3D.IMode
{
	public event Action OnTouchUp;

	public void Activate()
	{
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		if (!TouchClicks3D.TouchPosUI().HasValue)
		{
			this.OnTouchUp?.Invoke();
		}
	}
}
