/*
 * Animates an iGUI holder's opacity between visibleAlpha and hidedAlpha. OriginalState, exposed as
 * Transparent, picks the direction: when it is true the values run from visibleAlpha toward
 * hidedAlpha, and when false they run the other way. Awake names UpadateAlpha as the per-step
 * callback, which writes each value to the holder.
 */
using UnityEngine;
using application.logic;
using iGUI;

namespace ui.common
{
    public class TransparencyAnimation : Animatable
    {
        protected float FromAlpha => OriginalState ? visibleAlpha : hidedAlpha;
        protected float TargetAlpha => !OriginalState ? visibleAlpha : hidedAlpha;

        protected override object From => FromAlpha;
        protected override object Target => TargetAlpha;

        protected override bool HideInOriginalState => hideWhenTransparence;

        [SerializeField] private float visibleAlpha = 1;
        [SerializeField] private float hidedAlpha;
        [SerializeField] private bool hideWhenTransparence;

        public bool Transparent
        {
            get { return OriginalState; }
            set { OriginalState = value; }
        }
        
        protected override void Awake()
        {
            base.Awake();
            onUpdateName = "UpadateAlpha";
            easeType = iTweeniGUI.EaseType.easeInOutQuad;

            // With hideWhenTransparence set, a holder that starts disabled counts as already in
            // the original state, so the starting state matches a hidden holder.
            if (hideWhenTransparence)
            {
                this._originalState = !this.Holder.enabled;
            }
        }

        private void UpadateAlpha(float alpha)
        {
            Holder.opacity = alpha;
        }

        protected override void SetFrom()
        {
            Holder.setOpacity(FromAlpha);
        }

        protected override void SetTarget()
        {
            Holder.setOpacity(TargetAlpha);
        }

        /// <summary>
        /// Screen changes are ignored; only Transparent changes the state.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
           
        }
    }
}
