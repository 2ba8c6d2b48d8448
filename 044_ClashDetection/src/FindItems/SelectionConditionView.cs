/*
 * View for a smart-selection condition that adds a mode dropdown to the base condition view and
 * relays mode picks and test-selection clicks as events. Activity, gesture blockers, input and
 * logging are combined from the base dropdown and the mode dropdown, each handled on its own.
 */
using aux;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    /// <summary>
    /// V2.1
    /// A dual purpose element for:
    /// <br/>
    /// - Showing the selected 3D objects count
    /// - Act as a view - controller for <see cref="SmartSelectionCondition"/>
    /// </summary>
    public class SelectionConditionView : BaseConditionView<FindItemsSettingsDropdown>
    {
        [SerializeField] private float height;
        [SerializeField] private Button testSelectionBtn;
        [SerializeField] private SelectionConditionModeDropdown modeDropdown;
        
        public event Action OnTestSelectionClick;
        public event Action<SmartSelectionCondition.ModeEnum> OnModeSelectionChange;
        
        public override bool IsActive => base.IsActive || modeDropdown.IsActive;

        public float Height => height;

        public override void Init()
        {
            base.Init();
            testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
            modeDropdown.OnModeClicked += ModeDropdown_OnModeClicked;
            modeDropdown.OnInteracted += CallOnInteracted;
        }

        /// <summary>
        /// Updates the mode caption, then closes all dropdowns. A mode pick only raises
        /// OnModeSelectionChange, so its list closes when the new mode is refreshed here.
        /// </summary>
        public void Refresh(SmartSelectionCondition.ModeEnum mode)
        {
            modeDropdown.Refresh(mode);
            CollapseDropdowns();
        }

        /// <summary>
        /// Closing the mode dropdown goes through its Expanded setter, which also clears its hover
        /// selection and moves the underline last.
        /// </summary>
        public override void CollapseDropdowns()
        {
            base.CollapseDropdowns();
            modeDropdown.Expanded = false;
        }

        public override void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            base.GetActiveGesturesBlockers(list);
            modeDropdown.GetActiveGesturesBlockers(list);
        }

        private void ModeDropdown_OnModeClicked(SmartSelectionCondition.ModeEnum mode)
        {
            OnModeSelectionChange?.Invoke(mode);
        }

        private void TestSelectionBtn_OnClick()
        {
            OnTestSelectionClick?.Invoke();
        }
        
        /// <summary>
        /// The two dropdowns are checked separately, so input reaches both if both are open.
        /// </summary>
        public override void Consume(input2.IReusableData inputData)
        {
            if (base.IsActive)
            {
                base.Consume(inputData);
            }

            if (modeDropdown.IsActive)
            {
                modeDropdown.Consume(inputData);
            }
        }
        
        public override void Fill(input2.Input2Log log)
        {
            base.Fill(log);
            modeDropdown.Fill(log);
        }
    }
}
