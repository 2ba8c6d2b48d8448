/*
 * Each frame copies the target's anchored position onto this RectTransform on the axes enabled by
 * x and y, and writes only when an enabled axis has actually changed.
 */
using UnityEngine;

public class SyncPositions : MonoBehaviour
{
	[SerializeField]
	private RectTransform target;
	[SerializeField]
	private bool x;
	[SerializeField]
	private bool y;

	private RectTransform rectTransform;

	private void Awake()
	{
		rectTransform = transform as RectTransform;
	}

	private void Update()
	{
		if (target == null)
		{
			return;
		}

		var pos = rectTransform.anchoredPosition;
		if (x)
		{
			pos.x = target.anchoredPosition.x;
		}

		if (y)
		{
			pos.y = target.anchoredPosition.y;
		}

		// && binds tighter than ||, so each axis is compared only when it is enabled.
		if (x && !Mathf.Approximately(rectTransform.anchoredPosition.x, pos.x) ||
			y && !Mathf.Approximately(rectTransform.anchoredPosition.y, pos.y))
		{
			rectTransform.anchoredPosition = pos;
		}
	}
}
