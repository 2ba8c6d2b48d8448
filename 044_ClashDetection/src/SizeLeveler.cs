/*
 * Each frame while visible, resizes its own rect to the width and height of two reference rects,
 * using the screen size for any reference left unassigned.
 */
using UnityEngine;

public sealed class SizeLeveler : MonoBehaviour
{
	[SerializeField]
	private RectTransform widthReferense;

	[SerializeField]
	private RectTransform heightReferense;

	private RectTransform rectTransform;

	private void Start()
	{
		rectTransform = transform as RectTransform;
	}

	private void Update()
	{
		if (!UIHelper.IsVisible(rectTransform))
			return;

		SynchronizeRect();
	}

	private void SynchronizeRect()
	{
		float rW = widthReferense?.rect.width ?? Screen.width;
		// Resizes only on a real difference, to avoid needless layout changes.
		if (!Mathf.Approximately(rectTransform.rect.width, rW))
		{
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rW);
		}

		float rH = heightReferense?.rect.height ?? Screen.height;
		if (!Mathf.Approximately(rectTransform.rect.height, rH))
		{
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rH);
		}
	}
}
