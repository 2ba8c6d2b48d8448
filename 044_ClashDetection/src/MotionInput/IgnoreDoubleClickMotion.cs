/*
 * Forwards clicks from another motion source but drops the second click of a quick pair, so a
 * double click produces one event.
 */
using UnityEngine;

namespace MotionInput
{
	public sealed class IgnoreDoubleClickMotion : MotionBase
	{
		[SerializeField] private MotionBase _motion;

		private float _lastClickTime;

		private bool waitingForDoubleClick = true;

		private const float doubleClickInterval = 0.35f;

		private void Awake()
		{
			_motion.MotionEvent += MotionEventHandler;
			// Clearing the flag lets the very first click pass whatever _lastClickTime holds.
			ResetClicks();
		}

		private void OnDestroy()
		{
			if (_motion != null)
			{
				_motion.MotionEvent -= MotionEventHandler;
			}
		}

		private void MotionEventHandler(object sender, RayRef e)
		{
			if (base.enabled)
			{
				// Example: clicks at 1.00s and 1.20s. The first passes and arms the flag. The
				// second is 0.20s later (under 0.35), so it is dropped and clears the flag, which
				// lets a third click pass.
				if (waitingForDoubleClick && Time.time - _lastClickTime < doubleClickInterval)
				{
					waitingForDoubleClick = false;
				}
				else
				{
					waitingForDoubleClick = true;
					RaiseMotionEvent(this, e);
				}

				_lastClickTime = Time.time;
			}
		}

		private void ResetClicks()
		{
			waitingForDoubleClick = false;
		}
	}
}
