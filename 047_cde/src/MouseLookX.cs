/*
 * Horizontal look component that copies the transform's local rotation into rotation.
 */
using System;
using UnityEngine;

[Serializable]
public class MouseLookX : MouseLook
{
	[NonSerialized]
	public Quaternion rotation = Quaternion.identity;

	public void ApplyTransform()
	{
		rotation = transform.localRotation;
	}
}
