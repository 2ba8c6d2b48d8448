/*
 * Draws a slider's fill and thumb from the Value a subclass supplies (0 here). The short element's
 * width is set to Value and raised to 30 when its rect ends up narrower, and the thumb's x is set
 * to Value.
 */
using UnityEngine;

namespace ui
{
    public class BaseHorizontalSliderVisualizer : MonoBehaviour
    {
        [SerializeField]
        private ui.common.Element shortElement;

        [SerializeField]
        private ui.common.Element thumbElement;

        protected virtual float Value => 0;

        protected void Repaint() {
            var value = Value;

            Repaint(value);
        }

        private void Repaint(float value) {
            shortElement.setWidth(value);
            if (shortElement.rect.width < 30) {
                shortElement.setWidth(30);
            }

            var pos = thumbElement.positionAndSize.position;
            pos.x = value;
            thumbElement.setPosition(pos);
        }
    }
}
