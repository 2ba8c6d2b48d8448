/*
 * Payload classes for mouse move, wheel, and left or right button presses and releases, carrying
 * pixel and normalized positions filled by the sender.
 */
using UnityEngine;
using ralveto;

public class MouseMove : EventBase<MouseMove>
{
	public Vector3 pixelDelta;
	public Vector3 normalizedDelta;
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;

	/// <summary>
	/// The text covers only the pixel fields and leaves out the normalized ones.
	/// </summary>
	public override string ToString()
	{
		return string.Format("MouseMove, pixelDelta: {0}, pixelPosition: {1}", pixelDelta, pixelPosition);
	}
}

public class MouseWheel : EventBase<MouseWheel>
{
	public float delta;

	public override string ToString()
	{
		return string.Format("MouseWheel, delta: {0}", delta);
	}
}

public class MouseLeftDown : EventBase<MouseLeftDown>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseLeftUp : EventBase<MouseLeftUp>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseRightDown : EventBase<MouseRightDown>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}

public class MouseRightUp : EventBase<MouseRightUp>
{
	public Vector3 pixelPosition;
	public Vector3 normalizedPosition;
}
