namespace ui6
{
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// The Unity ScrollRect component corrects ScrollRect.verticalNormalizedPosition component while content resizes. It breaks behaviors of persist scrolls on UI events. 
	/// This component solves the problem.
	/// </summary>
	[RequireComponent(typeof(ScrollRect))]
	public class ScrollViewNormalizer : MonoBehaviour
	{
		[SerializeField] private ScrollRect scroll = default;

		float cachedYPos = 0.0f;
		
		void Awake()
		{
			if (scroll == null)
			{
				scroll = this.GetComponent<ScrollRect>();
			}
			// Starts from the current position so the first resize cannot jump back to the top.
			cachedYPos = scroll.verticalNormalizedPosition;
		}

		void Update()
		{
			// Saved every frame, so a resize restores the position of the last frame.
			cachedYPos = scroll.verticalNormalizedPosition;
		}

		void OnRectTransformDimensionsChange()
		{
			// Puts back the saved position after a resize changes it.
			if (scroll.verticalNormalizedPosition != cachedYPos)
			{
				scroll.verticalNormalizedPosition = cachedYPos;
			}
		}
	}
}
