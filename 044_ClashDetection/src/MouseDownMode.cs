/*
 * Tracks one mouse button from press to release. On release it reports whether the pointer left
 * the drag threshold at any point, and whether the camera was moved with keys meanwhile.
 */
using System;
using UnityEngine;
using static MouseClicks3D;

public class MouseDownMode : IMode
{
	private readonly int mouseIndex;
	private readonly float sqrDragThreshold;
	public event Action<bool> OnMouseUpStatic;
	public event Action<bool> OnMouseUpAfterDrag;

	private bool userMovedCameraWithKeys;
	private bool dragDetected;

	private Vector2 mouseDownPos;

	public MouseDownMode(int mouseIndex, float sqrDragThreshold)
	{
		this.sqrDragThreshold = sqrDragThreshold;
		this.mouseIndex = mouseIndex;
	}

	/// <summary>
	/// Records the press position and checks once right away, so a release in the same frame is
	/// still reported.
	/// </summary>
	public void Activate()
	{
		userMovedCameraWithKeys = false;
		dragDetected = false;
		mouseDownPos = GetMousePosUI();
		Tick();
	}

	public void Close()
	{
	}

	public void Tick()
	{
		var mouseCurrent = GetMousePosUI();

		// Drag detection latches: once the pointer passes the threshold, returning to the press
		// point still ends as a drag.
		if (!dragDetected)
			dragDetected = DetectDrag(mouseDownPos, mouseCurrent, sqrDragThreshold);

		if (IsMouseUp(mouseIndex))
		{
			if (dragDetected)
				OnMouseUpAfterDrag?.Invoke(userMovedCameraWithKeys);
			else
				OnMouseUpStatic?.Invoke(userMovedCameraWithKeys);
		}
	}

	public void HandleUserMovedCameraWithKeys()
	{
		userMovedCameraWithKeys = true;
	}
}
