/*
 * Animates a LayoutCorrector's target element between its initial anchored position and the
 * corrected one over 0.3 seconds, using the PanelAnimation base for the motion. From Start onward
 * the corrector's DPI scale follows RetinaSupport. A correction is set up by taking the current
 * position as the start, picking the end point and marking the animation ReadyToStart.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(LayoutCorrector))]
    public sealed class LayoutCorrectorAnimation : PanelAnimation
    {
        private LayoutCorrector corrector;
        private Vector2 fromPosition;
        private Vector2 targetPosition;

        protected override void Awake()
        {
            if (Debug.isDebugBuild)
            {
                LayoutCorrector.CallInDebugModeToPreventLinkerOptimization();
            }
            
            base.Awake();
            animationTime = 0.3f;
            AnimationStateSilent = AnimationStateEnum.Idle;
            corrector = GetComponent<LayoutCorrector>();
        }

        private void Start()
        {
            // The handler is subscribed before the first refresh, so later DPI changes also reach
            // the corrector.
            RetinaSupport.OnUiDPIScaleWasChanged += RefreshCorrector;
            RefreshCorrector();
        }

        private void ApplyCorrection(bool isCorrected)
        {
            if (corrector.TargetElement == null)
            {
                return;
            }

            // Retargets the inherited Element so PanelAnimation moves the corrector's target
            // rather than this object's own RectTransform. With isCorrected false the end point is
            // the initial position, so the animation moves the element back.
            Element = corrector.TargetElement;
            fromPosition = Element.anchoredPosition;
            var correctedPosition = corrector.AnchoredPosition;
            targetPosition = !isCorrected ? corrector.InitialAnchoredPositionOfTargetElement : correctedPosition;
            Debug.LogFormat("************************ correct layut ui5:\n" +
                            "{0}, change position: {2} => {3}, isCorrected: {1}", Element.FullName(), isCorrected,
                fromPosition,
                targetPosition);
            AnimationState = AnimationStateEnum.ReadyToStart;
        }

        private void RestorePosition()
        {
            if (corrector.TargetElement == null)
            {
                return;
            }

            // A running tween would keep writing positions after the snap below, so it is aborted
            // first.
            if (IsInTheProcessOfAnimation)
            {
                AbortAnimation();
            }

            corrector.TargetElement.anchoredPosition = corrector.InitialAnchoredPositionOfTargetElement;
            Debug.LogFormat("---------------------- restore layut ui5:\n" +
                            "{0}\n{1}", corrector.TargetElement.FullName(),
                corrector.InitialAnchoredPositionOfTargetElement);
        }

        private void RefreshCorrector()
        {
            corrector.DpiScale = RetinaSupport.uiDPIScale;
        }

        protected override Vector2 FromPosition
        {
            get => fromPosition;
        }

        protected override Vector2 TargetPosition
        {
            get => targetPosition;
        }
    }
}
