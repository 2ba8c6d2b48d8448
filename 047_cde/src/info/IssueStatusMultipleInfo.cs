/*
 * Multi-issue edit field for custom status. The view shows the shared status name and marks it
 * auto-closed when it is a done-category status and every issue was closed automatically. The edit
 * dialog offers statuses that depend on the visible issue types, on SelectedTypeName and on close
 * rights. Per-issue access combines the base check, permission for the target status and what the
 * issue's type allows. Warnings for issues that cannot take the change are split by reason, and
 * each saved edit is published through SelectedStatusName and OnValueEdited.
 */
namespace info
{
    using System;
    using aux;
    using vim;
    using System.Linq;
    using System.Collections.Generic;

    public sealed class IssueStatusMultipleInfo : MultiIssueNullableEditInfoField<IssueInfoData.Status, IssueInfoData.StatusEdit, string>
    {
        /// <summary>
        /// Raised after each saved edit with the new status name, which is null when the selection
        /// is reset.
        /// </summary>
        public event Action<string> OnValueEdited;

        public IssueStatusMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, exporter, Marker.Field.Status, new IssueStatusMultipleInfoAccessChecker(issues, RuntimePropertiesShared.Instance.IsChangeOperationsEnabled))
        {
        }

        /// <summary>
        /// Mirrors changedValue after each save, so it can be read outside this field.
        /// </summary>
        public string SelectedStatusName { get; private set; }

        /// <summary>
        /// Set from outside; when non-empty, a type change is pending together with the status, and
        /// access checks, available statuses and warning texts use this type in place of each
        /// issue's own.
        /// </summary>
        public string SelectedTypeName { private get; set; }

        /// <summary>
        /// Each pair is resolved through GetLocalizedStringByPlatform; the two-line pair reports
        /// both the no-rights and the not-allowed counts, while the StatusOnly pair reports only
        /// the not-allowed count.
        /// </summary>
        private const string WarningTextTwoLineKey = "IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarningFormat";
        private const string WarningTextTwoLineNoExportKey = "IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarningFormat.NoExport";

        private const string WarningTextStatusLineKey = "IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarningFormat.StatusOnly";
        private const string WarningTextStatusLineNoExportKey = "IssueTracker.MultiEditIssueStatus.NotEnoughRightsWarningFormat.StatusOnly.NoExport";

        /// <summary>
        /// Completing the edit with null clears the pending status, so InnerApply skips every
        /// issue.
        /// </summary>
        public void ResetSelectedStatus() => HandleEditComplete(null);

        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.STATUS;

        protected override IssueInfoData.Status BuildViewData()
        {
            GetCurrentValue(out string value, out bool isMultiple);
            aux.TypeHelperShared.LogTask("REV-21195");
            // One issue closed by hand is enough to clear the flag, since TrueForAll needs
            // StatusIsAuto on every selected issue.
            bool isAutoClosed = value != null 
                && IsStatusInDoneCategory(value) 
                && issues.list.TrueForAll(x => x.data.StatusIsAuto);

            return new IssueInfoData.Status()
            {
                customStatusName = value,
                isAutoClosed = isAutoClosed,
                isInherited = isInherited,
                IsMultiple = isMultiple,
                baseData = GetBaseViewData()
            };
        }

        protected override IssueInfoData.StatusEdit GetEditData()
        {
            return new IssueInfoData.StatusEdit()
            {
                availableStatuses = GetAvailableStatuses(),
                canClose = MarkersHelperShared.CanCloseAnyIssue(issues.list),
                canSelectNone = HasChanges,
                OnReturn = HandleEditComplete,
                OnCancel = HandleEditCancel
            };
        }

        public override string GetFieldName() => UserText.Status;

        protected override bool IsSameFields(IssuesHolder issues, out string sameData)
        {
            sameData = null;
            // Compares the custom status name of each issue; an issue without a custom status
            // gives null, which equals only another null.
            bool isSame = ListUtil.IsSameFields(
                                issues.list,
                                s => CustomStatusHelper.GetCustomStatus(s.data)?.Name, (val1, val2) => val1 == val2,
                                out string value);
            if (isSame)
            {
                sameData = value;
            }

            return isSame;
        }

        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            return changedValue == issue.data.CustomStatusName;
        }

        protected override void SaveChanges(string editedData)
        {
            // The base call runs first so that changedValue already holds the new value when it is
            // mirrored and announced.
            base.SaveChanges(editedData);
            SelectedStatusName = changedValue;
            OnValueEdited?.Invoke(changedValue);
        }

        protected override bool HasChangeAccess()
        {
            // Uses the base check rather than this class's override, so the field stays editable
            // when base access holds for at least one issue, whatever status is pending.
            return issues.list.Any(base.CanApplyChangesTo);
        }

        /// <summary>
        /// Checks run in order: an issue already in the target status passes; with no target the
        /// base result decides; missing permission for the target fails; with a pending type,
        /// StatusCanBeChangedWithType alone decides and base access is not consulted; otherwise
        /// base access is needed and the issue's own type must allow the status. For example, with
        /// no pending type, base access and permission granted, an issue whose type does not allow
        /// the target status returns false.
        /// </summary>
        public override bool CanApplyChangesTo(MarkerComponent issue)
        {
            if (ChangedValueIsSameAsOld(issue))
            {
                return true;
            }
            var baseAccess = base.CanApplyChangesTo(issue);
            if (changedValue == null)
            {
                return baseAccess;
            }

            if (!MarkersHelperShared.HasPermissionToChangeToThisStatus(issue.data, changedValue))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(SelectedTypeName))
            {
                return MarkersHelperShared.StatusCanBeChangedWithType(issue, SelectedTypeName, changedValue);
            }
            if (!baseAccess)
            {
                return false;
            }

            var issueType = CustomStatusHelper.GetCustomType(issue.data);
            if (!CustomStatusHelper.TypeAllowsThisStatus(changedValue, issueType))
            {
                return false;
            }
            return true;
        }

        protected override string FormWarningMessageForNonEditableIssues(
            List<MarkerComponent> nonEditableIssues, 
            List<MarkerComponent> totalIssues)
        {
            // The warning text depends on whether a type change goes together with the status
            // change.
            if (string.IsNullOrEmpty(SelectedTypeName))
            {
                return FormWaningForStatusChangeOnly(nonEditableIssues, totalIssues);
            }

            return FormWarningForTypeAndStatusChange(nonEditableIssues, totalIssues);
        }

        private string FormWarningForTypeAndStatusChange(
            List<MarkerComponent> nonEditableIssues,
            List<MarkerComponent> totalIssues)
        {
            // Both counts come from the helper. Example: with 2 issues lacking rights and 3 whose
            // type does not allow the status out of 10, the two-line format receives 2, 3 and 10.
            MarkersHelperShared.CountStatusWarningsForTypeAndStatusChange(nonEditableIssues, SelectedTypeName, changedValue, out var noRights, out var noAllow);
            if (noRights > 0 && noAllow > 0)
            {
                return string.Format(UserText.GetLocalizedStringByPlatform(WarningTextTwoLineKey, WarningTextTwoLineNoExportKey), noRights, noAllow, totalIssues.Count);
            }
            if (noRights == 0 && noAllow > 0)
            {
                return string.Format(UserText.GetLocalizedStringByPlatform(WarningTextStatusLineKey, WarningTextStatusLineNoExportKey), noAllow, totalIssues.Count);
            }
            if (noRights > 0 && noAllow == 0)
            {
                // Only rights are lacking, so the overload taking a count is used with the
                // no-rights number.
                return FormWarningMessageForNonEditableIssues(noRights, totalIssues.Count);
            }

            return base.FormWarningMessageForNonEditableIssues(nonEditableIssues, totalIssues);
        }

        private string FormWaningForStatusChangeOnly(
            List<MarkerComponent> nonEditableIssues, 
            List<MarkerComponent> totalIssues)
        {
            // The two sets cannot overlap: noAllow requires permission, and it excludes issues
            // whose type would change along with the status.
            var noRights = nonEditableIssues.Where(i => !MarkersHelperShared.HasPermissionToChangeToThisStatus(i.data, changedValue));
            var noAllow = nonEditableIssues.Where(i =>
                MarkersHelperShared.HasPermissionToChangeToThisStatus(i.data, changedValue) &&
                !CustomStatusHelper.TypeAllowsThisStatus(changedValue, CustomStatusHelper.GetCustomType(i.data)) &&
                !MarkersHelperShared.ShouldChangeTypeWithStatus(i.data));

            // Each query is enumerated once here by Count, which evaluates the permission checks
            // again.
            int noRightCount = noRights.Count();
            int noAllowCount = noAllow.Count();
            if (noRightCount > 0 && noAllowCount > 0)
            {
                return string.Format(UserText.GetLocalizedStringByPlatform(WarningTextTwoLineKey, WarningTextTwoLineNoExportKey), noRightCount, noAllowCount, totalIssues.Count);
            }
            if (noRightCount == 0 && noAllowCount > 0)
            {
                return string.Format(UserText.GetLocalizedStringByPlatform(WarningTextStatusLineKey, WarningTextStatusLineNoExportKey), noAllowCount, totalIssues.Count);
            }

            // Unlike the type-change path, only missing rights, or no counted reason at all, falls
            // back to the base message built from the full lists.
            return base.FormWarningMessageForNonEditableIssues(nonEditableIssues, totalIssues);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
            {
                MarkersHelperShared.ChangeStatus(issue.data, changedValue, applyImmediately);
            }
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            // A null choice is not written, so the container keeps any status name stored earlier.
            if (changedValue != null)
            {
                dataContainer.IssueStatusName = changedValue;
            }
        }

        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            changedValue = dataContainer.IssueStatusName;
            RefreshData();
        }

        private bool IsStatusInDoneCategory(string statusName)
        {
            var status = CustomStatusHelper.GetStatusByName(statusName);
            return CustomStatusHelper.IsDoneCategory(status);
        }

        private IEnumerable<Marker.CustomStatus> GetAvailableStatuses()
        {
            // With no visible types the list is empty; with exactly one, that type's workflow
            // statuses are used regardless of SelectedTypeName or close rights.
            var availableTypes = CustomStatusHelper.GetAllVisibleTypes().ToArray();
            if (availableTypes.Length < 1)
            {
                return Enumerable.Empty<Marker.CustomStatus>();
            }
            if (availableTypes.Length == 1)
            {
                return CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(availableTypes.FirstOrDefault()));
            }
            // With several types and none selected, the statuses come from the selected issues'
            // own workflows.
            if (string.IsNullOrEmpty(SelectedTypeName))
            {
                return CollectAllStatusesForWorkflows();
            }
            var selectedType = CustomStatusHelper.GetCustomTypeByName(SelectedTypeName);
            // A type name that does not resolve gives an empty list rather than a guess.
            if (!selectedType.HasValue)
            {
                return Enumerable.Empty<Marker.CustomStatus>();
            }
            if (MarkersHelperShared.CanCloseAnyIssue(issues.list))
            {
                return CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(selectedType.Value));
            }
            // Done-category statuses are removed when no selected issue can be closed.
            return CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(selectedType.Value))
                .Where(s => !CustomStatusHelper.IsDoneCategory(s));
        }

        private IEnumerable<Marker.CustomStatus> CollectAllStatusesForWorkflows()
        {
            var list = new List<Marker.CustomStatus>();
            foreach (var issue in issues.list)
            {
                var issueType = CustomStatusHelper.GetCustomType(issue.data);
                // Only issues whose type is visible or is a Navisworks clash type contribute, and
                // only if their status can be changed.
                bool isTypeEnabled = issueType.HasValue && CustomStatusHelper.IsTypeVisible(issueType.Value);
                bool isClashType = issueType.HasValue && CustomStatusHelper.IsNavisworksClashType(issueType.Value);
                if (isTypeEnabled || isClashType)
                {
                    if (MarkersHelperShared.CanChangeStatus(issue.data))
                    {
                        var statuses = CustomStatusHelper.GetCustomStatuses(CustomStatusHelper.GetCustomWorkflow(issue.data));
                        // Done-category statuses are added only for issues this user may close.
                        if (MarkersHelperShared.CanCloseIssue(issue.data))
                        {
                            list.AddRange(statuses);
                        }
                        else
                        {
                            list.AddRange(statuses.Where(s => !CustomStatusHelper.IsDoneCategory(s)));
                        }
                    }
                }
            }

            // An empty list is returned as it is, skipping grouping and sorting.
            if (list.Count == 0)
            {
                return list;
            }

            // Keeps the first status for each name, then sorts with CompareCustomStatus; two
            // workflows that both contain a status named Open yield a single Open entry.
            var availableStatuses = list.GroupBy(s => s.Name).Select(gr => gr.First()).ToList();
            availableStatuses.Sort((a, b) => CustomStatusHelper.CompareCustomStatus(a, b));
            return availableStatuses;
        }
    }
}
