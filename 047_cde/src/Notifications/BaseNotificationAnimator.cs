using UnityEngine;

namespace Notifications
{
    /// <summary>
    /// Provides the base interface for notification animation
    /// </summary>
    public abstract class BaseNotificationAnimator : MonoBehaviour
    {
        [SerializeField] 
        [Header("Animation")]
        private float animationDuration = 0.5f;

        [SerializeField]
        private AnimationCurve animationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        private float animationTime;
        private float animationProgress;
        
        private bool animationInProgress;
        private bool animationIsHiding;

        /// <summary>
        /// Receives the curve-evaluated progress, not the raw progress.
        /// </summary>
        protected abstract void SetAnimationValue(float value);

        /// <summary>
        /// Counts as hidden only after a hide has fully reached zero; a notification that was never
        /// shown reports false.
        /// </summary>
        public bool IsHidden => animationIsHiding && animationProgress <= 0f;
        public bool IsAnimating => animationInProgress;

        /// <summary>
        /// Starts the animation from current animation progress and shows notification
        /// </summary>
        public void Show()
        {
            // Time restarts at 0, so a show after a partial hide jumps back to the curve start and
            // then plays forward.
            animationTime = 0f;
            animationIsHiding = false;
            animationInProgress = true;
        }

        /// <summary>
        /// Immediately shows notification at all without animation
        /// </summary>
        [ContextMenu(nameof(ShowImmediate))]
        public void ShowImmediate()
        {
            animationIsHiding = false;
            animationInProgress = false;
            animationTime = animationDuration;
            SetAnimationProgress(1f);
        }

        /// <summary>
        /// Starts the animation from current animation progress and hides notification
        /// </summary>
        public void Hide()
        {
            // if the time animation time is higher duration the Hide will not affect animation
            animationTime = Mathf.Min(animationTime, animationDuration);
            animationIsHiding = true;
            animationInProgress = true;
        }
        
        /// <summary>
        /// Immediately hides notification at all without animation
        /// </summary>
        [ContextMenu(nameof(HideImmediate))]
        public void HideImmediate()
        {
            animationIsHiding = true;
            animationInProgress = false;
            SetAnimationProgress(0f);
        }

        private void LateUpdate()
        {
            UpdateAnimation();
        }

        private void UpdateAnimation()
        {
            if (animationInProgress == false)
            {
                return;
            }
            
            // update animation progress indirectly by changing animation time
            // in that case the progress will be calculated with animation duration as progress = time / duration
            if (animationIsHiding)
            {
                // Time runs backward while hiding, so the progress falls toward 0.
                animationTime -= Time.deltaTime;
            }
            else
            {
                animationTime += Time.deltaTime;
            }
            
            // calculate the progress and update the animation value
            float animationProgress = animationTime / animationDuration;
            SetAnimationProgress(animationProgress);

            // stop the animation when the animation is finished
            animationInProgress = animationProgress > 0f && animationProgress < 1f;
        }

        /// <summary>
        /// Sets the animation progress (from 0 to 1) directly without changing animation time.
        /// Further, this value will be used to evaluate animation progress using the animation curve.
        /// </summary>
        /// <param name="progress">Animation progress from 0 to 1</param>
        private void SetAnimationProgress(float progress)
        {
            // Clamping keeps the curve input within 0 to 1 even when time overshoots.
            animationProgress = Mathf.Clamp01(progress);
            SetAnimationValue(animationCurve.Evaluate(animationProgress));
        }
    }
}
