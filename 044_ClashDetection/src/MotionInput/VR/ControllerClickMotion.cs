/*
 * Raises a ray event from the controller's position along its forward axis on each frame the right
 * trigger or the Xbox_X button goes down.
 */
using aux;
using UnityEngine;

namespace MotionInput.VR
{
    public sealed class ControllerClickMotion : MotionBase
    {
        [SerializeField] private Transform _controllerTransform;

		private void Update()
		{
            if (CheckDown())
			{
				// The ray is taken in the press frame, so it matches where the controller pointed
				// then.
				Ray ray = new Ray(_controllerTransform.position, _controllerTransform.forward);
                RaiseMotionEvent(this, new RayRef(ray));
            }
        }

		private static bool CheckDown()
		{
            return Singleton<XR.OpenXRControllerInput>.Instance.IsRightTrigger_Down() ||
                   Input.GetButtonDown("Xbox_X"); // emulation for standalone debug purpose
		}
    }
}
