/*
 * Re-raises the wrapped motion's events as its own, but only while this component is enabled and
 * the event's ray hits no UI element.
 */
using UnityEngine;

namespace MotionInput
{
    public sealed class BlockerMotion : MotionBase
    {
        readonly UIRaycaster _raycaster = new UIRaycaster();

        [SerializeField]
        MotionBase _motion;

        void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
        }

        void MotionEventHandler(object sender, RayRef data)
        {
            if (enabled && !_raycaster.Raycast(data.ray, out var info))
            {
                RaiseMotionEvent(this, data);
            }
        }
    }
}
