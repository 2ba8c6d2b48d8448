/*
 * Provides a dropdown offering every value of the Units enum, with one pooled button per enum name
 * created once in Awake. Clicking a button closes the list and records that unit in selectedValue
 * and in the label. SetSelectedUnits can also be called with null to show the multiple-values
 * text. The panel height is derived from the button count each time the dropdown opens, and input
 * reaches the buttons only while it is expanded.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;
using aux;

namespace TransformWindow
{
    public class UnitsDropdown : ui6.DropdownWithCanvas
    {
        public bool IsActive => Expanded;

        [Header("Units Dropdown")]
        [SerializeField]
        private RectTransform dropdownRT;
        [SerializeField]
        private RectTransform content;
        [SerializeField]
        private Text selectedUnit;
        [SerializeField]
        private float maxHeight;
        [SerializeField]
        private SmartHoverTextButton buttonPrefab;
        private float verticalOffset = 12;

        /// <summary>
        /// Number of buttons spawned by BuildButtonList, used for sizing instead of the action
        /// list.
        /// </summary>
        private int countButtons = 0;
        private SmartHoverActionList actionList;

        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            RefreshSize();
        }

        public Units selectedValue { get; private set; }

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                if (value)
                {
                    RefreshSize();
                }
            }
        }

        private void RefreshSize()
        {
            // For example, with 11 buttons, a row height of 30 and maxHeight 200, the content is
            // 342 while the visible panel is clamped to 200.
            float newSize = verticalOffset + countButtons * HelperV5.UIElementHeight;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);

            if (newSize > maxHeight)
            {
                newSize = maxHeight;
            }

            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);
        }

        /// <summary>
        /// Reads back the label, which may be the multiple-values text rather than a unit name.
        /// </summary>
        public string SelectedUnitsText => selectedUnit.text;

        public void SetSelectedUnits(Units? units)
        {
            var unitsText = units.HasValue ? GetUnitsLocalizedString(units.Value) : TransformViewer.MultipleValuesText;
            selectedUnit.text = unitsText;
            // For null, selectedValue becomes default(Units), which cannot be told apart from a
            // real selection of that value.
            selectedValue = units ?? default;
        }

        private void BuildButtonList()
        {
            var enumUnits = System.Enum.GetNames(typeof(Units));
            // The pool is created with one slot per unit, matching the buttons spawned below.
            ObjectPoolExtensions.CreatePool(buttonPrefab, enumUnits.Length);
            for (int i = 0; i < enumUnits.Length; i++)
            {
                // Each name's index is cast to Units, so button i stands for enum value i. unit is
                // a loop-local, so each lambda keeps its own value.
                var unit = (Units)i;
                var button = ObjectPoolExtensions.Spawn(buttonPrefab, content);
                button.SetCaption(GetUnitsLocalizedString(unit));
                actionList.Add(button, () => OnDropdownButtonClicked(unit));
                countButtons++;
            }
        }

        private void OnDropdownButtonClicked(Units unit)
        {
            Expanded = false;
            SetSelectedUnits(unit);
        }

        private string GetUnitsLocalizedString(Units units)
        {
            switch (units)
            {
                case Units.Centimeters:
                    return UserText.Transform_Units_Centimeters;
                case Units.Feet:
                    return UserText.Transform_Units_Feet;
                case Units.Inches:
                    return UserText.Transform_Units_Inches;
                case Units.Kilometers:
                    return UserText.Transform_Units_Kilometers;
                case Units.Meters:
                    return UserText.Transform_Units_Meters;
                case Units.Microinches:
                    return UserText.Transform_Units_Microinches;
                case Units.Micrometers:
                    return UserText.Transform_Units_Micrometers;
                case Units.Miles:
                    return UserText.Transform_Units_Miles;
                case Units.Millimeters:
                    return UserText.Transform_Units_Millimeters;
                case Units.Mils:
                    return UserText.Transform_Units_Mils;
                case Units.Yards:
                    return UserText.Transform_Units_Yards;
            }
            // Any unit not listed above gets an empty caption.
            return string.Empty;
        }

        public void Consume(input2.IReusableData inputData)
        {
            if (IsActive == false)
            {
                return;
            }

            actionList.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
        }
    }
}
