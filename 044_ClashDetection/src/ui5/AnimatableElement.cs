/*
 * Base for animations that act on a UI RectTransform. Awake caches the element and its nearest
 * parent Canvas. Reset hooks the animation start and finish events, so the canvas turns
 * pixel-perfect off while animating and back on afterwards, and positions are not snapped to whole
 * pixels while they move.
 */
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class AnimatableElement : Animatable5
    {
        public RectTransform Element { get; protected set; }

        public Canvas Canvas { get; protected set; }

        protected bool PixelPerfect
        {
            set
            {
                // A nested canvas ignores its own pixelPerfect unless overridePixelPerfect is set,
                // while the root canvas uses its own setting directly.
                if (!Canvas.isRootCanvas)
                {
                    Canvas.overridePixelPerfect = true;
                }

                Canvas.pixelPerfect = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            Element = this.transform as RectTransform;
            Canvas = this.GetComponentInParent<Canvas>();
        }

        public override void Reset()
        {
            base.Reset();

            AnimationStarted += DisablePixelPerfect;
            AnimationFinished += EnablePixelPerfect;
        }

        protected virtual void EnablePixelPerfect()
        {
            PixelPerfect = true;
        }

        protected virtual void DisablePixelPerfect()
        {
            PixelPerfect = false;
        }
    }
}
