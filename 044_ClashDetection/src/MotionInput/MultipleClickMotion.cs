/*
 * Counts events from another motion source and raises one event once the configured number arrive,
 * each within the delay of the previous one. Holding left Control skips counting.
 */
using UnityEngine;

namespace MotionInput
{
	public sealed class MultipleClickMotion : MotionBase
	{
		private const int MinClickCount = 2;
		private const int MaxClickCount = 5;

		private const float MinDelay = 0.1f;
		private const float MaxDelay = 1f;

		[SerializeField] [Range(MinClickCount, MaxClickCount)] private int _clickCount = MinClickCount;

		[SerializeField] [Range(MinDelay, MaxDelay)] private float _clickDelay = MinDelay;

		[SerializeField] private MotionBase _motion;

        private int _currentClickCount;

		private float _lastClickTime;

		private void Awake()
		{
			_motion.MotionEvent += MotionEventHandler;
			ResetClicks();
		}

		private void OnDestroy()
		{
			if (_motion)
			{
				_motion.MotionEvent -= MotionEventHandler;
			}
		}
		
		private void MotionEventHandler(object sender, RayRef e)
		{
			if (!enabled) return;
			if (Input.GetKey(KeyCode.LeftControl)) return;
			// Example with count 2 and delay 0.1s: events at 5.00 and 5.08 give counts 1 then 2
			// and fire. A gap over 0.1s restarts the count at 1.
			if (Time.time - _lastClickTime > _clickDelay)
			{
				_currentClickCount = 0;
			}

			_currentClickCount++;
			if (_currentClickCount == _clickCount)
			{
				// Resetting after firing makes a further click start a new sequence instead of
				// counting past the target.
				ResetClicks();
				RaiseMotionEvent(this, e);
			}

			_lastClickTime = Time.time;
		}

		private void ResetClicks()
		{
			_currentClickCount = 0;
			// Time.time minus a negative delay exceeds the delay, so the next event always
			// restarts counting.
			_lastClickTime = -_clickDelay;
		}
	}
}
