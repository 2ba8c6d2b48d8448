/*
 * Shows a dropdown of coordinate-system positionings built at runtime from a list the caller
 * supplies. BuildButtonList recycles the previous buttons, spawns one pooled button per
 * positioning and registers a click action for each in a shared action list. A click closes the
 * dropdown and updates the selected positioning and its label. Heights are recomputed from the
 * button count whenever the list is rebuilt or the dropdown opens, and input reaches the buttons
 * only while the dropdown is expanded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace TransformWindow
{
    public class CoordinateSystemDropdown : ui6.DropdownWithCanvas
    {
        public bool IsActive => Expanded;

        [Header("Coordinate System Dropdown")]
        [SerializeField]
        private RectTransform dropdownRT;
        [SerializeField]
        private RectTransform buttonsParent;
        [SerializeField]
        private SmartHoverTextButton buttonPrefab;
        [SerializeField]
        private Text SelectedOptionText;
        [SerializeField]
        private float maxHeight;

        private float verticalOffset = 12;

        private SmartHoverActionList actionList;

        /// <summary>
        /// Buttons currently spawned from the pool, kept so the next rebuild can recycle them.
        /// </summary>
        private List<SmartHoverTextButton> drawedButtons = new List<SmartHoverTextButton>();

        protected override void Awake()
        {
            base.Awake();
            ObjectPoolExtensions.CreatePool(buttonPrefab, 1);
            actionList = new SmartHoverActionList();
            RefreshSize();
        }

        public void BuildButtonList(List<Positioning> positionings)
        {
            DestroyPrevButtons();

            for (int i = 0; i < positionings.Count; i++)
            {
                var positioning = positionings[i];
                var buttonItem = ObjectPoolExtensions.Spawn(buttonPrefab, buttonsParent);
                drawedButtons.Add(buttonItem);
                buttonItem.SetCaption(PositioningLocalization.GetLocalizedString(positioning.Name));
                // positioning is declared inside the loop, so each lambda captures its own item
                // rather than the last one.
                actionList.Add(buttonItem, () => OnDropdownButtonClicked(positioning));
            }

            RefreshSize();
        }

        private void DestroyPrevButtons()
        {
            // The action list is cleared first so that its entries and the spawned buttons are
            // dropped together.
            actionList.Clear();
            foreach (var item in drawedButtons)
            {
                ObjectPoolExtensions.Recycle(item);
            }
            drawedButtons.Clear();
        }

        private void RefreshSize()
        {
            // Content height is the number of rows plus padding, and the visible dropdown is
            // clamped to maxHeight. For example, with 5 buttons, a row height of 30 and maxHeight
            // 100, the content becomes 162 while the dropdown stays at 100.
            float newSize = drawedButtons.Count * HelperV5.UIElementHeight + verticalOffset;
            buttonsParent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);

            if (newSize > maxHeight)
            {
                newSize = maxHeight;
            }

            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize);
        }

        private void OnDropdownButtonClicked(Positioning positioning)
        {
            Expanded = false;
            SetSelectedPositioning(positioning);
        }

        public Positioning selectedPositioning { get; private set; }

        public void SetSelectedPositioning(Positioning positioning)
        {
            selectedPositioning = positioning;

            bool positioningUnset = positioning == null;
            // A null positioning is shown as the shared multiple-values text instead of a name.
            SelectedOptionText.text = positioningUnset ? TransformViewer.MultipleValuesText : PositioningLocalization.GetLocalizedString(positioning.Name);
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
