using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6 {

	public class DoubleClickHelper {
		public event Action OnClick;
		public event Action OnDoubleClick;

		const float doubleclickThreshold = 0.3f;

		float lastClickTime = 0;

		/// <summary>
		/// Uses unscaled time, so time scale changes do not affect it. The timestamp is not updated
		/// on a double click, so another click within 0.3 s of the first counts as a double click
		/// too.
		/// </summary>
		void HandleClick() {
			if ( Time.unscaledTime - lastClickTime < doubleclickThreshold ) {
				OnDoubleClick?.Invoke();
			} else {
				OnClick?.Invoke();
				lastClickTime = Time.unscaledTime;
			}
		}

		/// <summary>
		/// Takes the caller's subscribe and unsubscribe for its click event, since a delegate passed
		/// by value cannot be added to. Drops any earlier subscription first.
		/// </summary>
		public void Refresh( Action<Action> subscribe, Action<Action> unsubscribe ) {
			Clear();
			subscribe( HandleClick );
			this.clearAction = () => unsubscribe( HandleClick );
		}

		/// <summary>
		/// Drops any earlier subscription first.
		/// </summary>
		public void Refresh( Button.ButtonClickedEvent unityBtnClick ) {
			Clear();
			unityBtnClick.AddListener( HandleClick );
			this.clearAction = () => unityBtnClick.RemoveListener( HandleClick );
		}

		Action clearAction = null;

		/// <summary>
		/// Resets the timer so the next click is never a double click.
		/// </summary>
		public void Clear() {
			clearAction?.Invoke();
			lastClickTime = 0;
		}
	}
}
