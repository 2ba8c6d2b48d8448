/*
 * Turns a right trigger or Xbox_X press and release into a drag. It raises start on press, a move
 * event each frame while dragging, and stop on release, each carrying the controller's current
 * forward ray.
 */
using aux;
using UnityEngine;

namespace MotionInput.VR
{
	public sealed class ControllerDragMotion : ContinuousMotionBase
	{
		[SerializeField] private Transform _controllerTransform;

		private bool _inDrag;

		/// <summary>
		/// Ends the drag without raising a stop event; move events stop from the next frame.
		/// </summary>
		public override void CancelMotion()
		{
			_inDrag = false;
		}

		private void LateUpdate()
		{
			// In a press frame, start and then a move event are both raised, because _inDrag is
			// checked after this.
			if (CheckDown())
			{
				_inDrag = true;
				RaiseMotionStartEvent(this, CalculateData());
			}

			// A release only stops a drag in progress, so a release after CancelMotion raises no
			// stop event.
			if (CheckUp() && _inDrag)
			{
				_inDrag = false;
				RaiseMotionStopEvent(this, CalculateData());
			}

			if (_inDrag)
			{
				RaiseMotionEvent(this, CalculateData());
			}
		}

		private RayRef CalculateData()
		{
			return new RayRef(new Ray(_controllerTransform.position, _controllerTransform.forward));
		}

		private bool CheckDown()
		{
			return Singleton<VRManager>.Instance.Controllers.IsRightTrigger_Down() ||
			       Input.GetButtonDown("Xbox_X"); // emulation for standalone debug purpose
		}

		private bool CheckUp()
		{
			return Singleton<VRManager>.Instance.Controllers.IsRightTrigger_Up() ||
			       Input.GetButtonUp("Xbox_X"); // emulation for standalone debug purpose
		}
	}
}
