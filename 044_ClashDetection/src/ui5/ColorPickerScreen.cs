/*
 * Runs a floating colour picker dialog that keeps a colour wheel, a brightness slider and field,
 * three RGB sliders and fields, and a hex field in sync, then reports the result through
 * callbacks. Callers open it with Open or OpenWithLastUsedColor. Either one sets the colour,
 * stores three callbacks and shows the canvas near the mouse. OK, Reset and Cancel each hide it
 * and run their matching callback. Wheel events push its base colour and brightness out to every
 * other control, and edits in those controls flow back into the wheel, so the wheel's colour is
 * the one value SelectedColor reads. While visible it consumes input, maps Escape and Return to
 * Cancel and OK, and keeps keyboard focus inside itself.
 */
using application.logic;
using aux;
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static RuntimePropertiesShared;

namespace ui5
{
    /// <summary>
    /// Acts as a controller on UI side between input (UI States) and output (Property)
    /// </summary>
    [RequireComponent(typeof(Selectable))]
    public sealed class ColorPickerScreen : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private GUIGesturesHandler5 gestureHandler;

        [SerializeField]
        private RectTransform panelElement;

        [SerializeField]
        private RecentColorController recentColorController;

        [SerializeField]
        private MoveablePanel moveablePanelController;

        [SerializeField]
        private RectTransform recentColorAreaRT;

        [SerializeField]
        private RectTransform bottomLayerRT;

        [SerializeField]
        private RectTransform windowRT;

        [SerializeField]
        private RectTransform verticalScrollbarRT;

        [Header("Buttons")]
        [SerializeField]
        private Button resetColorBtn, okBtn, cancelBtn;

        [Header("Color wheel")]
        [SerializeField]
        private ColorPickerController pickerController;

        [Header("Brightness")]
        [SerializeField]
        private ColorSliderController brightnessController;
        [SerializeField]
        private ColorInputField brightnessText;

        [Header("RGB")]
        [SerializeField]
        private ColorSliderController rSlider;
        [SerializeField]
        private ColorInputField rText;

        [SerializeField]
        [Space]
        private ColorSliderController gSlider;
        [SerializeField]
        private ColorInputField gText;

        [SerializeField]
        [Space]
        private ColorSliderController bSlider;
        [SerializeField]
        private ColorInputField bText;

        [SerializeField]
        [Space]
        private ColorInputField hexText;

        /// <summary>
        /// Visibility switch; the handler attached in Awake copies each new value into isActive and
        /// canvas.enabled. Only the canvas is hidden, so this component keeps receiving Update
        /// calls.
        /// </summary>
        private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

        /// <summary>
        /// Filled once by InitializeHotkeys and shared by Consume, for matching, and Fill, for
        /// logging.
        /// </summary>
        private List<TriggerData> hotkeys = new List<TriggerData>();
        private bool isActive = false;
        private Selectable focusHandler;

        private Action onCancelCallback;
        private Action onColorResetCallback;
        private Action<Color32> onColorPicked;

        /// <summary>
        /// The getter reads the wheel's colour. The setter updates the recent-colours highlight
        /// first and then the wheel, so both show the same colour.
        /// </summary>
        public Color SelectedColor
        {
            get => pickerController.Color;
            private set
            {
                recentColorController.SetSelectedColor(value);
                pickerController.Color = value;
            }
        }

        public static ColorPickerScreen Instance { get => Singleton<ColorPickerScreen>.Instance; }

        /// <summary>
        /// Platform-dependent heights in canvas units, applied by RefreshSizeByPlatform: the bottom
        /// bar is 49 on tablets and 41 otherwise.
        /// </summary>
        private int bottomLayerHeight
        {
            get => IsTablet.Value ? 49 : 41;
        }

        private int recentColorAreaHeight
        {
            get => IsTablet.Value ? 138 : 146;
        }

        /// <summary>
        /// Skips the call while the EventSystem is already in the middle of a selection change,
        /// because a nested SetSelectedGameObject is refused in that state.
        /// </summary>
        public void FocusScreen(GameObject obj)
        {
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting) EventSystem.current.SetSelectedGameObject(obj);
        }

        public bool IsActive
        {
            get => isActive;
        }

        /// <summary>
        /// Buttons bound to hotkeys are triggered first. After that all remaining input data is
        /// consumed, so nothing behind the picker reacts to it.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("Color Picker");
            UIHelperShared.Fill(log, hotkeys, true);
        }

        private void InitializeHotkeys()
        {
            // Escape acts as the Cancel button and Return acts as the OK button.
            hotkeys.Add(UIHelperShared.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)));
            hotkeys.Add(UIHelperShared.Generate(okBtn, new HotKeyConfig(KeyCode.Return)));
        }

        private void Awake()
        {
            iGUIHelper.RegisterUI5Msg(VisibleProp);
            // The handler receives the visible flag and mirrors it into the active flag and the
            // canvas.
            VisibleProp.SetHandlerAndCall(isActive =>
            {
                this.isActive = isActive;
                canvas.enabled = isActive;
            });

            focusHandler = GetComponent<Selectable>();

            okBtn.onClick.AddListener(ColorPickedHandler);
            resetColorBtn.onClick.AddListener(ColorResetHandler);
            cancelBtn.onClick.AddListener(CancelHandler);

            // The wheel is the source of truth. Any change to its base colour, colour or
            // brightness is copied into the brightness controls and the RGB/hex controls, and
            // marks the current colour in the recent list.
            pickerController.OnBaseColorWasChanged += wheel2Brightness;
            pickerController.OnBaseColorWasChanged += wheel2rgb;
            pickerController.OnBaseColorWasChanged += () => recentColorController.SetSelectedColor(pickerController.Color);


            pickerController.OnColorWasChanged += wheel2Brightness;
            pickerController.OnColorWasChanged += wheel2rgb;
            pickerController.OnColorWasChanged += () => recentColorController.SetSelectedColor(pickerController.Color);

            pickerController.OnBrightnessWasChanged += wheel2Brightness;
            pickerController.OnBrightnessWasChanged += wheel2rgb;
            pickerController.OnBrightnessWasChanged += () => recentColorController.SetSelectedColor(pickerController.Color);

            // Reverse direction: edits in the brightness controls only change the wheel's
            // brightness, while RGB and hex edits replace both base colour and brightness. The
            // wheel2* methods write through BaseColor/Brightness setters that call only Refresh
            // and raise no OnColorWasChanged, so this round trip does not loop back here.
            brightnessController.OnColorWasChanged += brightness2wheel;
            brightnessText.OnColorWasChanged += brightness2wheel;

            rSlider.OnColorWasChanged += rgb2Wheel;
            gSlider.OnColorWasChanged += rgb2Wheel;
            bSlider.OnColorWasChanged += rgb2Wheel;

            rText.OnColorWasChanged += rgb2Wheel;
            gText.OnColorWasChanged += rgb2Wheel;
            bText.OnColorWasChanged += rgb2Wheel;
            hexText.OnColorWasChanged += rgb2Wheel;

            recentColorController.OnColorSelected += RecentColor_OnSelectColor;

            // Registers this screen with Input2 as a blocker, so Consume receives input.
            LSingleton<Input2>.Instance.RegisterBlocker(this);
            InitializeHotkeys();
            RefreshSizeByPlatform();

            // After the user drags the window, it is pulled back to the screen centre if it ended
            // outside the usable screen area.
            moveablePanelController.OnEndDragEvent += () => StayInScreenRect(windowRT);
            
            LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.INFINITELY_LOW, true);
        }

        /// <summary>
        /// The vertical scrollbar's bottom offset equals the bottom bar height, so the scroll area
        /// ends where the bar begins.
        /// </summary>
        private void RefreshSizeByPlatform()
        {
            bottomLayerRT.sizeDelta = new Vector2(bottomLayerRT.sizeDelta.x, bottomLayerHeight);
            recentColorAreaRT.sizeDelta = new Vector2(recentColorAreaRT.sizeDelta.x, recentColorAreaHeight);
            verticalScrollbarRT.offsetMin = new Vector2(verticalScrollbarRT.offsetMin.x, bottomLayerHeight);//bottom bar height 
        }

        private void Update()
        {
            if (!isActive) return;

            // While open, focus is pulled back to this screen whenever the selected object is not
            // inside it. This keeps the Escape/Return hotkeys and keyboard input on the picker.
            if (focusHandler != null && !UIHelper.IsElementInChildrenFocused(focusHandler.transform))
            {
                FocusScreen(focusHandler.gameObject);
            }
        }

        /// <summary>
        /// Brightness controls receive the wheel's base colour and brightness. Their Refresh
        /// redraws them without raising change events.
        /// </summary>
        private void wheel2Brightness()
        {
            brightnessController.BaseColor = pickerController.BaseColor;
            brightnessController.Brightness = pickerController.Brightness;
            brightnessText.BaseColor = pickerController.BaseColor;
            brightnessText.Brightness = pickerController.Brightness;
        }

        private void wheel2rgb()
        {
            rSlider.BaseColor = pickerController.BaseColor;
            rSlider.Brightness = pickerController.Brightness;
            gSlider.BaseColor = pickerController.BaseColor;
            gSlider.Brightness = pickerController.Brightness;
            bSlider.BaseColor = pickerController.BaseColor;
            bSlider.Brightness = pickerController.Brightness;

            rText.BaseColor = pickerController.BaseColor;
            rText.Brightness = pickerController.Brightness;
            gText.BaseColor = pickerController.BaseColor;
            gText.Brightness = pickerController.Brightness;
            bText.BaseColor = pickerController.BaseColor;
            bText.Brightness = pickerController.Brightness;

            hexText.BaseColor = pickerController.BaseColor;
            hexText.Brightness = pickerController.Brightness;
        }

        private void brightness2wheel(ColorPropertyController controller)
        {
            pickerController.Brightness = controller.Brightness;
        }

        /// <summary>
        /// RGB or hex edits pass both parts at once, so one SetColor call updates hue and
        /// brightness together.
        /// </summary>
        private void rgb2Wheel(ColorPropertyController controller)
        {
            pickerController.SetColor(controller.BaseColor, controller.Brightness);
        }

        /// <summary>
        /// The Color32 is converted to Color, with channels scaled 0..1, before it is applied to
        /// the wheel.
        /// </summary>
        public void Open(Color32 color, Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked)
        {
            SelectedColor = (Color)color;
            Show(OnCancel, OnColorReset, OnColorPicked);
        }

        public void OpenWithLastUsedColor(Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked)
        {
            // Starts from the colour the recent-colour list returns instead of a caller-supplied
            // one.
            SelectedColor = recentColorController.GetRecentColor();
            Show(OnCancel, OnColorReset, OnColorPicked);
        }

        private void Show(Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked)
        {
            // Callbacks from any earlier opening are replaced here. They are stored before the
            // screen becomes visible, so a button press right after opening already has its
            // callbacks.
            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
            recentColorController.OnOpen();

            this.onCancelCallback = OnCancel;
            this.onColorResetCallback = OnColorReset;
            this.onColorPicked = OnColorPicked;
            SetIsVisible(true);

            ChangePositionToMouse();
        }

        /// <summary>
        /// Only the window's x follows the mouse; y is anchored at 0. Example: window width 400,
        /// ui3Scale 1, screen width 1920 clamps x to [200, 1720], so a mouse at x=50 places the
        /// window centre at 200. In VR nothing moves.
        /// </summary>
        private void ChangePositionToMouse()
        {
            if (!VRManagerShared.Active)
            {
                var scrRect = GetScreenRect();
                Vector3 mousePos = new Vector3(UnityHelpersShared.ScreenMousePosition.x, 0f, 0f);

                float width = windowRT.rect.width;

                mousePos.x = Mathf.Clamp(mousePos.x, scrRect.x + width / 2f * UnityHelpersShared.ui3Scale, scrRect.width - width / 2f * UnityHelpersShared.ui3Scale);

                windowRT.anchoredPosition = mousePos / UnityHelpersShared.ui3Scale;
            }
        }

        private void StayInScreenRect(RectTransform rectTrasnform)
        {
            if (!VRManagerShared.Active)
            {
                // Takes the window's position as a screen point through the UI camera. If that
                // point lies outside the usable screen rectangle, it is replaced by the
                // rectangle's centre and written back as the window position.
                var position = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera, rectTrasnform.position);

                Rect scrRect = GetScreenRect();
                if (!scrRect.Contains(position))
                {
                    position = scrRect.center;
                }

                rectTrasnform.position = position;
            }
        }

        /// <summary>
        /// Leaves a 33-unit band, scaled by ui3Scale, off the top and off the bottom. Example:
        /// scale 1 on 1920x1080 gives x 0, y 33, width 1920, height 1014.
        /// </summary>
        private Rect GetScreenRect()
        {
            int toolbarHeight = 33;
            return new Rect
            {
                x = 0,
                y = toolbarHeight * UnityHelpersShared.ui3Scale,
                width = Screen.width,
                height = Screen.height - toolbarHeight * UnityHelpersShared.ui3Scale - toolbarHeight * UnityHelpersShared.ui3Scale,
            };
        }

        private void RecentColor_OnSelectColor(Color color)
        {
            SelectedColor = color;
        }

        private void CancelHandler()
        {
            SetIsVisible(false);
            onCancelCallback?.Invoke();
        }

        private void ColorResetHandler()
        {
            SetIsVisible(false);
            onColorResetCallback?.Invoke();
        }

        /// <summary>
        /// The colour is added to the recent list before hiding. The callback then receives
        /// SelectedColor converted to Color32.
        /// </summary>
        private void ColorPickedHandler()
        {
            recentColorController.AddColor(this.SelectedColor);
            SetIsVisible(false);
            onColorPicked?.Invoke(SelectedColor);
        }

        private void SetIsVisible(bool value)
        {
            VisibleProp.Value = value;
        }

        public IGestureHandler GetBlocker()
        {
            return gestureHandler;
        }

        public static Color32 ColorNone = new Color32(0, 0, 0, 1);
    }
}
