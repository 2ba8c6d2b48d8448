using UnityEngine;
using UnityEngine.UI;

namespace Notifications
{
	/// <summary>
	/// Notification animation which changes root anchors to show and hide it.
	/// There is possible to cut additional parts for animation using custom rect mask.
	/// </summary>
	public class ExpandNotificationAnimator : BaseNotificationAnimator
	{
		[SerializeField] 
		[Header("Expand")]
		private RectTransform root;
		
		[SerializeField]
		private Anchors collapsedAnchors;
		
		[SerializeField]
		private Anchors expandedAnchors;

		[SerializeField]
		private bool useRectMask;

		private RectMask2D rectMask;

		/// <summary>
		/// The value can leave the 0 to 1 range if the curve does, and the anchors then
		/// extrapolate.
		/// </summary>
		protected override void SetAnimationValue(float value)
		{
			// calculate the anchors using linear interpolation for evaluated animation progress
			var minAnchor = Vector2.Lerp(collapsedAnchors.min, expandedAnchors.min, value);
			var maxAnchor = Vector2.Lerp(collapsedAnchors.max, expandedAnchors.max, value);

			// use rect mask if enabled
			if (useRectMask && rectMask == null)
			{
				rectMask = root.GetComponent<RectMask2D>();
			}
			
			// Masking pads the mask by anchor fractions of the root size and leaves the root
			// anchors alone. For example, a 200-wide root with min x 0.25 gives 50 left padding.
			if (useRectMask)
			{
				// update min/max anchor with rect mask by adding padding using anchors margin

				var size = root.rect.size;
				float left = size.x * minAnchor.x;
				float bottom = size.y * minAnchor.y;
				float right = size.x * (1 - maxAnchor.x);
				float top = size.y * (1 - maxAnchor.y);

				rectMask.padding = new Vector4(left, bottom, right, top);
			}
			else
			{
				// simple change anchors
				
				root.anchorMin = minAnchor;
				root.anchorMax = maxAnchor;
			}
		}

		/// <summary>
		/// Editor menu action that captures the current root anchors as the collapsed state.
		/// </summary>
		[ContextMenu(nameof(SaveAnchorsAsCollapsed))]
		private void SaveAnchorsAsCollapsed()
		{
			collapsedAnchors = new Anchors(root);
		}

		[ContextMenu(nameof(SaveAnchorsAsExpanded))]
		private void SaveAnchorsAsExpanded()
		{
			expandedAnchors = new Anchors(root);
		}

		private void Reset()
		{
			root = GetComponent<RectTransform>();
		}

		[System.Serializable]
		private struct Anchors
		{
			public Vector2 min;
			public Vector2 max;

			public Anchors(RectTransform rectTransform)
			{
				min = rectTransform.anchorMin;
				max = rectTransform.anchorMax;
			}
		}
	}
}
