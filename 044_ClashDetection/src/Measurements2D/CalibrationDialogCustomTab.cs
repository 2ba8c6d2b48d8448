/*
 * Runs the custom-scale tab of the calibration dialog. The user enters a page length and a scene
 * length, each with its own unit dropdown, and the tab turns them into a CalibrationData published
 * through CurrentSelectionProp. Init must run first: it wires the warning flags to their
 * GameObjects, hooks the input and dropdown events, fills both dropdowns and picks default units
 * from the app's current linear units. After that, every value or unit change calls
 * RefreshCalibrationData, and value changes also update the warning for the side that changed. The
 * tab toggle and the pick-from-sheet button are only re-raised as events, and hotkey input goes to
 * a queue holding both unit dropdowns.
 */
using aux;
using input2;
using input2.tools;
using settings;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    [Serializable]
    public class CalibrationDialogCustomTab :
        ICalibrationDialogTab,
        IToggleConsumer
    {
        #region Fields

        [SerializeField]
        private ui6.ToggleButton6 toggle;
        [SerializeField]
        private RectTransform contentRT;
        [SerializeField]
        private CalibrationDialogPageUnitsInput pageValueInput;
        [SerializeField]
        private CalibrationDialogSceneUnitsInput sceneValueInput;
        [SerializeField]
        private CalibrationDialogPageUnitsDropdown pageUnitsDropdown;
        [SerializeField]
        private CalibrationDialogSceneUnitsDropdown sceneUnitsDropdown;
        [SerializeField]
        private Button pickFromSheetBtn;
        [SerializeField]
        private GameObject warningIconHolder;
        [SerializeField]
        private GameObject[] pageWarningElements;
        [SerializeField]
        private GameObject[] worldWarningElements;
        [SerializeField]
        private ZText pageWarningLabel;
        [SerializeField]
        private ZText worldWarningLabel;

        /// <summary>
        /// Holds null whenever the two inputs do not form a usable scale; RefreshCalibrationData is
        /// the only place in this tab that writes it.
        /// </summary>
        private EventedProperty<CalibrationData?> currentSelectionProp =
            new EventedProperty<CalibrationData?>();
        /// <summary>
        /// True when the page input has text that did not parse into a value; drives
        /// pageWarningElements.
        /// </summary>
        private EventedProperty<bool> pageWarningVisibleProp =
            new EventedProperty<bool>();
        private EventedProperty<bool> worldWarningVisibleProp =
            new EventedProperty<bool>();

        /// <summary>
        /// Built in Init from the page and world flags, so it is null until then; drives the shared
        /// warningIconHolder.
        /// </summary>
        private AnyTrueProps anyWarningVisibleProp;

        /// <summary>
        /// Receives Consume and Fill for this tab; Init registers the two unit dropdowns in it.
        /// </summary>
        private ConsumersQueueAll hotkeysQueue =
            new ConsumersQueueAll("Calibration Dialog Custom Tab", true);

        #endregion // Fields

        #region Events

        public event Action OnActivateTabRequested;
        public event Action OnPickFromSheetRequested;

        #endregion // Events

        #region ICalibrationDialogTab

        public IGetEventedProperty<CalibrationData?> CurrentSelectionProp
        { get => currentSelectionProp; }

        public bool IsActive => Visible;

        /// <summary>
        /// The setter keeps the content panel and the tab toggle button in the same state, and
        /// IsActive reads it back.
        /// </summary>
        public bool Visible
        {
            get => contentRT.gameObject.activeSelf;
            set
            {
                contentRT.gameObject.SetActive(value);
                toggle.SetState(value);
            }
        }

        /// <summary>
        /// Order matters here: anyWarningVisibleProp must exist before its handler is set. Both
        /// dropdowns are filled with every enum value before InitDefaultDropdownValues picks a
        /// selection from them.
        /// </summary>
        public void Init()
        {
            anyWarningVisibleProp = new AnyTrueProps(
                pageWarningVisibleProp, worldWarningVisibleProp);

            pageWarningVisibleProp.SetHandlerAndCall(visible =>
            {
                SetElementsActive(pageWarningElements, visible);
            });
            worldWarningVisibleProp.SetHandlerAndCall(visible =>
            {
                SetElementsActive(worldWarningElements, visible);
            });
            anyWarningVisibleProp.SetHandlerAndCall(visible =>
            {
                warningIconHolder.SetActive(visible);
            });

            pageValueInput.Init();
            sceneValueInput.Init();

            toggle.OnClick.AddListener(Toggle_OnClick);
            pickFromSheetBtn.onClick.AddListener(PickFromSheetBtn_OnClick);

            pageValueInput.OnValueChanged += PageValueInput_OnValueChanged;
            sceneValueInput.OnValueChanged += SceneValueInput_OnValueChanged;

            pageUnitsDropdown.OnUserSelectedItem += PageUnitsDropdown_OnUserSelectedItem;
            sceneUnitsDropdown.OnUserSelectedItem += SceneUnitsDropdown_OnUserSelectedItem;

            // Only the two unit dropdowns take hotkeys; the value inputs are not registered.
            hotkeysQueue.Register(pageUnitsDropdown as IToggleConsumer);
            hotkeysQueue.Register(sceneUnitsDropdown as IToggleConsumer);

            pageUnitsDropdown.Refresh(EnumUtil.GetValues<ePageUnits>());
            sceneUnitsDropdown.Refresh(EnumUtil.GetValues<eSceneUnits>());

            InitDefaultDropdownValues();
        }

        /// <summary>
        /// Maps the app's linear units to default dropdown choices, then gives each input its
        /// dropdown's current units so text is parsed in the units shown. For example, Centimeters
        /// gives page Meter and scene Centimeter. Canadian_inches gives page Feet (the default
        /// branch) and scene CanadianInches. No calibration data is published here.
        /// </summary>
        private void InitDefaultDropdownValues()
        {
            UnitsEnum currentLinearUnits = UnitsConverter.CurrentLinearUnits;

            switch (currentLinearUnits)
            {
                case UnitsEnum.Meters:
                case UnitsEnum.Centimeters:
                    pageUnitsDropdown.TrySetSelection(ePageUnits.Meter);
                    break;
                default:
                    pageUnitsDropdown.TrySetSelection(ePageUnits.Feet);
                    break;
            }

            // Inch and feet variants, and any unlisted value, fall through to Feet for the scene
            // side.
            switch (currentLinearUnits)
            {
                case UnitsEnum.Canadian_inches:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.CanadianInches);
                    break;
                case UnitsEnum.Centimeters:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.Centimeter);
                    break;
                case UnitsEnum.Meters:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.Meter);
                    break;
                case UnitsEnum.Feet_fractional:
                case UnitsEnum.Feet_decimal:
                case UnitsEnum.Inches_decimal:
                case UnitsEnum.Inches_fractional:
                default:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.Feet);
                    break;
            }

            // Reads the dropdowns' current value instead of the values passed to TrySetSelection,
            // so the inputs follow whatever selection actually took.
            pageValueInput.SetCurrentUnits(pageUnitsDropdown.current);
            sceneValueInput.SetCurrentUnits(sceneUnitsDropdown.current);
        }

        /// <summary>
        /// Receives a length in decimal feet, converts it into the page unit currently selected,
        /// writes it into the page input, then republishes the selection and the page warning. The
        /// scene input is left as it is.
        /// </summary>
        public void RefreshPageWithFeet(double feets)
        {
            ePageUnits pageUnits = pageUnitsDropdown.current;
            double value = Measurement2DUnitsConverter.FromDecimalFeet(feets, pageUnits);

            pageValueInput.SetValueInCurrentUnits(value);
            RefreshCalibrationData();
            RefreshPageWarningVisibility();
        }

        /// <summary>
        /// With both values null, RefreshCalibrationData publishes null; each warning then depends
        /// only on whether its input still reports text.
        /// </summary>
        public void ClearSelection()
        {
            pageValueInput.SetValueInCurrentUnits(null);
            sceneValueInput.SetValueInCurrentUnits(null);

            RefreshCalibrationData();
            RefreshPageWarningVisibility();
            RefreshSceneWarningVisibility();
        }

        /// <summary>
        /// Units are applied from customScale directly to both the dropdowns and the inputs.
        /// RefreshCalibrationData is not called directly here.
        /// </summary>
        public void RefreshSelection(CustomScale customScale)
        {
            pageUnitsDropdown.TrySetSelection(customScale.PageUnits);
            sceneUnitsDropdown.TrySetSelection(customScale.SceneUnits);

            pageValueInput.SetCurrentUnits(customScale.PageUnits);
            sceneValueInput.SetCurrentUnits(customScale.SceneUnits);

            pageValueInput.SetValueInCurrentUnits(customScale.PageValue);
            sceneValueInput.SetValueInCurrentUnits(customScale.SceneValue);

            RefreshPageWarningVisibility();
            RefreshSceneWarningVisibility();
        }

        #endregion // ICalibrationDialogTab

        #region Private

        private void PageValueInput_OnValueChanged()
        {
            RefreshCalibrationData();
            RefreshPageWarningVisibility();
        }

        private void SceneValueInput_OnValueChanged()
        {
            RefreshCalibrationData();
            RefreshSceneWarningVisibility();
        }

        /// <summary>
        /// Changes only the units the page input works in, then rebuilds the selection. The page
        /// warning and its label are not refreshed here.
        /// </summary>
        private void PageUnitsDropdown_OnUserSelectedItem(ePageUnits pageUnits)
        {
            pageValueInput.SetCurrentUnits(pageUnits);
            RefreshCalibrationData();
        }

        private void SceneUnitsDropdown_OnUserSelectedItem(eSceneUnits worldUnits)
        {
            sceneValueInput.SetCurrentUnits(worldUnits);
            RefreshCalibrationData();
        }

        private void Toggle_OnClick()
        {
            OnActivateTabRequested?.Invoke();
        }

        private void PickFromSheetBtn_OnClick()
        {
            OnPickFromSheetRequested?.Invoke();
        }

        /// <summary>
        /// Publishes a scale only when both inputs hold a value and neither is within 1e-6 of zero.
        /// Values are stored in their own selected units, not converted to feet. For example, page
        /// 1 with scene 10 gives CustomScale {PageValue 1, SceneValue 10} with both dropdowns'
        /// units and Done true. A page value of 0 publishes null.
        /// </summary>
        private void RefreshCalibrationData()
        {
            if (pageValueInput.CurrentValue.HasValue &&
                sceneValueInput.CurrentValue.HasValue &&
                IsValidValue(pageValueInput.CurrentValue.Value) &&
                IsValidValue(sceneValueInput.CurrentValue.Value))
            {
                CustomScale customScale = new CustomScale()
                {
                    PageValue = pageValueInput.CurrentValue.Value,
                    PageUnits = pageUnitsDropdown.current,
                    SceneValue = sceneValueInput.CurrentValue.Value,
                    SceneUnits = sceneUnitsDropdown.current,
                };

                currentSelectionProp.Value = new CalibrationData()
                {
                    Done = true,
                    CustomScale = customScale
                };
            }
            else
            {
                currentSelectionProp.Value = null;
            }
        }

        /// <summary>
        /// Visible only when text is present but did not parse. Text "abc" shows it, empty text
        /// hides it. The label is rewritten only while visible, naming the currently selected page
        /// unit.
        /// </summary>
        private void RefreshPageWarningVisibility()
        {
            bool visible =
                pageValueInput.HasText && !pageValueInput.CurrentValue.HasValue;

            pageWarningVisibleProp.Value = visible;

            if (visible)
            {
                pageWarningLabel.text = string.Format(
                    UserText.EnteredValueMustBeOfTypeFormat,
                    pageUnitsDropdown.current.GetCaption());
            }
        }

        /// <summary>
        /// Same rule as the page warning, applied to the scene input and its unit caption.
        /// </summary>
        private void RefreshSceneWarningVisibility()
        {
            bool visible =
                sceneValueInput.HasText && !sceneValueInput.CurrentValue.HasValue;

            worldWarningVisibleProp.Value = visible;

            if (visible)
            {
                worldWarningLabel.text = string.Format(
                    UserText.EnteredValueMustBeOfTypeFormat,
                    sceneUnitsDropdown.current.GetCaption());
            }
        }

        private void SetElementsActive(GameObject[] elements, bool active)
        {
            foreach (GameObject element in elements)
            {
                element.SetActive(active);
            }
        }

        /// <summary>
        /// Rejects zero and near-zero values of either sign. For example, 0.0000005 fails, while -2
        /// passes because its absolute value is used.
        /// </summary>
        private bool IsValidValue(double valueInCurrentUnits)
        {
            const double eps = 1e-6;
            return Math.Abs(valueInCurrentUnits) > eps;
        }

        #endregion // Private

        #region Input2

        /// <summary>
        /// Hotkey input is handed to the queue holding both unit dropdowns.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }

        #endregion // Input2
    }
}
