/*
 * A RectTransform that can copy another rect's pivot, size and world position, then be moved by
 * screen deltas or shown and hidden.
 */
using UnityEngine;

public class DragGhost : MonoBehaviour
{
	[SerializeField]
	private RectTransform rectTransform;

	public void RefreshByRectTransform(RectTransform rt)
	{
		rectTransform.pivot     = rt.pivot;
		rectTransform.sizeDelta = rt.rect.size;

		transform.position      = rt.position;
	}

	public void SetPosition(Vector2 position)
	{
		transform.position = position;
	}

	public void SetSize(Vector2 size)
	{
		rectTransform.sizeDelta = size;
	}

	public void Move(Vector2 delta)
	{
		// The screen-space delta is scaled by the UI DPI factor before moving.
		delta *= RetinaSupport.uiDPIScale;
		rectTransform.position += new Vector3(delta.x, delta.y, 0);
	}

	public void SetIsActive(bool value)
	{
		gameObject.SetActive(value);
	}
}
