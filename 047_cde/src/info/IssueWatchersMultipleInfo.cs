/*
 * Drives the watchers row of a multi-issue editor. It counts how many selected issues each watcher
 * appears on, shows those counts under resolved names where possible, and keeps two pending lists
 * of users to add and to remove. Editor results arrive through HandleAddEditComplete or
 * HandleRemoveEditComplete, which let the base class update the pending lists and then raise the
 * matching event. On apply, InnerApply sends the pending emails to each issue. The pending lists
 * can also be saved to and restored from a MultiEditIssuesOpenData container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using services;
using vim;

namespace info
{
    ///<summary>
    /// Specific Info field that displayed watchers count for multiple issues
    /// Also has ability to add/remove watchers
    /// Stores list of added and removed watcher emails
    ///</summary>
    public sealed class IssueWatchersMultipleInfo : MultiIssueAddRemoveInfoField<IssueInfoData.WatchersEdit, UserSelectableData>
    {
        /// <summary>
        /// Raised after the base class has handled an add-editor result, carrying the list that was
        /// submitted.
        /// </summary>
        public event Action<List<UserSelectableData>> OnAddValueEdited;
        public event Action<List<UserSelectableData>> OnRemoveValueEdited;

        /// <param name="issues">List of issues for which to calculate watchers</param>
        /// <param name="exporter">Exports warnings if this field is inherited</param>
        public IssueWatchersMultipleInfo(IssuesHolder issues, IIssueWarningsExporter exporter)
            : base(issues, Marker.Field.Watchers, Marker.OP.EditWatchers, exporter)
        {
        }

        /// <summary>
        /// Applies new watchers to clear old added watchers
        /// </summary>
        public void AddWatchers(List<UserSelectableData> watchers)
        {
            HandleAddEditComplete(watchers);
        }

        /// <summary>
        /// Applies new watchers to clear old removed watchers
        /// </summary>
        public void RemoveWatchers(List<UserSelectableData> watchers)
        {
            HandleRemoveEditComplete(watchers);
        }
        
        /// <summary>
        /// Remove value from added/removed lists silently. OnAddValueEdited and onRemoveValueEdited not called
        /// </summary>
        /// <param name="watchers">Watchers to remove from added/removed lists</param>
        public void RemoveFromChangesSilent(List<UserSelectableData> watchers)
        {
            // Drops each given user from both pending lists using IsSameData, then rebuilds the
            // view; neither edit event is raised.
            RemoveSameData(addedValues, watchers);
            RemoveSameData(removedValues, watchers);
            RefreshData();
        }
    
        #region View data

        protected override IssueInfoData.MultiAddRemoveList BuildViewData() {
            bool hasChangeAccess = HasChangeAccess();
            // Counted by email first, because issues store watcher emails; names are only swapped
            // in for display.
            Dictionary<string, int> issueWatchersInfo = GetIssuesWatcherEmailsCounted();
            Dictionary<string, int> fullNameWatchersInfo = TryReplaceWatcherEmailsWithFullNames(issueWatchersInfo);
            // maxElementsCount is the number of selected issues, so a watcher shown as 3 of 3 is
            // on every issue. Removing is blocked when no issue has any watcher, because the raw
            // count dictionary is then null.
            return new IssueInfoData.MultiAddRemoveList
            {
                elementsCountDict = fullNameWatchersInfo,
                elementsToAdd = addedValues.ConvertAll(x => x.FullName),
                elementsToRemove = removedValues.ConvertAll(x => x.FullName),
                maxElementsCount = issues.list.Count,
                
                isAddBlocked = !hasChangeAccess,
                isRemoveBlocked = !hasChangeAccess || issueWatchersInfo == null,
                isExpanded = isExpanded,
                isAddOpen = isAddViewOpen,
                isRemoveOpen = isRemoveViewOpen,
                OnAddClick = HandleAddClick,
                OnRemoveClick = HandleRemoveClick,
                OnExpandClick = HandleExpandClick,
                baseData = GetBaseData(null)
            };
        }

        /// <summary>
        /// The add editor opens with the pending added list and reports back through
        /// HandleAddEditComplete, which also raises OnAddValueEdited.
        /// </summary>
        protected override IssueInfoData.WatchersEdit GetAddEditData() {
            return new IssueInfoData.WatchersEdit
            {
                users = GetAllSelectableUsersForEditor(),
                watchers = addedValues,
                OnReturn = HandleAddEditComplete,
                OnCancel = HandleEditCancel
            };
        }
        
        /// <summary>
        /// The remove editor mirrors the add editor but works on the pending removed list and
        /// returns through HandleRemoveEditComplete.
        /// </summary>
        protected override IssueInfoData.WatchersEdit GetRemoveEditData() {
            return new IssueInfoData.WatchersEdit
            {
                users = GetAllSelectableUsersForEditor(),
                watchers = removedValues,
                OnReturn = HandleRemoveEditComplete,
                OnCancel = HandleEditCancel
            };
        }

        #endregion

        #region External events
        public override string GetFieldName()
        {
            return UserText.Watchers;
        }
        #endregion

        protected override void HandleAddEditComplete(List<UserSelectableData> editedData) {
            base.HandleAddEditComplete(editedData);
            // Invoked after the base handling, so listeners see the pending lists already updated.
            OnAddValueEdited?.Invoke(editedData);
        }

        protected override void HandleRemoveEditComplete(List<UserSelectableData> editedData) {
            base.HandleRemoveEditComplete(editedData);
            OnRemoveValueEdited?.Invoke(editedData);
        }

        /// <summary>
        /// Matching of pending users is delegated to UserSelectableData.IsSameData, which
        /// RemoveFromChangesSilent also relies on.
        /// </summary>
        protected override bool IsSameData(UserSelectableData dataElement, UserSelectableData other) {
            return dataElement.IsSameData(other);
        }
        protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.WATCHERS;
        
        /// <summary>
        /// Sends emails, not display names, for both pending lists; applyImmediately is passed
        /// through to decide how the change is applied.
        /// </summary>
        protected override void InnerApply(MarkerComponent issue) {
            MarkersHelperShared.ChangeWatchers(issue.data, addedValues.ConvertAll(x => x.Email), removedValues.ConvertAll(x => x.Email), applyImmediately);
        }
        
        /// <summary>
        /// Returns null rather than an empty dictionary when no issue has a watcher, and
        /// BuildViewData uses that null to block removal. Example: watcher lists [a, b], [a] and
        /// null across three issues give a=2, b=1. Keys use the account email comparer, so two
        /// emails it treats as equal share one count.
        /// </summary>
        private Dictionary<string, int> GetIssuesWatcherEmailsCounted()
        {
            Dictionary<string, int> result = null;
            foreach (MarkerComponent issueComponent in issues.list)
            {
                if (issueComponent.data.Watchers != null)
                {
                    foreach (var watcherEmail in issueComponent.data.Watchers)
                    {
                        if (result == null)
                        {
                            result = new Dictionary<string, int>(AccountController.EmailEqualityComparer);
                        }

                        if (result.TryGetValue(watcherEmail, out int watcherCount))
                        {
                            result[watcherEmail] = watcherCount + 1;
                        }
                        else
                        {
                            result[watcherEmail] = 1;
                        }
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Returns null for a null or empty input. Each email becomes the user name the account
        /// controller resolves for it, or stays as the email when none resolves; the count is
        /// carried over unchanged.
        /// </summary>
        private Dictionary<string, int> TryReplaceWatcherEmailsWithFullNames(Dictionary<string, int> watcherEmails)
        {
            if (watcherEmails == null || watcherEmails.Count == 0)
            {
                return null;
            }

            Dictionary<string, int> fullNames = new Dictionary<string, int>(AccountController.EmailEqualityComparer);
            
            var accountController = Singleton<AccountController>.Instance;
            foreach (var watcofcatherEmail in watcherEmails)
            {
                var email = watcofcatherEmail.Key;
                var watcherCount = watcofcatherEmail.Value;
                if (accountController.TryResolveUserName(email, out var username))
                {
                    fullNames[username] = watcherCount;
                }
                else
                {
                    fullNames[email] = watcherCount;
                }
            }

            return fullNames;
        }
        
        /// <summary>
        /// Starts from the account-service user list and passes each issue's watcher list to
        /// TryFindOrAddInCollection against it, returning that combined list to the editor.
        /// </summary>
        private List<UserSelectableData> GetAllSelectableUsersForEditor()
        {
            var allUsers = UserSelectableData.GetListFromAccountService();
            foreach (MarkerComponent issueComponent in issues.list)
            {
                UserSelectableData.TryFindOrAddInCollection(issueComponent.data.Watchers, allUsers);
            }
            
            return allUsers;
        }

        public override void SaveDataToContainer(MultiEditIssuesOpenData dataContainer)
        {
            // New lists are made so later edits to the pending lists do not change what the
            // container holds.
            dataContainer.AddedWatchers = new List<UserSelectableData>(addedValues);
            dataContainer.RemovedWatchers = new List<UserSelectableData>(removedValues);
        }
        
        public override void RefreshDataFromContainer(MultiEditIssuesOpenData dataContainer)
        {
            // Both pending lists are cleared first, so a container with null lists restores to no
            // pending changes.
            addedValues.Clear();
            removedValues.Clear();
            if (dataContainer.AddedWatchers != null)
            {
                addedValues.AddRange(dataContainer.AddedWatchers);
            }
            if (dataContainer.RemovedWatchers != null)
            {
                removedValues.AddRange(dataContainer.RemovedWatchers);
            }
            RefreshData();
        }

        /// <summary>
        /// Reports whether applying would leave this issue unchanged. With no pending changes it
        /// returns false. Otherwise it is true only when every added email is already a watcher and
        /// no removed email is; for example watchers [a], added [a], removed [b] gives true.
        /// </summary>
        protected override bool ChangedValueIsSameAsOld(MarkerComponent issue)
        {
            if (addedValues.Count == 0 && removedValues.Count == 0)
            {
                return false;
            }

            // A null Watchers list is treated as empty, as in the counting code.
            List<string> watchers = issue.data.Watchers ?? new List<string>();
            foreach (UserSelectableData added in addedValues)
            {
                if (!watchers.Any(w => AccountController.EmailEqualityComparer.Equals(w, added.Email)))
                {
                    return false;
                }
            }

            foreach (UserSelectableData removed in removedValues)
            {
                if (watchers.Any(w => AccountController.EmailEqualityComparer.Equals(w, removed.Email)))
                {
                    return false;
                }
            }
            
            return true;
        }
    }
}
