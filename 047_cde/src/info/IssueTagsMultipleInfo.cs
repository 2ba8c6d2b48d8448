/*
 * Handles tag editing across several issues at once by collecting a list of tags to add
 * (addedValues) and a list to remove (removedValues), without editing any issue directly.
 * BuildViewData shows how many of the issues carry each tag. The add and remove editors return
 * their selections through the base-class handlers. On apply, InnerApply runs once per issue,
 * first creating any new project tags and then changing that issue's tags. Both lists can be
 * copied into a MultiEditIssuesOpenData container and read back from it; reading back replaces the
 * lists and then refreshes the view.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using vim;

#nullable enable

namespace info
{
    /// <summary>
    /// The info data holder for Issue Tags
    /// </summary>
    public sealed class IssueTagsMultipleInfo : MultiIssueAddRemoveInfoField<IssueInfoData.TagsEdit, string>
    {
        public IssueTagsMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            :base(issues, Marker.Field.Tags, Marker.OP.EditTags, exporter)
        {
        }
        
        /// <summary>
        /// Goes through the same handler the add editor returns to, so tags added from code are
        /// treated exactly like tags the user picked.
        /// </summary>
        public void AddTags(List<string> tags)
        {
            HandleAddEditComplete(tags);
        }

        #region BaseOverrides

        protected override IssueInfoData.MultiAddRemoveList BuildViewData()
        {
            // A single access check blocks both adding and removing, and removing is also blocked
            // when no issue has any tag.
            var enableSometimes = HasChangeAccess();
            // This is null when no issue has any tag at all, and that null is what sets
            // isRemoveBlocked below.
            var elementsCountDict = GetIssuesTagsCounted();

            return new IssueInfoData.MultiAddRemoveList
            {
                elementsCountDict = elementsCountDict,
                elementsToAdd = addedValues,
                elementsToRemove = removedValues,
                maxElementsCount = issues.list.Count,
                isAddBlocked = !enableSometimes,
                isRemoveBlocked = !enableSometimes || elementsCountDict == null,
                isExpanded = isExpanded,
                isAddOpen = isAddViewOpen,
                isRemoveOpen = isRemoveViewOpen,

                OnAddClick = HandleAddClick,
                OnRemoveClick = HandleRemoveClick,
                OnExpandClick = HandleExpandClick,

                baseData = GetBaseData()
            };
        }

        protected override IssueInfoData.TagsEdit GetAddEditData()
        {
            // The choice list is the project's tag set plus every tag found on the issues.
            var allTags = GetAllTagsForEditor();
            // Pending additions are merged in so that tags not yet created in the project still
            // show as options and stay selected.
            allTags.UnionWith(addedValues);

            // Add access needs the runtime change flag and at least one issue where EditTags is
            // enabled.
            return new IssueInfoData.TagsEdit
            {
                contentType = IssueInfoData.TagsEdit.ContentType.Tags,

                allTags = allTags,
                addAccessGranted = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value &&
                    issues.list.Exists(m => MarkersHelperShared.IsEnabled(Marker.OP.EditTags, m.data)),
                selected = addedValues,

                OnReturn = HandleAddEditComplete,
                OnCancel = HandleEditCancel,
            };
        }

        /// <summary>
        /// Unlike the add editor, this one does not merge in addedValues, hides the add button and
        /// binds its selection to removedValues.
        /// </summary>
        protected override IssueInfoData.TagsEdit GetRemoveEditData()
        {
            return new IssueInfoData.TagsEdit
            {
                contentType = IssueInfoData.TagsEdit.ContentType.Tags,

                allTags = GetAllTagsForEditor(),
                addAccessGranted = RuntimePropertiesShared.Instance.IsChangeOperationsEnabled.Value &&
                    issues.list.Exists(m => MarkersHelperShared.IsEnabled(Marker.OP.EditTags, m.data)),
                forceHideAddButton = true,
                selected = removedValues,

                OnReturn = HandleRemoveEditComplete,
                OnCancel = HandleEditCancel,
            };
        }

        public override string GetFieldName()
        {
            return UserText.Tags;
        }
        #endregion

        #region InfoFieldOverrides
        protected override void InnerApply(MarkerComponent issue)
        {
            // Runs for every applied issue, before ChangeTags, so the project tag creation step
            // comes before the issue's tags are changed.
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(addedValues);
            MarkersHelperShared.ChangeTags(issue.data, addedValues, removedValues, applyImmediately);        
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.TAGS;
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            // New lists are created, so later edits to addedValues and removedValues do not change
            // what was saved.
            dataContainer.AddedTags = new List<string>(addedValues);
            dataContainer.RemovedTags = new List<string>(removedValues);
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // Both lists are cleared first, so a null list in the container leaves that side empty
            // rather than keeping old values.
            addedValues.Clear();
            removedValues.Clear();

            if (dataContainer.AddedTags != null)
            {
                addedValues.AddRange(dataContainer.AddedTags);
            }

            if (dataContainer.RemovedTags != null)
            {
                removedValues.AddRange(dataContainer.RemovedTags);
            }

    		RefreshData();
        }
        #endregion

        #region MultiIssueFieldOverrides
        /// <summary>
        /// Returns true only when at least one change is pending, every added tag is already on the
        /// issue and no removed tag is on it. For example, tags {a,b} with added {a} and removed
        /// {c} gives true. With no added or removed tags it gives false. With null tags, any added
        /// tag gives false, while removals alone give true.
        /// </summary>
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            if (addedValues.Count == 0 && removedValues.Count == 0)
            {
                return false;
            }
            
            var tags = issue.data.Tags;
            foreach (var addedTag in addedValues)
            {
                if (tags == null || !tags.Contains(addedTag))
                {
                    return false;
                }
            }
            
            foreach (var removedTag in removedValues)
            {
                if (tags != null && tags.Contains(removedTag))
                {
                    return false;
                }
            }
            
            return true;
        }

        protected override bool IsSameData(string dataElement, string other)
        {
            return dataElement == other;
        }

        /// <summary>
        /// Counts how many times each tag occurs across the issues. For example, issues [a,b] and
        /// [a] give {a:2, b:1}. The dictionary is created lazily, so it stays null if no issue has
        /// a tag.
        /// </summary>
        Dictionary<string, int>? GetIssuesTagsCounted()
        {
            Dictionary<string, int>? result = null;
            foreach (var issue in issues.list)
            {
                var tags = issue.data.Tags;
                if (tags != null)
                {
                    foreach (var tag in tags)
                    {
                        if (result == null)
                        {
                            result = new Dictionary<string, int>();
                        }
                        
                        if (result.TryGetValue(tag, out var count))
                        {
                            result[tag] = count + 1;
                        }
                        else
                        {
                            result.Add(tag, 1);
                        }
                    }
                }
            }
            
            return result;
        }

        private HashSet<string> GetAllTagsForEditor()
        {
            // Starts from the set returned by CloneTagsSet and adds each issue's tags to it,
            // skipping issues whose Tags is null.
            var allTags = Singleton<Markers2>.Instance.CloneTagsSet();
            foreach (var issue in issues.list)
            {
                var tags = issue.data.Tags;
                if (tags != null)
                {
                    allTags.UnionWith(tags);
                }
            }
            
            return allTags;
        }
        #endregion
    }
}
