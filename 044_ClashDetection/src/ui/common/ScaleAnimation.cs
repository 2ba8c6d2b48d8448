/*
 * Animates the holder's scale between 1 and 0 with an ease-in-out quad tween, applied through
 * setScale at each step, with OriginalState choosing the direction.
 */
using application.logic;
using UnityEngine;

namespace ui.common
{
    public class ScaleAnimation : Animatable
    {
        protected float visibleScale;
        protected float hidedScale;

        protected override void Awake()
        {
            base.Awake();

            onUpdateName = "setScale";
            easeType = iTweeniGUI.EaseType.easeInOutQuad;
            visibleScale = 1f;
            hidedScale = 0f;
            _originalState = false;
        }

        protected float FromScale
        {
            get
            {
                return visibleScale;
            }
        }

        protected float TargetScale
        {
            get
            {
                return hidedScale;
            }
        }

        protected override object From
        {
            get
            {
                // With OriginalState set, the tween runs from 1 to 0; otherwise it runs from 0 to
                // 1. Target is always the opposite end.
                return (OriginalState) ? visibleScale : hidedScale;
            }
        }

        protected override object Target
        {
            get
            {
                return (OriginalState) ? hidedScale : visibleScale;
            }
        }

        protected override bool HideInOriginalState
        {
            get
            {
                return false;
            }
        }

        protected override void SetFrom()
        {
            // From is typed as object, so the cast unboxes the float stored there.
            Holder.setScale((float)From);
        }

        protected override void SetTarget()
        {
            Holder.setScale((float)Target);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        public override void Reset()
        {
            base.Reset();
            _originalState = false;
            // After the base reset, the holder is shown at full scale with OriginalState false,
            // which makes From 0.
            Holder.setScale(visibleScale);
        }
    }
}
