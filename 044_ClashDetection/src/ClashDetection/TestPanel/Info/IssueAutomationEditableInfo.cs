/*
 * Summarizes issue-automation settings as nine rows: automation type, location filters, stamps,
 * assignees, deadlines, priorities, tags, watchers and issue types. Each row shows only when its
 * count is positive and its caption non-empty, and a "none" placeholder appears when no row shows.
 * A row with more than one value switches to a multi-value label with a count badge, whose
 * collapsed height is capped. Events and visibility forward to the shared
 * ClashTestFieldEditableInfo row.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{ 
    public class IssueAutomationEditableInfo : MonoBehaviour, ISingleEditFieldView<IssueAutomationEditableInfo.RefreshData>
    {
        /// <summary>
        /// Each caption is the already combined text for one row, and each count decides whether
        /// that row shows and in which label form. Automation type has no count here.
        /// </summary>
        public struct RefreshData
        {
            public string automationTypeCaption;
            public string stampCaptions;
            public string assigneesCaption;
            public string deadlinesCaption;
            public string prioritiesCaption;
            public string tagsCaption;
            public string watchersCaption;
            public string issueTypesCaption;

            public int locationFiltersCount;
            public int stampsCount;
            public int assigneesCount;
            public int deadlinesCount;
            public int prioritiesCount;
            public int tagsCount;
            public int watchersCount;
            public int issueTypesCount;

            public ClashTestFieldEditableInfo.RefreshData baseData;
        }

        /// <summary>
        /// One automation row that holds both a single-value label and a multi-value label, with
        /// only one of them active at a time.
        /// </summary>
        [Serializable]
        private class Field
        {
            [SerializeField] private RectTransform holder;
            [SerializeField] private ZText singleValueLabel;
            [SerializeField] private ZText multiValueLabel;
            [SerializeField] private LayoutElement multiValueLabelLayout;
            /// <summary>
            /// Width used to measure the multi-value text height; the serialized value overrides
            /// the 232 default.
            /// </summary>
            [SerializeField] private float multiValueLabelWidth = 232f;
            /// <summary>
            /// Cap applied to the multi-value label's height while the row is collapsed.
            /// </summary>
            [SerializeField] private float multiValueLabelCollapsedMaxHeight;
            [SerializeField] private ZText countLabel;

            public bool Visible
            {
                set => holder.gameObject.SetActive(value);
                get => holder.gameObject.activeSelf;
            }

            /// <summary>
            /// More than one value shows the multi-value label with a "(n)" badge; otherwise the
            /// single label shows the caption with no badge. Example: a count of 3 gives "(3)",
            /// while a count of 1 gives the single label.
            /// </summary>
            public void Refresh(string valuesCaptionCombined, int valuesCount, bool isExpanded)
            {
                bool isValuesCountMoreThanOne = valuesCount > 1;

                singleValueLabel.gameObject.SetActive(!isValuesCountMoreThanOne);
                multiValueLabel.gameObject.SetActive(isValuesCountMoreThanOne);
                countLabel.gameObject.SetActive(isValuesCountMoreThanOne);

                if (isValuesCountMoreThanOne)
                {
                    countLabel.text = string.Format("({0})", valuesCount);
                    multiValueLabel.text = valuesCaptionCombined;
                    // When collapsed, the height is the smaller of the measured text height and
                    // the cap, so short text leaves no empty space. Example: with a cap of 60, a
                    // measured 40 stays 40 and a measured 100 becomes 60.
                    multiValueLabelLayout.preferredHeight = isExpanded ? -1 : GetMultiValueLabelCollapsedHeight(valuesCaptionCombined);
                }
                else
                {
                    singleValueLabel.text = valuesCaptionCombined;
                }
            }

            private float GetMultiValueLabelCollapsedHeight(string text)
            {
                return Mathf.Min(GetMultiValueLabelPreferredHeight(text), multiValueLabelCollapsedMaxHeight);
            }

            /// <summary>
            /// Builds the measuring size from the width and the collapsed cap, and passes it by
            /// reference to the label's height measurement.
            /// </summary>
            private float GetMultiValueLabelPreferredHeight(string caption)
            {
                var size = new Vector2(multiValueLabelWidth, multiValueLabelCollapsedMaxHeight);
                return multiValueLabel.GetPreferredHeight(ref size, caption);
            }
        }

        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private GameObject noneHolder;
        /// <summary>
        /// FormerlySerializedAs loads values saved under the name "typeField" into this field, so
        /// existing inspector links carry over.
        /// </summary>
        [FormerlySerializedAs("typeField")]
        [SerializeField] private Field automationTypeField;
        [SerializeField] private Field filterByLocationTagsField;
        [SerializeField] private Field stampField;
        [SerializeField] private Field assigneeField;
        [SerializeField] private Field deadlineField;
        [SerializeField] private Field priorityField;
        [SerializeField] private Field tagsField;
        [SerializeField] private Field watchersField;
        [SerializeField] private Field issueTypeField;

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

        /// <summary>
        /// The base row is refreshed first. Automation type is passed a count of 1, so it shows
        /// whenever its caption is non-empty. The location row uses a fixed localized caption and
        /// depends only on its filter count. `|=` does not short-circuit, so every row is refreshed
        /// even after one is found visible.
        /// </summary>
        public void Refresh(IssueAutomationEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);

            string locationFilterEnabledCaption = UserText.GetLocalizedString("IssueAutomation.Advanced.LocationFilters.Enabled");
            bool isExpanded = refreshData.baseData.isExpanded;
            bool hasPropsSet = false;

            hasPropsSet |= RefreshField(automationTypeField, refreshData.automationTypeCaption, 1, isExpanded);
            hasPropsSet |= RefreshField(filterByLocationTagsField, locationFilterEnabledCaption, refreshData.locationFiltersCount, isExpanded);
            hasPropsSet |= RefreshField(stampField, refreshData.stampCaptions, refreshData.stampsCount, isExpanded);
            hasPropsSet |= RefreshField(assigneeField, refreshData.assigneesCaption, refreshData.assigneesCount, isExpanded);
            hasPropsSet |= RefreshField(deadlineField, refreshData.deadlinesCaption, refreshData.deadlinesCount, isExpanded);
            hasPropsSet |= RefreshField(priorityField, refreshData.prioritiesCaption, refreshData.prioritiesCount, isExpanded);
            hasPropsSet |= RefreshField(tagsField, refreshData.tagsCaption, refreshData.tagsCount, isExpanded);
            hasPropsSet |= RefreshField(watchersField, refreshData.watchersCaption, refreshData.watchersCount, isExpanded);
            hasPropsSet |= RefreshField(issueTypeField, refreshData.issueTypesCaption, refreshData.issueTypesCount, isExpanded);

            // The placeholder shows only when all nine rows are hidden.
            noneHolder.SetActive(!hasPropsSet);
        }

        /// <summary>
        /// Sets the row's visibility, fills it only when visible, and returns that visibility by
        /// reading back the holder's activeSelf.
        /// </summary>
        private bool RefreshField(Field field, string valuesCaptionCombined, int valuesCount, bool isExpanded)
        {
            field.Visible = valuesCount > 0 && !string.IsNullOrEmpty(valuesCaptionCombined);
            if (field.Visible)
                field.Refresh(valuesCaptionCombined, valuesCount, isExpanded);

            return field.Visible;
        }

        public bool Visible
        {
            get => baseInfo.Visible;
            set => baseInfo.Visible = value;
        }
    }
}
