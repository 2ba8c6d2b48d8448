/*
 * Provides a fixed two-option dropdown that lets the user choose between the model origin and a
 * custom rotation point. Awake spawns both pooled buttons once, origin first and then custom, and
 * sizes the panel. A click closes the dropdown, updates the label and raises OnSelectedCustomPoint
 * with true for the custom point and false for the origin. Input is forwarded to the buttons only
 * while the dropdown is expanded.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;
using aux;

namespace TransformWindow
{
    public class RotationPointsDropdown : ui6.DropdownWithCanvas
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

        /// <summary>
        /// Raised only by a user click, not by SetSelectedText.
        /// </summary>
        public event System.Action<bool> OnSelectedCustomPoint;

        private float verticalOffset = 12;
        private const string customStr = "Custom point";
        private const string originStr = "Model origin";

        private SmartHoverActionList actionList;

        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            RefreshSize();
        }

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

        private void BuildButtonList()
        {
            ObjectPoolExtensions.CreatePool(buttonPrefab, 1);
            AddButton(false);
            AddButton(true);
        }

        private void AddButton(bool customPoint)
        {
            var button = ObjectPoolExtensions.Spawn(buttonPrefab, content);
            button.SetCaption(GetLocalizedString(customPoint));
            // customPoint is the method parameter, so each button's lambda keeps its own flag.
            actionList.Add(button, () => OnDropdownButtonClicked(customPoint));
        }

        /// <summary>
        /// Changes only the label, so callers can sync the display without firing
        /// OnSelectedCustomPoint.
        /// </summary>
        public void SetSelectedText(bool customPoint)
        {
            var text = GetLocalizedString(customPoint);
            selectedUnit.text = text;
        }

        private void OnDropdownButtonClicked(bool customPoint)
        {
            Expanded = false;
            SetSelectedText(customPoint);
            OnSelectedCustomPoint?.Invoke(customPoint);
        }

        private string GetLocalizedString(bool customPoint)
        {
            return UserText.GetLocalizedString(customPoint ? customStr : originStr);
        }

        private void RefreshSize()
        {
            // With the two buttons, the content is 12 plus two row heights, and the visible panel
            // is clamped to maxHeight.
            float newSize = verticalOffset + actionList.GetItemCount() * HelperV5.UIElementHeight;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);

            if (newSize > maxHeight)
            {
                newSize = maxHeight;
            }
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);
        }

        public void Consume(input2.IReusableData inputData)
        {
            // Buttons receive no input while the list is closed.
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
