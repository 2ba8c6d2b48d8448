/*
 * Drop-down that lists one toggle button per results-table column and raises OnColumnClicked with
 * the column's header type when a button is pressed. Awake builds the buttons once, indexed so
 * that buttons[i] belongs to header type i, and marks the width dirty. Opening the dropdown
 * re-reads each column's enabled flag from ClashResultsColumnsHelper and applies any pending
 * height or width recalculation. A language change re-captions every button through the collected
 * handler and then re-measures the width.
 */
using System;
using Localization;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ColumnSwitcherDropdown : ui6.DropdownWithCanvas
    {
        [Header("ColumnSwitcher")]
        [SerializeField] private ToggleableSmartHoverButton buttonPrefab;
        [SerializeField] private RectTransform bodyRT;
        [SerializeField] private RectTransform content;
        [SerializeField] private RectTransform container;

        /// <summary>
        /// These flags are set when buttons are built or captions change; Expanded clears them and
        /// resizes only when the dropdown opens.
        /// </summary>
        private bool isHeightDirty;
        private bool isWidthDirty;
        private const float addHeightOffset = 12;

        public event Action<eHeaderType> OnColumnClicked;
        public bool IsActive => Expanded;
        
        private ToggleableSmartHoverButton[] buttons;
        private SmartHoverActionList actionList;
        /// <summary>
        /// Multicast delegate holding one caption-refresh lambda per button, invoked on a language
        /// change.
        /// </summary>
        private Action changedLanguageHandler;

        public override bool Expanded 
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                
                if (value)
                {
                    // Button toggles are brought in line with the current column data each time
                    // the dropdown opens.
                    RefreshTogglesState();
                    if (isHeightDirty)
                    {
                        isHeightDirty = false;
                        RefreshHeight();
                    }

                    if (isWidthDirty)
                    {
                        isWidthDirty = false;
                        RefreshWidth();
                    }
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            isWidthDirty = true;
            // This subscription is removed in OnDestroy.
            LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
        }

        private void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
        }

        /// <summary>
        /// Relies on buttons being indexed by header type; an index outside the array is ignored.
        /// </summary>
        public void SetIsColumnEnabled(eHeaderType type, bool value)
        { 
            int index = (int)type;
            if (index >= 0 && index < buttons.Length)
            {
                buttons[index].SetIsToggled(value);
            }
        }
        
        private void BuildButtonList()
        {
            int count = (int)eHeaderType.Count;
            buttonPrefab.CreatePool(count);

            buttons = new ToggleableSmartHoverButton[count];

            for (int i = 0; i < count; i++)
            {
                var headerData = ClashResultsColumnsHelper.GetData((eHeaderType)i);
                ToggleableSmartHoverButton btn = buttonPrefab.Spawn(content);
                btn.SetCaption(ClashResultsColumnsHelper.GetCaption(headerData.Type));
                btn.RefreshTooltip(ClashResultsColumnsHelper.GetTooltipCaption(headerData.Type));
                // btn and headerData are declared inside the loop, so each lambda refreshes its
                // own button.
                changedLanguageHandler += () => btn.SetCaption(ClashResultsColumnsHelper.GetCaption(headerData.Type));
                btn.SetIsToggled(headerData.IsEnabled);

                actionList.Add(btn, () => OnDropdownbuttonClicked(btn, headerData.Type));
                buttons[i] = btn;
            }

            isHeightDirty = true;
        }

        private void RefreshTogglesState()
        {
            int count = (int)eHeaderType.Count;
            for (int i = 0; i < count; i++)
            {
                var currType = (eHeaderType)i;
                var data = ClashResultsColumnsHelper.GetData(currType);
                SetIsColumnEnabled(currType, data.IsEnabled);
            }
        }

        private void RefreshHeight()
        {
            // Content height plus 12 of padding, capped by the container: content of 300 in a
            // container of 250 gives 250.
            var newHeight = Mathf.Min(content.rect.height + addHeightOffset, container.rect.height);
            bodyRT.sizeDelta = new Vector2(bodyRT.sizeDelta.x, newHeight);
        }

        private void OnDropdownbuttonClicked(ToggleableSmartHoverButton button, eHeaderType type)
        {
            OnColumnClicked?.Invoke(type);
        }

        private void RefreshWidth()
        {
            float sideOffsetsOfTwoCheckboxes = 54;

            // The width becomes the widest button caption plus a fixed 54 of side padding.
            float maxSideOffsets = 0;
            foreach (var item in buttons)
            {
                maxSideOffsets = Mathf.Max(HelperV5.CalculateCaptionWidth(item.Label, item.Caption), maxSideOffsets);
            }
            maxSideOffsets += sideOffsetsOfTwoCheckboxes;
            
            bodyRT.sizeDelta = new Vector2(maxSideOffsets, bodyRT.sizeDelta.y);
        }

        private void LanguageChangedHandler()
        {
            changedLanguageHandler?.Invoke();
            RefreshWidth();
        }
    }
}
