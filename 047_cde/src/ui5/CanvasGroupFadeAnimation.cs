/*
 * Fades a CanvasGroup's alpha from fromAlpha to toAlpha when activated, with iTween calling
 * SetAlpha by name on each update. Deactivation snaps the alpha to alphaWhenDisable.
 */
using UnityEngine;

namespace ui5
{
    public class CanvasGroupFadeAnimation : Animatable5
    {
        [SerializeField]
        private CanvasGroup canvasGroup;
        [SerializeField, Range(0f, 1f)]
        private float fromAlpha;
        [SerializeField, Range(0f, 1f)]
        private float toAlpha;
        [SerializeField, Range(0f, 1f)]
        private float alphaWhenDisable = 1f;
        
        protected override object From => fromAlpha;
        protected override object Target => toAlpha;

        public override bool IsActive
        {
            get { return base.IsActive; }
            set
            {
                base.IsActive = value;
                // This runs after the base aborts any running fade, whose end applies toAlpha, so
                // the disable alpha is what remains.
                if (value == false)
                    SetAlpha(alphaWhenDisable);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            loopType = iTween.LoopType.none;
            // nameof keeps the update message name in step with the method.
            onUpdateName = nameof(SetAlpha);
        }

        private void SetAlpha(float value)
        {
            canvasGroup.alpha = value;
        }
        
        protected override void SetFrom() => SetAlpha(fromAlpha);

        protected override void SetTarget() => SetAlpha(toAlpha);
    }
}
