/*
 * Wraps another continuous motion and forwards its stop and motion events unchanged, but filters
 * its start: a start whose ray hits a UI element cancels the wrapped motion instead of being
 * raised. Enabling this component enables the wrapped motion, and disabling it cancels any motion
 * in progress and disables the wrapped one.
 */
using UnityEngine;

namespace MotionInput
{
    public class StartMotionBlocker : ContinuousMotionBase
    {
        readonly UIRaycaster _raycaster = new UIRaycaster();

        [SerializeField]
        private ContinuousMotionBase _motion;

        private void Awake()
        {
            _motion.MotionStartEvent += MotionStartHandler;
            _motion.MotionStopEvent += (x, y) => RaiseMotionStopEvent(this, y);
            _motion.MotionEvent += (x, y) => RaiseMotionEvent(this, y);
        }

        public override void CancelMotion()
        {
            _motion.CancelMotion();
        }

        private void OnEnable()
        {
            _motion.enabled = true;
        }

        private void OnDisable()
        {
            _motion.CancelMotion();
            _motion.enabled = false;
        }

        void MotionStartHandler(object sender, RayRef data)
        {
            if (_raycaster.Raycast(data.ray, out var info))
            {
                _motion.CancelMotion();
            }
            else
            {
                RaiseMotionStartEvent(this, data);
            }
        }
    }
}
