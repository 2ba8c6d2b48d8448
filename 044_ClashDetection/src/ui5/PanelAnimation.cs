/*
 * Animates a RectTransform's anchored position. Awake names updateHolderPosition as the per-step
 * callback, From and Target expose the two Vector2 ends, and SetFrom and SetTarget snap the
 * element straight to either end.
 */
using UnityEngine;

namespace ui5
{
    public abstract class PanelAnimation : AnimatableElement
    {
        protected override void Awake()
        {
            base.Awake();
            onUpdateName = "updateHolderPosition";
        }

        protected virtual Vector2 FromPosition { get; set; }

        protected virtual Vector2 TargetPosition { get; set; }

        public virtual void updateHolderPosition(Vector2 position)
        {
            Element.anchoredPosition = position;
        }

        /// <summary>
        /// The positions are boxed as object because the base works with untyped endpoints.
        /// </summary>
        protected override object From => FromPosition;

        protected override object Target => TargetPosition;
        
        protected override void SetFrom()
        {
            updateHolderPosition(FromPosition);
        }

        protected override void SetTarget()
        {
            updateHolderPosition(TargetPosition);
        }
    }
}
