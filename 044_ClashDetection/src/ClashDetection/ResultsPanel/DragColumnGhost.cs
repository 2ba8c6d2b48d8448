/*
 * Serializable helper for the ghost image shown while dragging a column. The anchor is moved in
 * world space, the visual child is resized, and the anchor's GameObject is toggled only when the
 * active state changes.
 */
using System;
using UnityEngine;

namespace ClashDetection.ResultsPanel 
{
	[Serializable]
	public class DragColumnGhost
	{
		[SerializeField] private RectTransform ghostAnchor;
		[SerializeField] private RectTransform ghostVisual;

		private bool isActive;
		private Vector2 anchorPos;

		public void SetPosition(Vector2 position)
		{
            ghostAnchor.position = position;
		}

		public void SetSize(Vector2 size)
		{
			ghostVisual.sizeDelta = size;                                           
		}

		public void SetIsActive(bool value)
		{
			if (isActive != value)
			{
				isActive = value;
				ghostAnchor.gameObject.SetActive(value);
            }
		}
	}
}
