/*
 * Polls the mouse while no button is held. It reports a left or right press, movement beyond the
 * threshold, or otherwise how long the pointer has stayed still. Only one of these is raised per
 * Tick.
 */
using System;
using UnityEngine;
using static MouseClicks3D;
public class MouseHoverMode : IMode
{
	private readonly int leftMouseIndex;
	private readonly int rightMouseIndex;
	private readonly float sqrDragThreshold;

	public event Action<float> OnMouseStaticDuration;
	public event Action OnMouseMoved;
	public event Action OnLeftMouseDown;
	public event Action OnRightMouseDown;

	private float timeWhenMouseStopped;
	private Vector2 positionWhenMouseStopped;

	public MouseHoverMode(int leftMouseIndex, int rightMouseIndex, float sqrDragThreshold)
	{
		this.leftMouseIndex = leftMouseIndex;
		this.rightMouseIndex = rightMouseIndex;
		this.sqrDragThreshold = sqrDragThreshold;
	}

	/// <summary>
	/// Starts the stillness timer at the moment the mode becomes current.
	/// </summary>
	public void Activate()
	{
		timeWhenMouseStopped = Time.time;
		positionWhenMouseStopped = GetMousePosUI();
	}

	public void Tick()
	{
		// The left button is checked before the right, so pressing both in one frame reports only
		// the left.
		if (IsMouseDown(leftMouseIndex))
		{
			OnLeftMouseDown?.Invoke();
			return;
		}

		if (IsMouseDown(rightMouseIndex))
		{
			OnRightMouseDown.Invoke();
			return;
		}

		var mouseCurrent = GetMousePosUI();

		// The reference point moves only after a move beyond the threshold. Small steps therefore
		// add up: after several 1-unit moves the distance passes 2 units and the timer restarts.
		if (DetectDrag(positionWhenMouseStopped, mouseCurrent, sqrDragThreshold))
		{
			timeWhenMouseStopped = Time.time;
			positionWhenMouseStopped = mouseCurrent;
			OnMouseMoved?.Invoke();
			return;
		}

		var duration = Time.time - timeWhenMouseStopped;
		OnMouseStaticDuration?.Invoke(duration);
	}

	public void Close()
	{
	}

	public void HandleUserMovedCameraWithKeys()
	{
	}
}
