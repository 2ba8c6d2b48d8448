/*
 * Drives the inspector panel for one selected measurement shape. OpenWithShape binds the shape,
 * hides every optional toggle and shows the panel, after which the Enable methods reveal only the
 * toggles that the shape supports. Because OpenWithShape hides the toggles and their container,
 * the Enable calls have to come after it. Button clicks, toggle changes and colors picked in the
 * dropdown become public events for listeners, and the Delete key raises the same delete event as
 * the button.
 */
using input2;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;

namespace Measurements2D
{
    public class MeasurementInspector : MonoBehaviour, IToggleConsumer, IMeasurementInspector
    {
        [SerializeField] Canvas canvas;
        [SerializeField] Text nameCaption;
        [SerializeField] Button buttonClose;
        public ToggleButton6 toggleSegmentsLength;
        public ToggleButton6 toggleTotalLength;
        public ToggleButton6 toggleDrawLabelsInsideShape;
        [SerializeField] GameObject toggleContainer;
        [SerializeField] Button buttonOpenColorDropdown;
        [SerializeField] SelectColorDropdown selectColorDropdown;
        [SerializeField] Image selectColorBackground;
        [SerializeField] GameObject deleteContainer;
        [SerializeField] Button buttonDelete;

        /// <summary>
        /// The shape currently bound to the panel; the toggle handlers call SaveProps on it, so a
        /// shape must be bound before they run.
        /// </summary>
        private MPMeasurement editedShape;

        private List<TriggerData> triggers = new List<TriggerData>();

        /// <summary>
        /// Visibility is read from the canvas, which SetIsVisible switches.
        /// </summary>
        public bool IsActive => canvas.enabled;

        public event System.Action OnCloseClicked;
        public event System.Action OnDeleteClicked;
        public event System.Action<bool> OnToggleDrawLabelInsideShapeChangeValue;
        public event System.Action<bool> OnToggleTotalLengthChangeValue;
        public event System.Action<bool> OnToggleSegmentsLengthChangeValue;
        public event System.Action<ColorTypeEnum> OnColorChanged;

        private void Awake()
        {
            // Clicks invert a toggle through its handler, while any change of a toggle's IsOn
            // value is forwarded to the matching public event with the new value.
            buttonClose.onClick.AddListener(() => OnCloseClicked?.Invoke());

            toggleSegmentsLength.OnClick.AddListener(OnToggleSegmentsLength_ClickHandler);
            toggleSegmentsLength.IsOn.OnChanged += value => OnToggleSegmentsLengthChangeValue?.Invoke(value);

            toggleTotalLength.OnClick.AddListener(OnToggleTotalLength_ClickHandler);
            toggleTotalLength.IsOn.OnChanged += value => OnToggleTotalLengthChangeValue?.Invoke(value);

            toggleDrawLabelsInsideShape.OnClick.AddListener(OnToggleDrawLabelInsideShape_ClickHandler);
            toggleDrawLabelsInsideShape.IsOn.OnChanged += value => OnToggleDrawLabelInsideShapeChangeValue?.Invoke(value);

            selectColorDropdown.OnColorSelect += OnSelectColor_Handler;
            buttonDelete.onClick.AddListener(RemoveSelectedMP_Handler);

            buttonOpenColorDropdown.onClick.AddListener(() => selectColorDropdown.Expanded = true);

            InitHotkeys();
        }

        public void EnableToggleDrawLabelInsideShape(bool value)
        {
            toggleDrawLabelsInsideShape.gameObject.SetActive(true);
            // The shared container is shown along with any single toggle, so one supported option
            // is enough to make it visible.
            toggleContainer.SetActive(true);
            toggleDrawLabelsInsideShape.SetState(value);
        }

        public void EnableToggleTotalLength(bool value)
        {
            toggleTotalLength.gameObject.SetActive(true);
            toggleContainer.SetActive(true);
            toggleTotalLength.SetState(value);
        }

        public void EnableToggleSegmentsLength(bool value)
        {
            toggleSegmentsLength.gameObject.SetActive(true);
            toggleContainer.SetActive(true);
            toggleSegmentsLength.SetState(value);
        }

        public void OpenWithShape(MPMeasurement shape, bool canDelete)
        {
            // Every optional toggle starts hidden, so toggles from a previously opened shape do
            // not carry over.
            toggleContainer.SetActive(false);
            toggleDrawLabelsInsideShape.gameObject.SetActive(false);
            toggleSegmentsLength.gameObject.SetActive(false);
            toggleTotalLength.gameObject.SetActive(false);

            SetEditedShape(shape);
            selectColorBackground.color = ColorsDef.ConvertToColor(shape.eStrokeColor);
            nameCaption.text = shape.Name;
            SetIsVisible(true);
            deleteContainer.SetActive(canDelete);
            shape.SaveProps();
        }

        void SetEditedShape(MPMeasurement shape)
        {
            // The previous shape is unsubscribed before the new one subscribes, so only one shape
            // is bound to this inspector at a time; null is accepted on either side.
            editedShape?.UnsubscribeFromInspector(this);
            editedShape = shape;
            editedShape?.SubsctibeToInspector(this);
        }

        public void SetName(string value)
        {
            nameCaption.text = value;
        }

        public void SetIsVisible(bool value)
        {
            // Only a real change acts, so the pixel-perfect refresh runs once per switch to
            // visible rather than on every call.
            if(canvas.enabled != value)
            {
                canvas.enabled = value;
                if(value)
                    HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
            }
        }

        void OnToggleDrawLabelInsideShape_ClickHandler()
        {
            // The click inverts the current state itself, then SaveProps is called on the bound
            // shape.
            bool value = toggleDrawLabelsInsideShape.IsOn.Value;
            toggleDrawLabelsInsideShape.SetState(!value);
            editedShape.SaveProps();
        }

        void OnToggleSegmentsLength_ClickHandler()
        {
            bool value = toggleSegmentsLength.IsOn.Value;
            toggleSegmentsLength.SetState(!value);
            editedShape.SaveProps();
        }

        void OnToggleTotalLength_ClickHandler()
        {
            bool value = toggleTotalLength.IsOn.Value;
            toggleTotalLength.SetState(!value);
            editedShape.SaveProps();
        }

        void OnSelectColor_Handler(ColorTypeEnum color)
        {
            // Listeners hear the new color before the swatch behind the dropdown button is
            // recolored.
            OnColorChanged?.Invoke(color);
            selectColorBackground.color = ColorsDef.ConvertToColor(color);
        }

        void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData("Remove selected MP", RemoveSelectedMP_Handler, KeyCode.Delete),

            };
        }

        private void RemoveSelectedMP_Handler()
        {
            // Without a bound shape, both the button and the Delete key do nothing.
            if (editedShape != null)
                OnDeleteClicked?.Invoke();
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
        }
    }
}
