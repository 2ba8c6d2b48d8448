/*
 * Wraps a ZSlider with a value that is either continuous or snapped to a fixed number of sections,
 * with optional Int rounding and evenly spaced delimiter marks. In section mode the inner slider
 * runs over step indices 0..sections and this class converts between an index and user units; in
 * plain mode the inner slider works in user units. Slider moves come in through
 * SliderValueChangedHandler and go through the Value setter, which stores, clamps and notifies,
 * while SetSliderValueWithoutNotify skips the event. Pointer down and up drive a dragged flag with
 * its own event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class Slider7 : MonoBehaviour
    {
        /// <summary>
        /// Int makes ConvertValueByCurrentType floor every stored value and bound.
        /// </summary>
        public enum eValueType
        {
            Int,
            Float,
        }

        [SerializeField]
        private ZSlider slider;
        [SerializeField]
        private RectTransform delimeterPrefab = null;
        [SerializeField]
        private RectTransform delimetersParent = null;
        [SerializeField]
        private eValueType valueType;
        [SerializeField]
        private float value = 0;
        [SerializeField]
        private float minValue = 0;
        [SerializeField]
        private float maxValue;
        /// <summary>
        /// Zero means continuous; a positive count splits the range into that many equal steps.
        /// </summary>
        [SerializeField]
        private int sections = 0;
        [SerializeField]
        private InteractableBehaviour interactableBehaviour = default;

        private List<RectTransform> delimeters = null;
        protected int currentStep = 0;
        /// <summary>
        /// User units per step, (maxValue - minValue) / sections; only written when steps is
        /// non-zero.
        /// </summary>
        private float stepValue = 0;
        /// <summary>
        /// Set when the section count changes and handled in the next Update, so marks are spawned
        /// outside RefreshSliderValues, which OnValidate also calls.
        /// </summary>
        private bool rebuildDelimetersRequested = false;
        private bool isDragged = false;

        public float Value
        {
            get => value;
            // Raises OnValueChanged only if the stored value differs after conversion and
            // clamping; with Int type, setting 3.7 while at 3 floors back to 3 and raises nothing.
            set
            {
                var prevValue = this.value;
                SetSliderValueWithoutNotify(value);
                if (prevValue != this.value)
                {
                    OnValueChanged?.Invoke(this.value);
                }
            }
        }

        public eValueType ValueType => valueType;
        
        public event Action<float> OnValueChanged;
        public event Action<bool> OnIsDraggedChanged;

        protected virtual void Awake()
        {
            this.slider.onValueChanged.AddListener(SliderValueChangedHandler);
            this.slider.onPointerDownWasOccurred += OnPointerDown;
            this.slider.onPointerUpWasOccurred += OnPointerUp;
        }

        private void OnDisable()
        {
            // Ends a drag if the object is turned off between pointer down and up, so listeners
            // still get OnIsDraggedChanged(false).
            StopDrag();
        }

        private void Update()
        {
            if (rebuildDelimetersRequested)
            {
                rebuildDelimetersRequested = false;
                RefreshDelimeters();
            }
        }

        protected virtual void OnValidate()
        {
            RefreshSliderValues(valueType, value, minValue, maxValue, sections);
        }

        public virtual void RefreshSliderValues(eValueType type, float value, float minValue, float maxValue, int steps = 0)
        {
            valueType = type;

            // Bounds are converted with the new type, so valueType must be set first; with Int, a
            // range of 0.5 to 9.9 is stored as 0 to 9.
            this.minValue = ConvertValueByCurrentType(minValue);
            this.maxValue = ConvertValueByCurrentType(maxValue);

            var prevSections = sections;
            sections = Mathf.Max(steps, 0);
            if (steps == 0)
            {
                slider.wholeNumbers = type == eValueType.Int;
                slider.minValue = minValue;
                slider.maxValue = maxValue;
            }
            else
            {
                // Section mode: the inner slider moves in whole step indices; for 0 to 10 with 4
                // steps, stepValue is 2.5 and the slider runs 0 to 4.
                slider.wholeNumbers = true;
                slider.minValue = 0;
                slider.maxValue = steps;
                stepValue = (maxValue - minValue) / (steps);
            }

            // ORed with the old flag so a request that Update has not yet handled is kept.
            rebuildDelimetersRequested = rebuildDelimetersRequested || prevSections != sections;

            // Reapplies the value under the new range and type, raising OnValueChanged if that
            // moves it.
            Value = value;
        }

        public virtual void SetIsInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
        }

        public void SetSliderValueWithoutNotify(float value)
        {
            if (sections == 0)
            {
                this.value = ConvertValueByCurrentType(value);
                // The inner slider is written only when it differs, so a change that came from the
                // slider is not written back to it.
                if (slider.value != this.value)
                {
                    slider.value = this.value;
                }
            }
            else
            {
                // Rounds down to a step: with minValue 0 and stepValue 2.5, a value of 6 gives
                // step 2, since 6 / 2.5 = 2.4.
                currentStep = Mathf.FloorToInt((value - minValue) / stepValue);
                // The stored value is minValue plus currentStep * stepValue, the start of the step.
                this.value = ConvertValueByCurrentType(minValue + currentStep * stepValue);
                if (slider.value != currentStep)
                {
                    slider.value = currentStep;
                }
            }

            // The clamp runs after both paths, so a value outside the range ends up at a bound.
            this.value = Mathf.Clamp(this.value, minValue, maxValue);
            RefreshValueView();
        }

        /// <summary>
        /// Empty here; Slider7WithInputField overrides it to show the value as text.
        /// </summary>
        protected virtual void RefreshValueView()
        {
        }

        private void RefreshDelimeters()
        {
            // Without sections every mark is recycled and the list dropped.
            if (sections == 0)
            {
                if (delimeters != null)
                {
                    delimeters.ForEach(d => d.Recycle());
                    delimeters = null;
                }

                return;
            }

            if (delimeterPrefab == null || delimetersParent == null)
            {
                return;
            }

            // N sections need N - 1 inner marks, so 4 sections give 3.
            var delimetersCount = sections - 1;

            if (delimeters == null)
            {
                delimeters = new List<RectTransform>(sections);
            }

            // Surplus marks are recycled from the end and missing ones spawned under the parent,
            // so existing marks are reused.
            while(delimeters.Count > delimetersCount)
            {
                var delimeterOfIndex = delimeters.Count - 1;
                delimeters[delimeterOfIndex].Recycle();
                delimeters.RemoveAt(delimeters.Count-1);
            }

            while (delimeters.Count < delimetersCount)
            {
                var delimeter = delimeterPrefab.Spawn(delimetersParent);
                delimeters.Add(delimeter);
            }

            // Spaces marks evenly across the parent's width; with width 200 and 4 sections they
            // sit at x = 50, 100 and 150.
            var spaceStep = delimetersParent.rect.width / sections;
            for (int i = 0; i < delimetersCount; i++)
            {
                delimeters[i].anchoredPosition = new Vector2(spaceStep * (i + 1), 0);
            }
        }

        private void SliderValueChangedHandler(float value)
        {
            if (sections == 0)
            {
                // In plain mode the slider value is already in user units; the setter still floors
                // it for Int.
                Value = value;
            }
            else
            {
                // Converts a step index back to user units, for example step 3 at 2.5 per step
                // from a minimum of 0 gives 7.5.
                Value = minValue + value * stepValue;
            }
        }

        private float ConvertValueByCurrentType(float value)
        {
            if (valueType == eValueType.Float)
            {
                return value;
            }
            // FloorToInt rounds towards negative infinity, so 2.9 becomes 2 and -1.5 becomes -2.
            return Mathf.FloorToInt(value);
        }

        private void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            StartDrag();
        }

        private void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            StopDrag();
        }

        private void StartDrag()
        {
            // Start and stop raise OnIsDraggedChanged only on a real change, so repeated pointer
            // events fire once.
            if(isDragged == false)
            {
                isDragged = true;
                OnIsDraggedChanged?.Invoke(isDragged);
            }
        }

        private void StopDrag()
        {
            if(isDragged == true)
            {
                isDragged = false;
                OnIsDraggedChanged?.Invoke(isDragged);
            }
        }
    }
}
