/*
 * Polls input each frame while active to act as a press-and-hold button. Pressing the mouse or the
 * hotkey over the area fires OnClick once. Holding for longer than clickDuration then fires
 * OnPressing every frame. Leaving the area cancels the hold.
 */
using System;
using aux;
using UnityEngine;

public class ContiniousButton5 : MonoBehaviour
{
	[SerializeField]
	private RectTransform clickArea;

	[NonSerialized]
	public KeyCode hotkey;

	[NonSerialized]
	private float clickDuration = 0.35f;

	[NonSerialized]
	private DateTime lastMouseDown;

	[NonSerialized]
	private bool mousePressOnArea;

	[NonSerialized]
	private bool active;

	public void SetPressActive(bool active)
	{
		this.active = active;
	}

	public event Action OnClick;

	public event Action OnPressing;

	private void Update()
	{
		if (!active)
		{
			return;
		}
		Vector2 mouse = Input.mousePosition;
		// Holding the hotkey counts as being over the area, even when the pointer is elsewhere.
		bool flag = IsMouseOver(mouse) || Input.GetKey(hotkey);
		if (!flag)
		{
			mousePressOnArea = false;
		}
		if ((Input.GetMouseButtonDown(0) || Input.GetKeyDown(hotkey)) && flag)
		{
			mousePressOnArea = true;
			lastMouseDown = DateTime.Now;
			this.OnClick?.Invoke();
		}
		// For example, a press at t=0 gives OnPressing on every frame from just after 0.35 s while
		// the button is still held.
		if (mousePressOnArea && (Input.GetMouseButton(0) || Input.GetKey(hotkey)) && flag && (DateTime.Now - lastMouseDown).TotalSeconds > (double)clickDuration)
		{
			this.OnPressing?.Invoke();
		}
	}

	private bool IsMouseOver(Vector2 mouse)
	{
		return clickArea.gameObject.activeInHierarchy && clickArea.RectangleContainsScreenPoint(mouse);
	}
}
