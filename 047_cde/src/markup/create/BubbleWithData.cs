/*
 * Wraps a bubble holder with a fixed position. Showing it first moves the holder to that position
 * and then makes it visible, while animation state is passed straight through.
 */
using UnityEngine;

namespace markup.create {
	public class BubbleWithData 
	{
		private readonly IBubbleHolder bubbleHolder;

		private Vector3 bubblePos;

		public BubbleWithData(IBubbleHolder bubbleHolder, Vector3 bubblePos) {
			this.bubbleHolder = bubbleHolder;
			this.bubblePos = bubblePos;
			if (bubbleHolder == null) {

				Debug.LogError("not supported");
			}
		}

		public void SetAnimationState(bool v) {
			bubbleHolder.SetAnimationState(v);
		}

		public void SetVisible(bool v) {
			if (v) {
				bubbleHolder.SetPosition(bubblePos);
			}
			bubbleHolder.SetVisible(v);
		}
	}
}
