/*
 * Drives a three-state update button that shows a static graphic at rest, a processing graphic
 * while work runs and an applied graphic afterwards. Animate switches to processing. When the
 * processing animation finishes, the applied graphic and animation take over. When the applied
 * animation finishes, the button returns to the static graphic. Stop only deactivates the
 * processing animation and does not itself change which graphic is enabled.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace root
{
    public sealed class UpdateButtonAnimationController : MonoBehaviour
    {
        [Header("Elements")]
        [SerializeField] private Graphic staticElement;
        [SerializeField] private Graphic processingElement;
        [SerializeField] private Graphic appliedElement;

        [Header("Animations")]
        [SerializeField] private Animatable5 processingAnimation;
        [SerializeField] private Animatable5 appliedAnimation;

        private void Start()
        {
            // Reset runs before the handlers are attached, so the button starts out showing only
            // the static graphic.
            Reset();
            processingAnimation.AnimationFinished += () =>
            {
                staticElement.enabled = false;
                processingElement.enabled = false;
                appliedElement.enabled = true;
                appliedAnimation.IsActive = true;
            };
            appliedAnimation.AnimationFinished += () =>
            {
                // The applied animation is switched off before Reset so it is inactive again for
                // the next Animate cycle.
                appliedAnimation.IsActive = false;
                Reset();
            };
        }

        private void Reset()
        {
            staticElement.enabled = true;
            processingElement.enabled = false;
            appliedElement.enabled = false;
        }

        public void Animate()
        {
            staticElement.enabled = false;
            processingElement.enabled = true;
            appliedElement.enabled = false;
            processingAnimation.IsActive = true;
        }

        public void Stop()
        {
            processingAnimation.IsActive = false;
        }
    }
}
