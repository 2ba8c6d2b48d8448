namespace info
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using aux;
    using vim;

    /// <summary>
    /// Fills other multi-edit fields from a stamp template. It keeps no change of its own and only
    /// forwards values to the target, which applies them.
    /// </summary>
    public sealed class IssueSelectStampTemplateInfo : BaseInfoField<IssueInfoData.SelectStampTemplate>,
        IEditInfoField<IssueInfoData.SelectStampEdit>,
        IMultiInfoField,
        ICommonInfoField,
        IMultiEditIssueOpenDataHandler
    {
        private readonly IssuesHolder issuesHolder;
        private readonly ITarget target;
        private IFieldEditorController<IssueInfoData.SelectStampEdit> editor;

        public IssueSelectStampTemplateInfo(IssuesHolder issuesHolder, ITarget target)
        {
            this.issuesHolder = issuesHolder;
            this.target = target;

            Init();
        }

        #region Interface

        public interface ITarget
        {
            ICollection<MarkerComponent> SelectedIssues { get; }
            void ShowFailedChangesMessage(string message);
            IMultiInfoField StampInstanceField { get; }
            void SetStampTemplate(string abr, ColorTypeEnum? color);
            IMultiInfoField StampColorField { get; }
            void SetStampColor(ColorTypeEnum? color);
            IMultiInfoField CustomTypeField { get; }
            void SetCustomType(string customTypeName);
            IMultiInfoField AssigneeField { get; }
            void SetAssignee(UserSelectableData data);
            IMultiInfoField PriorityField { get; }
            void SetPriority(RefNullable<Marker.PriorityEnum> priority);
            IMultiInfoField DeadlineField { get; }
            void SetDeadline(RefNullable<DateTime> data);
            IMultiInfoField WatchersField { get; }
            void AddWatchers(List<UserSelectableData> watchers);
            IMultiInfoField IsPublicField { get; }
            void SetIsPublic(RefNullable<bool> value);
            IMultiInfoField TagsField { get; }
            void AddTags(List<string> tags);
        }

        #endregion

        #region IInfoField

        /// <summary>
        /// Shown only while at least one issue is selected.
        /// </summary>
        public override bool HasData => issuesHolder.list.Count > 0;

        public int ApplyOrder => 0;

        public bool HasChanges => false;

        public bool CanApplyChangesTo(MarkerComponent issue) => true;

        /// <summary>
        /// The stamp field exists only on stamp issues, so non-stamp issues count toward the "no
        /// field" warning and not the "no rights" one.
        /// </summary>
        public bool IssueHasField(MarkerComponent issue) => StampsHelperShared.IsStamp(issue.data);

        void IMultiInfoField.ApplyTo(MarkerComponent issue)
        {
            // no apply logic needed for this one, since any nested multi fields applies itself
        }

        void IMultiInfoField.ClearChanges()
        {
        }
        #endregion

        public void AttachEditor(IFieldEditorController<IssueInfoData.SelectStampEdit> editor) => this.editor = editor;

        protected override IssueInfoData.SelectStampTemplate BuildViewData()
        {
            var data = new IssueInfoData.SelectStampTemplate
            {
                baseData = new IssueInfoData.BaseView
                {
                    isEditable = true,
                    showSelectionBackground = false,
                    EditHandler = EditHandler
                }
            };
            return data;
        }

        private void EditHandler(RectTransform sourceTransform) => editor.OpenEdit(GetFieldName(), GetEditData(), sourceTransform);

        private IssueInfoData.SelectStampEdit GetEditData() => new IssueInfoData.SelectStampEdit(
            StampSelectableData.GetListFromService(),
            HasChanges,
            null,
            OnSelectStampHandler,
           null);

        public override string GetFieldName() => "IssueSelectStampTemplateInfo";
        /// <summary>
        /// A null pick or an unknown abbreviation applies nothing, but the editor is hidden in
        /// every case.
        /// </summary>
        private void OnSelectStampHandler(StampSelectableData data)
        {
            if (data != null)
            {
                var stamp = LSingleton<Stamps>.Instance.GetStampByABR(data.Abr);
                if (stamp != null)
                {
                    var template = stamp.CreateIssueTemplate();
                    ApplySelect(data.Abr, data.Color, template.nn);
                }
            }

            editor.Hide();
        }

        private void ApplySelect(string abr, ColorTypeEnum? colorType, IssueTemplateData template)
        {
            if (target == null)
            {
                Debug.LogWarning("Can't apply stamp template due there's no listener!");
                return;
            }

            // Counts of skipped issues per field name, kept apart for the two warning kinds: the
            // issue has the field but lacks rights, or lacks the field.
            var noRightsByFieldCount = new Dictionary<string, int>();
            var noFieldByFieldCount = new Dictionary<string, int>();

            // return whether the field can be applied to at least one selected issue
            bool TrySetField(IMultiInfoField field, string fieldName)
            {
                var anyValueWasSet = false;
                foreach (var issue in target.SelectedIssues)
                {
                    if (field.CanApplyChangesTo(issue))
                    {
                        anyValueWasSet = true;
                    }
                    else if(field.IssueHasField(issue))
                    {
                        IncrementWarningCounter(noRightsByFieldCount, fieldName);
                    }
                    else
                    {
                        IncrementWarningCounter(noFieldByFieldCount, fieldName);
                    }
                }
                return anyValueWasSet;
            }

            if (TrySetField(target.StampInstanceField, "Stamp"))
            {
                target.SetStampTemplate(abr, colorType);
            }

            // The colour is sent along with the template, so this only counts warnings for issues
            // whose colour cannot change.
            TrySetField(target.StampColorField, "Color");

            // The custom type is counted only when issue types are enabled and the template names
            // one; it is set only if that type is visible.
            if (CustomStatusHelper.IssueTypeEnabled.Value && template.CustomTypeName != null)
            {
                if (TrySetField(target.CustomTypeField, "CustomType") && !CustomStatusHelper.CustomTypeIsNullOrInvisible(template.CustomTypeName))
                {
                    target.SetCustomType(template.CustomTypeName);
                }
            }
            
            if (template.Priority != null)
            {
                if (TrySetField(target.PriorityField, "Priority"))
                {
                    target.SetPriority(template.Priority);
                }
            }
            
            // Assignee has no null guard, so an empty template assignee still goes through the
            // email lookup and is set.
            if (TrySetField(target.AssigneeField, "Assignee"))
            {
                target.SetAssignee(UserSelectableData.GetByEmail(template.Assignee));
            }
            
            if (template.Deadline != null)
            {
                if (TrySetField(target.DeadlineField, "Deadline"))
                {
                    target.SetDeadline(new RefNullable<DateTime>(template.Deadline.Value));
                }
            }
            
            if (template.Watchers != null)
            {
                if (TrySetField(target.WatchersField, "Watchers"))
                {
                    // Each watcher email is looked up separately; the list keeps the template
                    // order.
                    var watchers = new List<UserSelectableData>(template.Watchers.Count);
                    foreach (var watcherEmail in template.Watchers)
                    {
                        watchers.Add(UserSelectableData.GetByEmail(watcherEmail));
                    }
                    target.AddWatchers(watchers);
                }
            }
            
            if (template.IsPublic != null)
            {
                if (TrySetField(target.IsPublicField, "Public"))
                {
                    target.SetIsPublic(template.IsPublic);
                }
            }

            if (template.Tags != null)
            {
                if (TrySetField(target.TagsField, "Tags"))
                {
                    target.AddTags(template.Tags);
                }
            }

            // Built even when there are no failures; an empty string is then passed to the target.
            var warningMsg = BuildFailedChangesMessage(noRightsByFieldCount, noFieldByFieldCount);
            target.ShowFailedChangesMessage(warningMsg);

            return;

            void IncrementWarningCounter(Dictionary<string, int> dict, string fieldName)
            {
                if (dict.TryGetValue(fieldName, out var oldCount))
                {
                    dict[fieldName] = oldCount + 1;
                    return;
                }

                dict.Add(fieldName, 1);
            }
        }

        /// <summary>
        /// Returns an empty string when nothing failed. Otherwise each localized part is placed
        /// into the outer message with the total selected count, parts split by a blank line.
        /// </summary>
        private string BuildFailedChangesMessage(Dictionary<string, int> noRightsByFieldCount, Dictionary<string, int> noFieldByFieldCount)
        {
            if (noRightsByFieldCount.Count == 0 && noFieldByFieldCount.Count == 0)
                return String.Empty;
            var noRightsTextPacked = BuildWarningMessagePart(noRightsByFieldCount);
            var noFieldTextPacked = BuildWarningMessagePart(noFieldByFieldCount);

            var warnings = new List<string>(2);
            if (noRightsTextPacked.Item2)
            {
                var noRightsMsg = "IssueTracker.FillFieldsFromStamp.NoRights".LocalizeString().FormatString(noRightsTextPacked.Item1);
                warnings.Add(noRightsMsg);
            }
            if (noFieldTextPacked.Item2)
            {
                var noFieldMsg = "IssueTracker.FillFieldsFromStamp.NoField".LocalizeString().FormatString(noFieldTextPacked.Item1);
                warnings.Add(noFieldMsg);
            }

            var finalWarningMsg = "IssueTracker.FillFieldsFromStamp.CannotApply".LocalizeString().FormatString(target.SelectedIssues.Count, warnings.FormStringGeneric("\n\n", null));
            return finalWarningMsg;
        }

        public void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            //no need to save data a.k.a. field's changes, since any changes in other fields (except ourselves), would be saved, 
            //so no need for creating dependencies
        }

        public void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
        }

        /// <summary>
        /// Gives one "field: count" line per field, sorted, and true; null or empty input gives an
        /// empty string and false.
        /// </summary>
        internal static (string, bool) BuildWarningMessagePart(Dictionary<string, int> failedByFieldCount)
        {
            if (failedByFieldCount.IsNullOrEmpty())
                return (string.Empty, false);
            var list = new List<string>(failedByFieldCount.Count);
            var format = "IssueTracker.FillFieldsFromStamp.IssueCountByFieldFormat".LocalizeString();
            foreach (var (fieldName, issueCount) in failedByFieldCount)
            {
                var message = format.FormatString(UserText.GetLocalizedString(fieldName), issueCount.ToString());
                list.Add(message);
            }
            
            // Sorted after localization, so lines follow the localized text and not dictionary
            // order.
            list.Sort();
            var text = list.FormStringGeneric("\n", null);
            return (text, true);
        }
    }
}
