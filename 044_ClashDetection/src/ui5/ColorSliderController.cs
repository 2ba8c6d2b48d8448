/*
 * Connects a GetColorInRect control to the shared base colour and brightness. The gradation rect
 * draws the base colour, and the picker position follows the combined colour. User moves on the
 * picker go through ChangeModel, which raises OnColorWasChanged for the owning screen.
 */
using uCP;
using UnityEngine;

namespace ui5
{
    /// <summary>
    /// A slider, that controls rgb/hsv sliders in color picker screen
    /// </summary>
    [RequireComponent(typeof(GetColorInRect))]
    public sealed class ColorSliderController : ColorPropertyController
    {
        private GetColorInRect _colorPicker;

        [SerializeField]
        private GradationRect colorRect;

        /// <summary>
        /// Fetched lazily, because Refresh can be called by the owning screen before this
        /// component's own Start has run.
        /// </summary>
        private GetColorInRect colorPicker
        {
            get
            {
                if (_colorPicker == null) _colorPicker = GetComponent<GetColorInRect>();

                return _colorPicker;
            }
        }

        protected override void Refresh()
        {
            colorRect.Color = this.BaseColor;
            colorPicker.Color = this.Color;
        }

        protected override void Start()
        {
            base.Start();
            // Only user-side changes enter the model here. Values pushed in from outside come
            // through Refresh.
            colorPicker.OnColorWasChanged += () => { this.ChangeModel(colorPicker.Color); };
        }
    }
}
