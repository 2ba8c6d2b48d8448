/*
 * Filters clashes by who approved them, matching each clash's ApprovedByEmail against the selected
 * user ids. RefreshAllUsers builds the user list in a fixed order: a current-user entry, every
 * account user, each email from the missing-assignee tracker, any extra emails passed in, and a
 * not-set entry. Ids are compared with the account email comparer, and two special ids stand for
 * the current user and for an empty approver. ProcessFilter only sets hidden flags, at clash or
 * group level depending on scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using services;
using aux;
using static ralveto.Project;

namespace ClashDetection.ResultsPanel
{
    public class IgnoredByCoreFilter : IListCoreFilter<UserCoreFilterData>, ISimpleCoreFilter
    {
        private const string currentUserCaption = "Current User";
        private const string notSetUserCaption = "Not Set";
        
        public bool IsDefaultState => !selectedIds.Any();
        public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;

        private AccountController accountController;
        private MissingAssigneeTracker missingAssigneeTracker;
        private List<UserCoreFilterData> allUsers = new List<UserCoreFilterData>();
        /// <summary>
        /// Holds extra emails to list; it is replaced by the set passed to
        /// RefreshAllUsers(HashSet).
        /// </summary>
        private HashSet<string> ignoredByEmails = new HashSet<string>(AccountController.EmailEqualityComparer);
        /// <summary>
        /// Holds ids rather than entries, so a selection survives a rebuild of allUsers.
        /// </summary>
        private HashSet<string> selectedIds = new HashSet<string>(AccountController.EmailEqualityComparer);
        

        /// <summary>
        /// The singletons are read once here, so later refreshes use these same instances.
        /// </summary>
        public IgnoredByCoreFilter()
        {
            accountController = Singleton<AccountController>.Instance;
            missingAssigneeTracker = LSingleton<MissingAssigneeTracker>.Instance;
            RefreshAllUsers();
        }

        public IEnumerable<UserCoreFilterData> GetAllDatas()
        {
            return allUsers;
        }

        public IEnumerable<UserCoreFilterData> GetSelectedDatas()
        {
            // Only ids still present in the user list are returned, while matching in
            // CheckClashMatchSelection uses every selected id.
            return allUsers.Where(x => selectedIds.Contains(x.id));
        }

        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetSelection(IEnumerable<UserCoreFilterData> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedIds.Add(item.id);
                }
                else
                {
                    selectedIds.Remove(item.id);
                }
            }
        }

        public void ProcessFilter(IClashData clashData)
        {
            if (clashData is IClashGroupData groupData)
            {
                if (Scope == ClashResultFilterScope.Groups)
                {
                    if (CheckIsNeedFilterOut(groupData))
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    bool isAtLeastOneChildShown = false;

                    foreach (var subData in clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper))
                    {
                        if (CheckIsNeedFilterOut(subData))
                        {
                            subData.SetIsFiltered(true);
                        }
                        else
                        {
                            isAtLeastOneChildShown = true;
                        }
                    }

                    if (!isAtLeastOneChildShown)
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
            }
            else if (clashData is ClashDetectionDataWrapper detectionData)
            {
                if (CheckIsNeedFilterOut(detectionData))
                {
                    detectionData.SetIsFiltered(true);
                }
            }
        }

        /// <summary>
        /// In Groups scope, a group that is not approved is always hidden; an approved group is
        /// hidden when none of its children matches.
        /// </summary>
        private bool CheckIsNeedFilterOut(IClashGroupData groupData)
        {
            if (!groupData.IsApproved)
                return true;
            return !groupData.Children.ConvertAll(x => x as ClashDetectionDataWrapper).Any(CheckClashMatchSelection);
        }

        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper clashDetectionData)
        {
            return !CheckClashMatchSelection(clashDetectionData);
        }

        private bool CheckClashMatchSelection(ClashDetectionDataWrapper clashDetectionData)
        {
            var approvedByEmail = clashDetectionData.ClashData.ApprovedByEmail;
            return CheckClashMatchSelection(approvedByEmail);
        }

        private bool CheckClashMatchSelection(string approvedByUserId)
        {
            // There are three ways to match: the approver's email itself is selected; the approver
            // is the signed-in user and the current-user entry is selected; or there is no
            // approver (null or empty) and the not-set entry is selected. For example, selecting
            // only the current-user entry keeps clashes approved by self and hides the rest.
            return selectedIds.Contains(approvedByUserId)
                   || AccountController.IsSelf(approvedByUserId) && selectedIds.Contains("_Current_User_Key_")
                   || string.IsNullOrEmpty(approvedByUserId) && selectedIds.Contains("_NotSet_User_Key_");
        }
        
        public void RefreshAllUsers(HashSet<string> ignoredByEmails)
        {
            // Keeps a reference to the caller's set rather than a copy; the rebuild below makes
            // its own copy.
            this.ignoredByEmails = ignoredByEmails;
            RefreshAllUsers();
        }

        public void RefreshAllUsers()
        {
            allUsers.Clear();

            var currentUserData = GetUserData("_Current_User_Key_", currentUserCaption, "___", true);
            allUsers.Add(currentUserData);

            // A copy that uses the email comparer. Emails found in the loops below are removed
            // from it, so the last loop adds only those not yet listed.
            HashSet<string> unaddedEmails = new HashSet<string>(ignoredByEmails, AccountController.EmailEqualityComparer);

            foreach (var user in accountController.Users)
            {
                var userData = GetUserData(user.EMail, user.FullName, "__", false); // Person name should be shown as is
                allUsers.Add(userData);
                unaddedEmails.Remove(user.EMail);
            }

            foreach (var email in missingAssigneeTracker.Emails)
            {
                var userData = GetUserData(email, email, "_", false);
                allUsers.Add(userData);
                unaddedEmails.Remove(email); //doesn't really needed since email of each user must be unique, but just in case.
            }

            // These are emails from the ignored-by set that matched no account user or tracker
            // email; each uses the email as its caption.
            foreach (var email in unaddedEmails)
            {
                var userData = GetUserData(email, email, "_", false);
                allUsers.Add(userData);
            }
            
            // The not-set entry is added last, after all email entries.
            var notSetUserData = GetUserData("_NotSet_User_Key_", notSetUserCaption, "X", true);
            allUsers.Add(notSetUserData);
        }

        private UserCoreFilterData GetUserData(string id, string caption, string orderPrefix, bool localizable)
        {
            // The order key is the prefix followed by the caption; for example, prefix X and
            // caption Not Set give XNot Set.
            var order = $"{orderPrefix}{caption}";
            return new UserCoreFilterData()
            {
                id = id,
                caption = caption,
                order = order,
                localizable = localizable,
            };
        }
        


        public bool ClearSelection()
        {
            var wasntDefaultState = selectedIds.Any();
            selectedIds.Clear();
            return wasntDefaultState;
        }

        /// <summary>
        /// Returns true when the selection was non-empty or the scope was not Subclashes.
        /// </summary>
        public bool Reset()
        {
            var wasntDefaultState = ClearSelection();
            wasntDefaultState = wasntDefaultState || Scope != defaultScope;
            Scope = defaultScope;
            return wasntDefaultState;
        }

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
    }
}
