/*
 * Dropdown for picking one of two smart-selection modes, below selected paths or selected paths
 * only, that shows the current mode's caption while closed. Clicking an option only raises
 * OnModeClicked. It neither closes the list nor changes the caption, which waits for Refresh.
 * Opening places the list below its button when possible, and the underline is reordered among its
 * siblings to match the side the list opened on.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    /// <summary>
    /// Dropdown to set selection mode for smart selection condition.
    /// v2
    /// </summary>
    public class SelectionConditionModeDropdown : DropdownWithCanvas, input2.IInteractableConsumer
    {
        [Header("Selection Condition Mode Dropdown")]
        [SerializeField] private RectTransform rt;
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform underlineRT;
        [SerializeField] private ZText valueLabel;
        [SerializeField] private SmartHoverTextButton belowSelectedBtn;
        [SerializeField] private SmartHoverTextButton selectedOnlyBtn;

        private SmartHoverActionList actionList;

        /// <summary>
        /// Fired, when any mode checkbox was clicked.
        /// </summary>
        public event Action<SmartSelectionCondition.ModeEnum> OnModeClicked;
        public event Action OnInteracted;

        public bool IsActive => Expanded;

        protected override void Awake()
        {
            base.Awake();
            // The action list is built here after base setup, and Consume and Fill use it, so they
            // need Awake to have run.
            actionList = new SmartHoverActionList();
            actionList.Add(belowSelectedBtn, BelowSelectedToggle_OnClick);
            actionList.Add(selectedOnlyBtn, SelectedOnlyToggle_OnClick);
        }

        /// <summary>
        /// What should displayed inside drop down, while dropdown closed.
        /// </summary>
        /// <param name="mode"></param>
        public void Refresh(SmartSelectionCondition.ModeEnum mode)
        {
            valueLabel.text = GetCaption(mode);
        }

        private void BelowSelectedToggle_OnClick()
        {
            OnModeClicked?.Invoke(SmartSelectionCondition.ModeEnum.Below);
        }

        private void SelectedOnlyToggle_OnClick()
        {
            OnModeClicked?.Invoke(SmartSelectionCondition.ModeEnum.Selected);
        }

        /// <summary>
        /// Modes other than Selected and Below get a localized fallback caption instead of an
        /// exception.
        /// </summary>
        private string GetCaption(SmartSelectionCondition.ModeEnum mode)
        {
            switch (mode)
            {
                case SmartSelectionCondition.ModeEnum.Selected:
                    return UserText.SelectedPathsOnly;
                case SmartSelectionCondition.ModeEnum.Below:
                    return UserText.BelowSelectedPaths;
                
                default:
                    return "Unsupported mode".LocalizeString();
            }
        }

        // Dropdown features
        // ------------------------------

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // Only the open list blocks gestures, and a closed dropdown adds nothing.
            if (Expanded)
            {
                list.Add(dropdownRT);
            }
        }
        
        public void Consume(input2.IReusableData inputData)
        {
            actionList.Consume(inputData);
        }
        
        public void Fill(input2.Input2Log log)
        {
            log.Add("Selection Condition Mode");
            actionList.Fill(log);
        }

        public override bool Expanded
        {
            get => base.Expanded;

            // shownAtTop stays false on closing, so a closed dropdown always puts the underline
            // last among its siblings. On opening, it is true only if the opener placed the list
            // somewhere other than below the button. Sibling order sets draw order and, inside a
            // layout group, position.
            set
            {
                base.Expanded = value;

                bool shownAtTop = false;
                if(value)
                {
                    var result = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt);
                    shownAtTop = !DropdownHelper.IsBottom(result);
                    OnInteracted?.Invoke();
                }
                else
                {
                    actionList.ResetSelection();
                }

                if (shownAtTop)
                {
                    underlineRT.SetAsFirstSibling();
                }
                else
                {
                    underlineRT.SetAsLastSibling();
                }
            }
        }
    }
}
