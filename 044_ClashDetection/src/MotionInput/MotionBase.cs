/*
 * Base for input sources that report a ray through MotionEvent. Subclasses detect a gesture and
 * call RaiseMotionEvent, and filter sources subscribe to another source's event.
 */
using System;
using UnityEngine;

namespace MotionInput
{
	public abstract class MotionBase : MonoBehaviour
	{
		protected void RaiseMotionEvent(object sender, RayRef ray)
		{
			MotionEvent?.Invoke(sender, ray);
		}

		protected static Vector2 GetMousePosition()
		{
			return aux.UnityHelpersShared.ScreenMousePosition;
		}

		protected static bool IsFarFromMouseDown(Vector2? mouseDownPos, in Vector2 mouse)
		{
			if (!mouseDownPos.HasValue)
			{
				return false;
			}

			// This is a squared distance. A pointer that moved more than 5 UI units since the
			// press counts as far, and with no press position the result is never far.
			float cSqrDistance = 25;
			Vector2 mouseUIPos = aux.UnityHelpersShared.AdoptScreenToUI(mouse);
			Vector2 mouseDownUIPos = aux.UnityHelpersShared.AdoptScreenToUI(mouseDownPos.Value);
			return (mouseUIPos - mouseDownUIPos).sqrMagnitude > cSqrDistance;
		}

		public event EventHandler<RayRef> MotionEvent;
	}

	public sealed class RayRef : EventArgs
	{
		public Ray ray;

		public RayRef(Ray ray)
		{
			this.ray = ray;
		}
	}
}
