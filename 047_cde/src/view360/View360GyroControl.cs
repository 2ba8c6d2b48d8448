/*
 * Feeds gyroscope axis changes into the shared View360Controller as rotation while active.
 */
using amazon.lib;
using aux;
using UnityEngine;

namespace view360
{
	public class View360GyroControl
	{
		public static View360GyroControl Instance => LSingleton<View360GyroControl>.Instance;
		private View360Controller view360Controller;

		public bool IsActive { get; private set; }

		public View360GyroControl()
		{
			view360Controller = Singleton<View360Controller>.Instance;
			IsActive = false;
		}

		private void OnGyroWereChanged(GyroAxesChange ev)
		{

			if (!IsActive)
				return;

			// The axis y is negated into the rotation x, and the axis x becomes the rotation y.
			Vector2 rotationDelta = new Vector2(-ev.stateAxes.y, ev.stateAxes.x);
			view360Controller.ModifyRotation(rotationDelta);
		}

		public void SetActive(bool value)
		{
			IsActive = value;
			if (IsActive)
			{
				GyroscopeController.Instance.IsActivated = true;
				// Unsubscribing first keeps repeated SetActive(true) calls from registering the
				// handler twice.
				Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
				Events.Subscribe<GyroAxesChange>(OnGyroWereChanged);
			}
			else
			{
				GyroscopeController.Instance.IsActivated = false;
				Events.Unsubscribe<GyroAxesChange>(OnGyroWereChanged);
			}

		}
	}
}
