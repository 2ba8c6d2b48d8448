/*
 * Hosts a property-condition picker and keeps its own LayoutElement's minimum and preferred height
 * equal to the layout's current Height. Each user change in the picker re-lays out the multi-row
 * layout for the last width given to RefreshSize, then raises OnChangePropertieConditions with the
 * picker's selection. SetCondition and ResetPropCondition refresh the picker and the height
 * without raising that event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AppProfiler
{
    public class PropertyConditionElement : MonoBehaviour
    {
        [SerializeField] private PropertyConditionLayout propConditionLayout;
        [SerializeField] private PropertyConditionPicker propConditionPicker;
        [SerializeField] private LayoutElement thisLayout;

        public float FlexibleWidth => thisLayout.flexibleWidth;
        public float Height => propConditionLayout.Height;
        /// <summary>
        /// Stays 0 until RefreshSize is called, so any earlier height refresh lays out against zero
        /// width.
        /// </summary>
        private float availableWidth;
        public event Action<PropertyConditionData> OnChangePropertieConditions;

        private void Awake() 
        {
            propConditionPicker.Init();
            propConditionPicker.OnUserSelectionChanged += Picker_OnChangeSelection;
            // The height is taken from the layout before any width has been given.
            thisLayout.minHeight = Height;
            thisLayout.preferredHeight = Height;
        }

        private void Picker_OnChangeSelection()
        {
            // The height is refreshed before the event, so listeners already see the new size.
            RefreshHeight();
            OnChangePropertieConditions?.Invoke(GetCondition());
        }

        public void SetCondition(PropertyConditionData propCondition)
        {
            propConditionPicker.Refresh(propCondition);
            RefreshHeight();
        }

        public void ResetPropCondition()
        {
            // Refreshes the picker with the default value of PropertyConditionData.
            propConditionPicker.Refresh(default);
            RefreshHeight();
        }

        private PropertyConditionData GetCondition()
        {
            return propConditionPicker.GetSelection();
        }

        public void RefreshSize(float availableWidth)
        {
            this.availableWidth = availableWidth;
            RefreshHeight();
        }

        private void RefreshHeight()
        {
            propConditionLayout.RefreshLayout(availableWidth, PropertyConditionLayout.Layout.MultiRows);
            thisLayout.minHeight = Height;
            thisLayout.preferredHeight = Height;
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            propConditionPicker.GetActiveGesturesBlockers(list);
        }

        public void CollapseDropdowns()
        {
            propConditionPicker.CollapsePickers();
        }

        /// <summary>
        /// Computes a height for the given width and caption without changing the stored width or
        /// the LayoutElement.
        /// </summary>
        public float GetEstimateHeight(float availableWidth, string valuesCaption)
        {
            return propConditionLayout.GetEstimateHeight(availableWidth, PropertyConditionLayout.Layout.MultiRows, valuesCaption);
        }
    }
}
