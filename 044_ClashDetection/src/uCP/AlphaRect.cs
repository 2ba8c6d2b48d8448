/*
 * Drives the alpha of a four-corner gradient from one channel of a parent color picker's HSV
 * color. In play mode, Awake registers UpdateUI with the picker's OnChange_HSV event. Each change
 * then sets all four corner alphas to the chosen channel, inverted if InverseValue is set, and
 * asks for a mesh rebuild.
 */
using UnityEngine;
using UnityEngine.Events;

namespace uCP
{

    [AddComponentMenu("uCP/Alpha Rect")]
    public class AlphaRect : GradationUI
    {
        public ColorAxis Property;

        public bool InverseValue;

        [System.NonSerialized]
        public ColorPicker _colorPicker;
        /// <summary>
        /// On the first read, the picker is looked up among parent objects. The setter moves the
        /// UpdateUI listener from the old picker to the new one.
        /// </summary>
        public ColorPicker colorPicker
        {
            get
            {
                if (_colorPicker == null)
                {
                    _colorPicker = GetComponentInParent<ColorPicker>();
                }
                return _colorPicker;

            }
            set
            {
                if (_colorPicker != null)
                {
                    _colorPicker.OnChange_HSV.RemoveListener(UpdateUI);
                }
                _colorPicker = value;
                _colorPicker.OnChange_HSV.AddListener(UpdateUI);
            }
        }

        protected override void Awake()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            base.Awake();
            colorPicker.OnChange_HSV.AddListener(UpdateUI);
        }

        public virtual void UpdateUI(HSV hsv)
        {
            Color color = hsv;
            float value = 1f;
            switch (Property)
            {
                case ColorAxis.Red:
                    value = color.r; break;
                case ColorAxis.Green:
                    value = color.g; break;
                case ColorAxis.Blue:
                    value = color.b; break;
                case ColorAxis.Hue:
                    value = hsv.h; break;
                case ColorAxis.Saturation:
                    value = hsv.s; break;
                case ColorAxis.Value:
                    value = hsv.v; break;
                case ColorAxis.Alpha:
                    value = hsv.a; break;
            }
            // For example, Saturation 0.3 with InverseValue set gives alpha 0.7 on every corner.
            // The base mesh code overrides this alpha unless useAlpha is set.
            colors[0].a = colors[1].a = colors[2].a = colors[3].a = InverseValue ? (1f - value) : value;
            UpdateColors();
        }
    }
}
