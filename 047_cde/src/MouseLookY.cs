/*
 * Vertical look component that stores pitch as a negated angle and clamps it to
 * minimumY..maximumY.
 */
using System;
using UnityEngine;

[Serializable]
public class MouseLookY : MouseLook
{
	[NonSerialized]
	public float rotation;

	public float minimumY = -60F;

	public float maximumY = 60F;

	public void ApplyTransform()
	{
		rotation = -transform.localEulerAngles.x;
	}

	/// <summary>
	/// Wraps once into ±180, then clamps; 350 becomes −10 and stays −10.
	/// </summary>
	public float ClampRotation(float rotation)
	{
		if (rotation > 180f)
		{
			rotation -= 360;
		}
		else if (rotation < -180)
		{
			rotation += 360;
		}

		rotation = Mathf.Clamp(rotation, minimumY, maximumY);
		return rotation;
	}
}
