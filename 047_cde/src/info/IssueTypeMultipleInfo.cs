/*
 * Changes the custom type of several issues and keeps their custom statuses valid. changedValue
 * holds the chosen type, and selectedStatusName can hold a status picked in advance.
 * TryMapCustomStatuses must run before apply, because it fills issuesThatWillKeepOldType and
 * newStatusPerIssue, and InnerApply reads both. Without a preselected status, it finds issues
 * whose current status is not in the new type's workflow and asks the user through a single or
 * multiple mapping popup. With one, a helper computes the mapping. The edit button is enabled only
 * when a type can actually be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using JetBrains.Annotations;

namespace info
{
    public sealed class IssueTypeMultipleInfo : 
        MultiIssueNullableEditInfoField<IssueInfoData.CustomType, IssueInfoData.TypeEdit, string>, 
        IMapCustomStatusesHandler
    {
        /// <summary>
        /// When non-empty, this switches status mapping to the helper path and changes how the
        /// non-editable warning is counted.
        /// </summary>
        [CanBeNull] private string selectedStatusName;
        /// <summary>
        /// Issues that InnerApply leaves untouched; only the preselected-status path fills this
        /// set.
        /// </summary>
        private HashSet<MarkerComponent> issuesThatWillKeepOldType = new HashSet<MarkerComponent>();
        /// <summary>
        /// The target status for each issue, passed to ChangeTypeAndStatus; issues with no entry
        /// change type only.
        /// </summary>
        private Dictionary<MarkerComponent, string> newStatusPerIssue = new Dictionary<MarkerComponent, string>();

        /// <summary>
        /// Access is checked by IssueTypeMultipleInfoAccessChecker, which is given the runtime
        /// change-operations flag.
        /// </summary>
        public IssueTypeMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter) : 
            base(issues, exporter, vim.Marker.Field.CustomType, 
                new IssueTypeMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled))
        {
            
        }

        #region BaseOverrides

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.CUSTOM_TYPE;
        }

        public void SetCustomType(string customTypeName)
        {
            HandleEditComplete(customTypeName);
        }
		
        public void SetSelectedStatusName(string statusName)
        {
            selectedStatusName = statusName;
            RefreshData();
        }
        
        protected override IssueInfoData.CustomType BuildViewData()
        {
            GetCurrentValue(out var value, out var isMultiple);
            return new IssueInfoData.CustomType
            {
                customTypeName = value,
                isInherited = isInherited,
                IsMultiple = isMultiple,
                hasChanges = HasChanges,
                
                baseData = GetBaseViewData()
            };
        }

        protected override IssueInfoData.TypeEdit GetEditData()
        {
            return new IssueInfoData.TypeEdit
            {
                canSelectNone = HasChanges,
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel,
            };
        }

        public override string GetFieldName()
        {
            return "Type".LocalizeString();
        }

        #endregion

        protected override bool IsSameFields(IssuesHolder issues, out string sameData)
        {
            // sameData stays null unless every issue reports the same type name.
            sameData = null;
            var isSame = ListUtil.IsSameFields
            (
                issues.list,
                s => CustomStatusHelper.GetCustomTypeName(s.data),
                (val1, val2) => val1 == val2,
                out var fieldValue
            );
            
            if (isSame)
            {
                sameData = fieldValue;
            }

            return isSame;
        }
        
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return changedValue == issue.data.CustomTypeName;
        }

        protected override string FormWarningMessageForNonEditableIssues(List<MarkerComponent> nonEditableIssues,
            List<MarkerComponent> totalIssues)
        {
            // With a preselected status the warning counts only the type replacements the
            // helper reports, not every non-editable issue.
            if (!string.IsNullOrEmpty(selectedStatusName))
            {
                MarkersHelperShared.CountTypeWarningsForTypeAndStatusChange(nonEditableIssues, 
                    changedValue, selectedStatusName, out var replaceTypesCount);
                return FormWarningMessageForNonEditableIssues(replaceTypesCount, totalIssues.Count);
            }

            return FormWarningMessageForNonEditableIssues(nonEditableIssues.Count, totalIssues.Count);
        }

        public async Task<ResultInfo> TryMapCustomStatuses(IEnumerable<MarkerComponent> filteredIssues)
        {
            // With no type chosen there is nothing to map, so the result is Ok.
            if (changedValue != null)
            {
                return await PrepareReplacementStatusesWithPopup(filteredIssues, changedValue, selectedStatusName);
            }

            return ResultInfo.Ok;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Issues in the keep-old-type set are skipped. An issue with a non-null mapped status
            // gets the type and the status together; any other issue gets the type only.
            var keepOldType = issuesThatWillKeepOldType.Contains(issue);
            if (changedValue != null && !keepOldType)
            {
                if (newStatusPerIssue.TryGetValue(issue, out var newCustomStatus))
                {
                    if (newCustomStatus != null)
                    {
                        MarkersHelperShared.ChangeTypeAndStatus(issue.data, changedValue, newCustomStatus, applyImmediately);
                        return;
                    }
                }

                MarkersHelperShared.ChangeType(issue.data, changedValue, applyImmediately);
            }
        }

        private async Task<ResultInfo> PrepareReplacementStatusesWithPopup(IEnumerable<MarkerComponent> filteredIssues, 
            string newCustomTypeName, string newCustomStatus)
        {
            // Issues that already have the target type are left out of all mapping.
            List<MarkerComponent> filteredIssuesList = filteredIssues
                .Where(i => i.data.CustomTypeName != changedValue)
                .ToList();
            // Both collections are cleared on every call so results from an earlier call do not
            // carry over; the helper path below replaces them through out parameters.
            newStatusPerIssue.Clear();
            issuesThatWillKeepOldType.Clear();
            
            if (string.IsNullOrEmpty(newCustomStatus))
            {
                string[] availableStatuses = GetAvailableNewStatuses(newCustomTypeName);
                List<MarkerComponent> issuesWithInvalidStatus = FindIssuesWithInvalidStatus(filteredIssuesList, availableStatuses);
                // When every status is already valid, the maps stay empty and InnerApply changes
                // the type only.
                if (issuesWithInvalidStatus.Count == 0)
                {
                    return ResultInfo.Ok;
                }

                IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus> statusMappingContainer =
                    await ShowMappingPopup(issuesWithInvalidStatus, newCustomTypeName, filteredIssuesList.Count, availableStatuses);
                // A null result from the popup means the user cancelled, so UserCancel is returned
                // and no statuses are prepared.
                if (statusMappingContainer != null)
                {
                    PrepareStatusesPerIssue(filteredIssuesList, statusMappingContainer);
                    return ResultInfo.Ok;
                }

                return ResultInfo.UserCancel;
            }

            MarkersHelperShared.GetIssuesMappingForTypeAndStatusChange(filteredIssuesList, changedValue,
                newCustomStatus, out issuesThatWillKeepOldType, out newStatusPerIssue);
            return ResultInfo.Ok;
        }

        private async Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowMappingPopup(
            List<MarkerComponent> issuesWithInvalidStatus, string newCustomTypeName, int count, string[] availableStatuses)
        {
            // A single affected issue gets the single-status popup built from its own type and
            // status; several issues get one grouped popup.
            if (issuesWithInvalidStatus.Count == 1)
            {
                var issue = issuesWithInvalidStatus.First().data;
                var currentCustomTypeName = CustomStatusHelper.GetCustomTypeName(issue);
                var currentStatusName = CustomStatusHelper.GetCustomStatus(issue)?.Name;
                return await ShowSingleStatusMappingPopup(newCustomTypeName, currentCustomTypeName, currentStatusName, availableStatuses);
            }
            else
            {
                return await ShowMultipleStatusMappingPopup(issuesWithInvalidStatus, count, availableStatuses);
            }
        }

        private void PrepareStatusesPerIssue(List<MarkerComponent> filteredIssuesList, IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus> mappedStatuses)
        {
            foreach (MarkerComponent issue in filteredIssuesList)
            {
                var issueType = CustomStatusHelper.GetCustomType(issue.data)?.Name;
                var currentStatus = CustomStatusHelper.GetCustomStatus(issue.data)?.Name;
                // Each issue is matched to a popup row by the names of its current type and
                // status.
                var mappedStatus = mappedStatuses.FirstOrDefault(m => m.issueType?.Name == issueType && m.currentStatus?.Name == currentStatus);
                // A row with an empty newStatusId adds nothing, so that issue changes type only.
                if (!string.IsNullOrEmpty(mappedStatus.newStatusId))
                {
                    newStatusPerIssue.Add(issue, mappedStatus.newStatusId);
                }
            }
        }

        private static List<MarkerComponent> FindIssuesWithInvalidStatus(IEnumerable<MarkerComponent> filteredIssues, string[] availableStatuses)
        {
            return filteredIssues
                .Where(issue => !ValidateStatus(CustomStatusHelper.GetCustomStatus(issue.data)))
                .ToList();

            // A status is valid only if its name is among the new workflow's names. For example,
            // with ["Open","Done"], an issue in "Review" is invalid.
            bool ValidateStatus(vim.Marker.CustomStatus? status)
            {
                return availableStatuses.Any(availableName => availableName == status?.Name);
            }
        }
        
        private static string[] GetAvailableNewStatuses([NotNull] string newCustomTypeName)
        {
            // A type name that cannot be found gives null instead of a status array.
            var newCustomType = CustomStatusHelper.GetCustomTypeByName(newCustomTypeName);
            if (!newCustomType.HasValue)
            {
                return null;
            }
            
            return CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(newCustomType.Value))
                .Select(s => s.Name)
                .ToArray();
        }

        private async Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowSingleStatusMappingPopup
            (string selectedTypeName, string currentCustomTypeName, string currentStatusName, string[] availableStatuses)
        {
            var selectedType = CustomStatusHelper.GetCustomTypeByName(selectedTypeName);
            var currentType = CustomStatusHelper.GetCustomTypeByName(currentCustomTypeName);
            var currentStatus = CustomStatusHelper.GetStatusByName(currentStatusName);

            // If the current status name cannot be found, the popup falls back to
            // StatusStandardOpen, but the returned row still records the original currentStatus so
            // it can be matched in PrepareStatusesPerIssue.
            var statusToUse = currentStatus ?? CustomStatusHelper.api.StatusStandardOpen;
            var statusId = await SingletonShared<IPlatformSpecific>.Instance.ShowReplacementCustomStatusPopupAsync(
                selectedType, statusToUse, availableStatuses);
            // An empty status id from the popup is treated as a cancel.
            if (!string.IsNullOrEmpty(statusId))
            {
                return new List<IPlatformSpecific.IssueTypeWithMappedStatus>
                {
                    new IPlatformSpecific.IssueTypeWithMappedStatus(currentType, currentStatus, statusId)
                };
            }

            return null;
        }

        private async Task<IReadOnlyList<IPlatformSpecific.IssueTypeWithMappedStatus>> ShowMultipleStatusMappingPopup(
            List<MarkerComponent> issuesWithInvalidStatus, int totalIssueCount, string[] availableStatuses)
        {
            List<IPlatformSpecific.CustomStatusMapping> mappings = new List<IPlatformSpecific.CustomStatusMapping>();
            // Builds one mapping row for each pair of type and current status among the invalid
            // issues, with an empty new status. For example, Bug/Review, Bug/Review and Task/QA
            // give two rows.
            var issuesGroupedByCustomType = issuesWithInvalidStatus.GroupBy(i => CustomStatusHelper.GetCustomType(i.data));
            foreach (var issuesWithType in issuesGroupedByCustomType)
            {
                var customType = issuesWithType.Key;
                var issuesGroupedByCustomStatus = issuesWithType.GroupBy(i => CustomStatusHelper.GetCustomStatus(i.data));
                foreach (var issuesWithStatus in issuesGroupedByCustomStatus)
                {
                    var currentCustomStatus = issuesWithStatus.Key;
                    var mapping = new IPlatformSpecific.CustomStatusMapping(customType, currentCustomStatus, string.Empty, availableStatuses);
                    mappings.Add(mapping);
                }
            }

            // The popup also receives how many issues need mapping and how many are being changed
            // in total.
            return await SingletonShared<IPlatformSpecific>.Instance.ShowCustomStatusMappingPopupForChangingIssueTypeAsync(
                changedValue, issuesWithInvalidStatus.Count, totalIssueCount, mappings);
        }

        #region MultiIssueFieldSaver
        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            // The type is written only when one is chosen; otherwise the container keeps its
            // previous IssueTypeName.
            if (changedValue != null)
            {
                dataContainer.IssueTypeName = changedValue;
            }
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // Overwrites changedValue even when the saved name is null.
            changedValue = dataContainer.IssueTypeName;
            RefreshData();
        }
        #endregion

        protected override bool EditButtonInteractable()
        {
            if(!base.EditButtonInteractable())
            {
                return false;
            }

            // If every issue already has an active type, choosing a different type needs more than
            // one visible type. Otherwise, any visible type is enough. For example, all issues
            // valid with one visible type disables the button.
            bool allHasValidType = AllIssuesHasValidType();
            IReadOnlyList<vim.Marker.CustomType> availableTypes = CustomStatusHelper.GetAllVisibleTypes();
            if (allHasValidType)
            {
                return availableTypes.Count > 1;
            }

            return availableTypes.Count > 0;
        }

        private bool AllIssuesHasValidType()
        {
            return issues.list.All(issue =>
            {
                var type = CustomStatusHelper.GetCustomType(issue.data);
                // An issue with no type, or with an inactive type, makes this false.
                return type.HasValue && type.Value.IsActive;
            });
        }
    }
}
