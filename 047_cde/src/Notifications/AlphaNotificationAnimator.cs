/*
 * Shows and hides a notification by setting a CanvasGroup's alpha to the curve-evaluated value
 * from the base animator. Input and raycast blocking follow the alpha and turn on only above
 * interactableThreshold.
 */
using UnityEngine;

namespace Notifications
{
    /// <summary>
    /// Notification animation which use alpha property from canvas group
    /// </summary>
    public class AlphaNotificationAnimator : BaseNotificationAnimator
    {
        [SerializeField] 
        [Header("Alpha")]
        private CanvasGroup canvasGroup;
        
        [SerializeField]
        [Range(0.01f, 1f)]
        private float interactableThreshold = 0.5f;

        protected override void SetAnimationValue(float value)
        {
            canvasGroup.alpha = value;

            // The comparison is strict, so at alpha 0.5 with the default threshold the group is
            // still non-interactive.
            var interactable = value > interactableThreshold;
            canvasGroup.interactable = interactable;
            canvasGroup.blocksRaycasts = interactable;
        }

        /// <summary>
        /// Editor Reset takes the CanvasGroup from the same GameObject.
        /// </summary>
        private void Reset()
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }
    }
}
