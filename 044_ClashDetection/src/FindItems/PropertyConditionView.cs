/*
 * View for a property condition row, made of a picker whose layout sets the row height and a
 * settings dropdown whose reset, batch-create and flag actions are relayed as events. The layout
 * variant comes from the available width, and the final height is the picker's laid-out height
 * plus the fixed staticHeight. Input and log calls are fanned out to the base dropdown and the
 * picker, each only while it is open. Init must run before use, since every subscription happens
 * there.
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
    public class PropertyConditionView : BaseConditionView<PropertyConditionSettingsDropdown>
    {
        [SerializeField] private float staticHeight;
        [SerializeField] private float multiRowWidth = 380f;
        [SerializeField] private float singleRowWidth = 800f;
        [SerializeField] private PropertyConditionPicker picker;

        public event Action OnUserSelectionChanged;
        public event Action OnUserResetRequested;
        public event Action OnUserBatchSearchSetsRequested;
        public event Action<PropertyCondition.FlagsEnum> OnUserFlagToggled;

        /// <summary>
        /// Reads the picker's current layout height, so it reflects the most recent RefreshLayout.
        /// </summary>
        public float Height => picker.Layout.Height + staticHeight;
        
        public override void Init()
        {
            base.Init();
            settingsDropdown.OnToggleFlag += SettingsDropdown_OnToggleFlag;
            settingsDropdown.OnResetClick += SettingsDropdown_OnResetClick;
            settingsDropdown.OnBatchCreateSearchSetsClick += SettingsDropdown_OnBatchCreateSearchSetsClick;

            picker.Init();
            picker.OnUserSelectionChanged += Picker_OnSelectionChanged;
            picker.OnInteracted += CallOnInteracted;
        }

        public void RefreshSelection(PropertyConditionData selectedCondition)
        {
            picker.Refresh(selectedCondition);
        }

        public void RefreshFlags(PropertyCondition.FlagsEnum flags)
        {
            settingsDropdown.RefreshFlags(flags);
        }

        public PropertyConditionData GetSelection()
        {
            return picker.GetSelection();
        }

        /// <summary>
        /// Uses the same width-to-variant rule as RefreshLayout, so an estimate and a real layout
        /// for one width pick the same variant.
        /// </summary>
        public float GetEstimateHeight(float width, string valuesCaption)
        {
            var layout = GetLayoutByWidth(width);
            return picker.Layout.GetEstimateHeight(width, layout, valuesCaption) + staticHeight;
        }

        /// <summary>
        /// The picker is laid out first because Height reads its new height. The container is
        /// resized to that height before the same value is returned.
        /// </summary>
        public float RefreshLayout(float availableWidth)
        {
            var layout = GetLayoutByWidth(availableWidth);
            picker.Layout.RefreshLayout(availableWidth, layout);
            
            thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Height);
            return picker.Layout.Height + staticHeight;
        }
        
        // Dropdown event handler
        // ------------------------

        public override void CollapseDropdowns()
        {
            base.CollapseDropdowns();
            picker.CollapsePickers();
        }

        public override void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            base.GetActiveGesturesBlockers(list);
            picker.GetActiveGesturesBlockers(list);
        }

        /// <summary>
        /// Closes any open menu so that no dropdown stays expanded on a released view.
        /// </summary>
        public override void BeforeRelease()
        {
            CollapseDropdowns();
        }

        /// <summary>
        /// Reset and batch-create close every dropdown first. The flag handler below does not
        /// collapse anything.
        /// </summary>
        private void SettingsDropdown_OnResetClick()
        {
            CollapseDropdowns();
            OnUserResetRequested?.Invoke();
        }

        private void SettingsDropdown_OnBatchCreateSearchSetsClick()
        {
            CollapseDropdowns();
            OnUserBatchSearchSetsRequested?.Invoke();
        }

        private void SettingsDropdown_OnToggleFlag(PropertyCondition.FlagsEnum flag)
        {
            OnUserFlagToggled?.Invoke(flag);
        }

        private void Picker_OnSelectionChanged()
        {
            OnUserSelectionChanged?.Invoke();
        }

        /// <summary>
        /// The middle variant includes both bounds. With the default 380 and 800, a width of 300
        /// gives MultiRows, 380, 600 or 800 give TwoRows, and 801 gives SingleRow.
        /// </summary>
        private PropertyConditionLayout.Layout GetLayoutByWidth(float width)
        {
            PropertyConditionLayout.Layout layout;
            if (width < multiRowWidth)
            { 
                layout = PropertyConditionLayout.Layout.MultiRows;
            }
            else if (width > singleRowWidth)
            {
                layout = PropertyConditionLayout.Layout.SingleRow;
            }
            else
            {
                layout = PropertyConditionLayout.Layout.TwoRows;
            }
            return layout;
        }

        public override bool IsActive
        {
            get
            {
                return base.IsActive || picker.IsActive;
            }
        }

        /// <summary>
        /// The base dropdown and the picker are checked separately, so if both are open both
        /// receive the same input.
        /// </summary>
        public override void Consume(input2.IReusableData inputData)
        {
            if (base.IsActive)
            {
                base.Consume(inputData);
            }

            if (picker.IsActive)
            {
                picker.Consume(inputData);
            }
        }

        public override void Fill(input2.Input2Log log)
        {
            base.Fill(log);
            picker.Fill(log);
        }
    }
}
