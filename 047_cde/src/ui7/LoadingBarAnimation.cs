/*
 * Drives an indeterminate loading bar. StartAnimation shows the holder and opens a cancellation
 * source, and while that source exists Update loops time through curves that set the fill's left
 * edge, right edge and alpha. StopAnimation waits for the current cycle to finish, then releases
 * the source and hides the holder. Disabling the component releases the source, which halts the
 * animation at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui7
{
    public sealed class LoadingBarAnimation : UIBehaviour
    {
        [SerializeField] private GameObject holder;
        [SerializeField] private Image fillImage;

        [Header("Parameters")]
        [SerializeField] private AnimationCurve leftEdgeAnimationCurve;
        [SerializeField] private AnimationCurve widthAnimationCurve;
        [SerializeField] private AnimationCurve alphaAnimationCurve;
        [Space]
        [SerializeField] private float animationDuration = 3f;

        private float startTime;
        private float elapsedTime;
        /// <summary>
        /// A non-null source doubles as the "animation running" flag that Update and StartAnimation
        /// check.
        /// </summary>
        private CancellationTokenSource animationTokenSorce;

        private void ReleaseAnimationToken()
        {
            animationTokenSorce?.Dispose();
            animationTokenSorce = null;
        }

        private bool IsAnimationActive => animationTokenSorce != null;

        protected override void OnDisable()
        {
            base.OnDisable();
            // Releasing the source here stops Update from animating while the object is inactive.
            ReleaseAnimationToken();
        }

        public void StartAnimation()
        {
            // A second start is ignored, so the cycle timing is not reset.
            if (animationTokenSorce != null)
                return;

            holder.SetActive(true);

            // Linked to the application token, so shutting down the app cancels a pending stop
            // delay.
            animationTokenSorce = CancellationTokenSource
                .CreateLinkedTokenSource(
                    CancellationToken.None, 
                    ProjectHelperShared.ApplicationCancellationToken);

            startTime = Time.realtimeSinceStartup;
            elapsedTime = 0f;
        }

        public async Task StopAnimation()
        {
            try
            {
                // This is true when the source is null or already cancelled. The finally block
                // still runs, so the bar is hidden either way.
                if (animationTokenSorce?.IsCancellationRequested != false)
                    return;

                // Waits out the rest of the current cycle so the bar completes its pass. With a
                // duration of 3 and an elapsed time of 1.2, the wait is ceil(1800) = 1800 ms.
                var delayMs = Mathf.CeilToInt((animationDuration - elapsedTime) * 1000f);
                await Task.Delay(delayMs, animationTokenSorce.Token);
            }
            catch (TaskCanceledException)
            { }
            finally
            {
                // Runs on normal completion, cancellation or early return, so the holder never
                // stays visible after a stop.
                ReleaseAnimationToken();
                holder.SetActive(false);
            }
        }

        private void Refresh(float t)
        {
            // t is in [0,1). The curves map it to normalized anchors, so anchorMin.x is the left
            // edge and anchorMax.x is the right edge of the fill.
            var leftEdge = leftEdgeAnimationCurve.Evaluate(t);
            fillImage.rectTransform.anchorMin = new Vector2(leftEdge, 0);

            var width = widthAnimationCurve.Evaluate(t);
            fillImage.rectTransform.anchorMax = new Vector2(width, 1);

            var alpha = alphaAnimationCurve.Evaluate(t);
            var fillImageColor= fillImage.color;
            fillImageColor.a = alpha;
            fillImage.color = fillImageColor;
        }

        private void Update()
        {
            if(IsAnimationActive)
            {
                // Real time is used, so a paused timeScale does not freeze the bar. The modulo
                // loops it: at 7.5 s with a duration of 3, elapsed is 1.5 and t is 0.5.
                elapsedTime = (Time.realtimeSinceStartup - startTime) % animationDuration;
                var t = elapsedTime / animationDuration;
                Refresh(t);
            }
        }
    }
}
