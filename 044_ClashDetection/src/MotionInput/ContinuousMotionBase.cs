/*
 * Adds start and stop events around the repeated motion event, and a CancelMotion hook that lets a
 * listener end a motion early; subclasses raise the events through the protected helpers.
 */
using System;

namespace MotionInput
{
    public abstract class ContinuousMotionBase : MotionBase
    {
        public event EventHandler<RayRef> MotionStartEvent;
        public event EventHandler<RayRef> MotionStopEvent;
        public abstract void CancelMotion();

        protected void RaiseMotionStartEvent(object sender, RayRef ray)
            => MotionStartEvent?.Invoke(sender, ray);

        protected void RaiseMotionStopEvent(object sender, RayRef ray)
            => MotionStopEvent?.Invoke(sender, ray);
    }
}
