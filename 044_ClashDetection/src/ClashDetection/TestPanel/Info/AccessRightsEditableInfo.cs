/*
 * Shows the access-rights field: a list of administrators, a list of result editors and a privacy
 * caption, drawn under the shared ClashTestFieldEditableInfo row that owns the expand and edit
 * buttons, the warning and the visibility. The events and Visible only forward to that shared
 * component, so subscribers attach to it directly. Refresh updates the base row first, then passes
 * the base isExpanded flag down so the list rows collapse or grow with it.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{

    public class AccessRightsEditableInfo : MonoBehaviour, ISingleEditFieldView<AccessRightsEditableInfo.RefreshData>
    {
        public struct RefreshData
        {
            public List<string> administratorsCaptions;
            public List<string> resultEditorsCaptions;
            public string privacyCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
            public bool isLoading;
        }

        /// <summary>
        /// One caption row; Visible toggles the whole holder object.
        /// </summary>
        [Serializable]
        private class SingleField
        {
            [SerializeField] private RectTransform holder;
            [SerializeField] private ZText valueLabel;

            public bool Visible
            {
                set => holder.gameObject.SetActive(value);
                get => holder.gameObject.activeSelf;
            }

            public void Refresh(string valueCaption)
            {
                valueLabel.text = valueCaption;
            }
        }

        /// <summary>
        /// Adds a count badge and a collapsible value label to a caption row.
        /// </summary>
        [Serializable]
        private class MultiField : SingleField
        {
            [SerializeField] private LayoutElement valueLabelLayout;
            [SerializeField] private ZText countLabel;

            /// <summary>
            /// The count reads "(3)" when exact and "(3+)" otherwise, and is hidden at zero. A
            /// preferredHeight of -1 unsets the LayoutElement's preferred height so the label can
            /// take its full text height; when collapsed it is pinned to minHeight.
            /// </summary>
            public void Refresh(string valuesCaption, bool isExpanded, int valuesCount, bool isValuesCountExact)
            {
                Refresh(valuesCaption);

                string countLabelFormat = isValuesCountExact ? "({0})" : "({0}+)";
                countLabel.text = string.Format(countLabelFormat, valuesCount);
                countLabel.gameObject.SetActive(valuesCount > 0);

                valueLabelLayout.preferredHeight = isExpanded ? -1 : valueLabelLayout.minHeight;
            }
        }

        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private MultiField administratorsField;
        [SerializeField] private MultiField resultEditorsField;
        [SerializeField] private SingleField privacyField;

        public event Action OnEditClick
        {
            add => baseInfo.OnEditClick += value;
            remove => baseInfo.OnEditClick -= value;
        }

        public event Action OnExpandClick
        {
            add => baseInfo.OnExpandClick += value;
            remove => baseInfo.OnExpandClick -= value;
        }

        public event Action OnTick
        {
            add => baseInfo.OnTick += value;
            remove => baseInfo.OnTick -= value;
        }

        public bool Visible
        {
            get => baseInfo.Visible;
            set => baseInfo.Visible = value;
        }

        public void Refresh(AccessRightsEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            bool isExpanded = refreshData.baseData.isExpanded;
            RefreshAdminsField(refreshData.administratorsCaptions, isExpanded);
            RefreshEditorsField(refreshData.resultEditorsCaptions, isExpanded);
            RefreshPrivacyField(refreshData.privacyCaption);
        }

        /// <summary>
        /// The administrators row is always visible. The count is taken before the fixed
        /// administrators caption is inserted at index 0; this insertion changes the caller's list.
        /// Example: two names give a caption built from three entries and a badge of "(2+)". A null
        /// or empty list shows only the fixed caption and hides the badge.
        /// </summary>
        private void RefreshAdminsField(List<string> captions, bool isExpanded)
        {
            administratorsField.Visible = true;

            int count = captions?.Count ?? 0;
            string valuesCaption;

            if (captions == null || captions.Count == 0)
                valuesCaption = UserText.ProjectClashAdministrators;
            else
            {
                captions.Insert(0, UserText.ProjectClashAdministrators);
                valuesCaption = ListUtil.FormString(captions);
            }

            administratorsField.Refresh(valuesCaption, isExpanded, count, false);
        }

        /// <summary>
        /// Result editors are hidden when there are none, and their badge shows the exact count.
        /// </summary>
        private void RefreshEditorsField(List<string> captions, bool isExpanded)
        {
            bool hasValues = captions != null && captions.Count > 0;
            resultEditorsField.Visible = hasValues;

            if (hasValues)
            {
                var valuesCaption = ListUtil.FormString(captions);
                resultEditorsField.Refresh(valuesCaption, isExpanded, captions.Count, true);
            }
        }

        /// <summary>
        /// A null or empty privacy caption hides the row and leaves its label untouched.
        /// </summary>
        private void RefreshPrivacyField(string caption)
        {
            bool visible = !string.IsNullOrEmpty(caption);
            privacyField.Visible = visible;

            if (visible)
                privacyField.Refresh(caption);
        }
    }

}
