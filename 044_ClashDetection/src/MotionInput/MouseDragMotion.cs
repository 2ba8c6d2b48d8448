/*
 * Turns a held mouse button into a drag. Each frame, Update checks for a press, then a release,
 * then a hold, and raises start, stop and per-frame motion events with a ray from the 3D camera. A
 * press over a UI element, or one made while left Control is held, starts nothing.
 */
using UnityEngine;

namespace MotionInput
{
    public sealed class MouseDragMotion : ContinuousMotionBase
    {
        private const int MinMouseButton = 0;
        private const int MaxMouseButton = 10;

        [SerializeField, Range(MinMouseButton, MaxMouseButton)]
        private int _mouseButtonNum;

        private bool _inDrag;

        public override void CancelMotion()
        {
            _inDrag = false;
        }

        void Update()
        {
            if (Input.GetMouseButtonDown(_mouseButtonNum) && !UIHelper.IsAnyElementHovered && !Input.GetKey(KeyCode.LeftControl))
            {
                _inDrag = true;
                RaiseMotionStartEvent(this, CalculateData(false));
            }

            // A press and release in the same frame raise start and then stop, with no motion
            // event between them.
            if (_inDrag && Input.GetMouseButtonUp(_mouseButtonNum))
            {
                _inDrag = false;
                RaiseMotionStopEvent(this, CalculateData(true));
            }

            if (_inDrag)
            {
                RaiseMotionEvent(this, CalculateData(true));
            }
        }

        RayRef CalculateData(bool includeOffset)
        {
            var position = aux.UnityHelpersShared.Camera3dMousePosition;
            // Start rays use the raw position, while stop and drag rays raise it by 80 on y when
            // the current input is a finger touch.
            if (includeOffset && InputHelper.IsCurrentFingerTouch)
            {
                position.y += 80f;
            }
            var ray = aux.UnityHelpersShared.Camera3d.ScreenPointToRay(position);
            return new RayRef(ray);
        }
    }
}
