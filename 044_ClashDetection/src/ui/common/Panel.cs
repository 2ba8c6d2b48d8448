/*
 * An Animatable panel that slides its Holder area between an expanded and a minimized position.
 * The minimized flag is the animation's original state: Minimized reads and writes
 * base.OriginalState, which is stored in _minimized, and hideWhenMinimized tells the base class
 * whether to hide the panel in that state. From and Target give the animation its start and end
 * positions, and Awake registers updateHolderPosition by name as the per-step callback.
 */
namespace ui.common
{
    using UnityEngine;

    public class Panel : Animatable
    {
        [SerializeField]
        private bool hideWhenMinimized;
        [SerializeField]
        private bool _minimized;
        [SerializeField]
        protected Vector2 expandedPosition;
        [SerializeField]
        protected Vector2 minimizedPosition;

        private Vector2 previousPosition;

        protected override bool HideInOriginalState
        {
            get
            {
                return this.hideWhenMinimized;
            }
        }

        protected override bool _originalState
        {
            get
            {
                return this._minimized;
            }
            set
            {
                this._minimized = value;
            }
        }


        public virtual bool Minimized
        {
            get
            {
                return base.OriginalState;
            }
            set
            {
                base.OriginalState = value;
            }
        }

        protected override void Awake() 
        {
            base.Awake();
            this.onUpdateName = "updateHolderPosition";
        }

        protected Vector2 FromPosition
        {
            get
            {
                // The start is always the opposite of the target, so when Minimized is true the
                // panel moves from expandedPosition to minimizedPosition, and the reverse when it
                // is false.
                return this.Minimized ? this.expandedPosition : this.minimizedPosition;
            }
        }

        protected Vector2 TargetPosition
        {
            get
            {
                return this.Minimized ? this.minimizedPosition : this.expandedPosition;
            }
        }

        protected override object From
        {
            get
            {
                return this.FromPosition;
            }
        }

        protected override object Target
        {
            get
            {
                return this.TargetPosition;
            }
        }

        protected override void SetFrom()
        {
            Holder.setPosition(FromPosition);
            // previousPosition records the holder's offset from its base rect, so that each
            // animation step moves only by the difference.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void SetTarget()
        {
            Holder.setPosition(TargetPosition);
        }

        public void updateHolderPosition(Vector2 position)
        {
            // Moves by the delta from the last recorded offset and then records the new one; e.g.
            // previous (0,0), step (0,40) moves by (0,40), and a next step of (0,60) moves by
            // (0,20).
            Holder.updatePositionDiff(position - previousPosition, false);
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
        }
    }
}
