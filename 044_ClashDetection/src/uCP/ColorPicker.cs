// Written from its callers: the parts of the uCP colour picker the viewer's colour screen uses besides its gradation
// graphics (ColorPropertyController, ColorInputField, ColorSliderController, AlphaRect).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace uCP
{
    /// <summary>
    /// A colour as hue, saturation, value and alpha, each 0..1.
    /// </summary>
    [Serializable]
    public struct HSV
    {
        public float h;
        public float s;
        public float v;
        public float a;

        public static implicit operator HSV(Color c)
        {
            HSV hsv;
            Color.RGBToHSV(c, out hsv.h, out hsv.s, out hsv.v);
            hsv.a = c.a;
            return hsv;
        }

        public static implicit operator Color(HSV hsv)
        {
            var c = Color.HSVToRGB(hsv.h, hsv.s, hsv.v);
            c.a = hsv.a;
            return c;
        }
    }

    [Serializable]
    public class HSVEvent : UnityEvent<HSV> { }

    /// <summary>
    /// Holds the picked colour; its graphics listen to OnChange_HSV.
    /// </summary>
    public class ColorPicker : MonoBehaviour
    {
        public HSVEvent OnChange_HSV = new HSVEvent();

        private HSV hsv;

        public HSV HSV
        {
            get => hsv;
            set
            {
                hsv = value;
                OnChange_HSV.Invoke(hsv);
            }
        }
    }

    /// <summary>
    /// Picks the colour of the gradation under the pointer when it is pressed or dragged on the rect.
    /// </summary>
    [RequireComponent(typeof(GradationUI))]
    public class GetColorInRect : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public Color Color { get; set; }

        public event Action OnColorWasChanged;

        public void OnPointerDown(PointerEventData eventData) => Pick(eventData);

        public void OnDrag(PointerEventData eventData) => Pick(eventData);

        private void Pick(PointerEventData eventData)
        {
            var rect = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out var local))
                return;

            // the same bilinear blend of the corners GradationUI colours its vertices with, clamped to the rect
            var pos = Rect.PointToNormalized(rect.rect, local);
            var colors = GetComponent<GradationUI>().colors;
            Color = Color.Lerp(Color.Lerp(colors[0], colors[1], pos.y), Color.Lerp(colors[3], colors[2], pos.y), pos.x);
            OnColorWasChanged?.Invoke();
        }
    }
}
