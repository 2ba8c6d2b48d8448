/*
 * Holds a colour as two parts, a base colour and a brightness multiplier. Subclasses draw it
 * through Refresh and report user edits through ChangeModel. Setting Color splits a colour into
 * base colour and brightness, redraws, and raises OnColorWasChanged. Setting BaseColor or
 * Brightness directly only redraws and raises no event, so owners can push values in without
 * echoes.
 */
using System;
using UnityEngine;
using uCP;

namespace ui5
{
    /// <summary>
    /// Color Property - is a class, that has Brightness and BaseColor properties.
    /// Is used for sliders(rgb, brightness) and input fields(rgb, hex, brightness)
    /// </summary>
    public abstract class ColorPropertyController : MonoBehaviour
    {
        [SerializeField]
        protected ColorAxis property;

        private float _brightness;
        private Color _baseColor;

        protected abstract void Refresh();

        /// <summary>
        /// Scales the RGB channels of the base colour by brightness and leaves alpha alone.
        /// Example: base (1, 0.5, 0) at brightness 0.4 gives (0.4, 0.2, 0).
        /// </summary>
        public Color Color
        {
            get
            {
                Color result = BaseColor;
                result.r *= Brightness;
                result.g *= Brightness;
                result.b *= Brightness;
                return result;
            }
            protected set
            {
                // HSV value is the largest channel, so dividing by it makes the base colour
                // full-bright. Example: (0.4, 0.2, 0) gives v 0.4 and base (1, 0.5, 0). At v 0.001
                // or below the old base is kept and only brightness drops, so the hue survives
                // being dragged to black.
                HSV hsv = value;
                if(hsv.v > 0.001)
                {
                    _baseColor = value;
                    _baseColor.r /= hsv.v;
                    _baseColor.g /= hsv.v;
                    _baseColor.b /= hsv.v;
                }
                
                _brightness = hsv.v;
                Refresh();
                FireColorWasChanged();
            }
        }

        public event Action<ColorPropertyController> OnColorWasChanged;

        protected void FireColorWasChanged()
        {
            OnColorWasChanged?.Invoke(this);
        }

        public float Brightness
        {
            get => _brightness;
            set
            {
                _brightness = value;
                Refresh();
            }
        }

        public Color BaseColor
        {
            get => _baseColor;
            set
            {
                _baseColor = value;
                Refresh();
            }
        }

        protected virtual void Start() { }

        /// <summary>
        /// Value edits change only brightness, and alpha edits write only the base alpha without
        /// Refresh. Other axes replace the whole colour. There, a non-black colour whose alpha is
        /// about 0 gets alpha 1, so (0.2, 0, 0, 0) becomes (0.2, 0, 0, 1), while pure black keeps
        /// its alpha.
        /// </summary>
        protected void ChangeModel(Color color)
        {
            HSV hsv = color;
            switch (property)
            {
                case ColorAxis.Value:
                    Brightness = hsv.v;
                    FireColorWasChanged();
                    break;
                case ColorAxis.Alpha:
                    _baseColor.a = hsv.a;
                    FireColorWasChanged();
                    break;
                default:
                    if(!Mathf.Approximately(color.r, 0) || !Mathf.Approximately(color.g, 0) || !Mathf.Approximately(color.b, 0))
                    {
                        if(Mathf.Approximately(color.a, 0)) color.a = 1; 
                    }
                    Color = color;
                    break;
            }
        }
    }
}
