/*
 * Filters clashes by the assignee on their target marker. RefreshAllUsers builds the choice list:
 * a Current user entry first, a Not set entry last, and team users and tracked missing assignees
 * between them. The selection is kept as a set of ids, so it survives a rebuild of that list.
 * ProcessFilter tests one clash against the selected ids and the mode, and it only ever sets the
 * filtered flag, never clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using static ralveto.Project;
using services;
using aux;


namespace ClashDetection.ResultsPanel
{
    public class AssigneeCoreFilter : IListCoreFilter<UserCoreFilterData>, ISimpleCoreFilter
    {
        const string currentUserCaption = "Current user";
        const string notSetUserCaption = "Not set";
        const ListFilterMode defaultMode = ListFilterMode.Any;


        readonly List<UserCoreFilterData> allUsers = new List<UserCoreFilterData>();
        /// <summary>
        /// Ids of selected entries: emails, or the current-user and not-set keys used in
        /// RefreshAllUsers.
        /// </summary>
        readonly HashSet<string> selectedIds = new HashSet<string>();

        AccountController accountController;
        MissingAssigneeTracker missingAssigneeTracker;

        public bool IsDefaultState => !selectedIds.Any();
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

        public AssigneeCoreFilter()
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
            // Ids with no entry in allUsers stay selected but are not returned here.
            return allUsers.Where(x => selectedIds.Contains(x.id));
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<UserCoreFilterData> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedIds.Add(item.id);
                    continue;
                }
                selectedIds.Remove(item.id);
            }
        }

        public void ProcessFilter(IClashData clashData)
        {
            var clashAssignee = clashData.TargetMarker?.Assigned;
            // A clash matches when its assignee email is selected, when the assignee is the
            // signed-in account and Current user is selected, or when it has no assignee and Not
            // set is selected. An empty string is not null, so it does not count as Not set.
            var isMatch = (clashAssignee != null && selectedIds.Contains(clashAssignee))
                        || (AccountController.IsSelf(clashAssignee) && selectedIds.Contains("_Current_User_Key_"))
                        || (clashAssignee == null && selectedIds.Contains("_NotSet_User_Key_"));

            // Any hides clashes that don't match, NoneOf hides those that do, and any other mode
            // hides nothing.
            var filterResult = Mode == ListFilterMode.Any
                ? !isMatch
                : Mode == ListFilterMode.NoneOf
                    ? isMatch
                    : false;

            if (filterResult)
            {
                clashData.SetIsFiltered(true);

                // Hiding a group hides each of its children as well.
                if (clashData is IClashGroupData groupData)
                {
                    foreach (var child in groupData.Children)
                    {
                        child.SetIsFiltered(true);
                    }
                }
            }
        }

        public void RefreshAllUsers()
        {
            allUsers.Clear();

            var currentUserData = GetAssigneeData("_Current_User_Key_", currentUserCaption, "___", true);
            allUsers.Add(currentUserData);

            foreach (TeamUser teamUser in accountController.Users)
            {
                var teammateData = GetAssigneeData(teamUser.EMail, teamUser.FullName, "__", false);
                allUsers.Add(teammateData);
            }

            foreach (var email in missingAssigneeTracker.Emails)
            {
                var missingData = GetAssigneeData(email, email, "_", false);
                allUsers.Add(missingData);
            }


            var notSetData = GetAssigneeData("_NotSet_User_Key_", notSetUserCaption, "X", true);
            allUsers.Add(notSetData);
        }

        private UserCoreFilterData GetAssigneeData(string id, string caption, string orderPrefix, bool localizable)
        {
            // The prefix goes in front of the caption to build the order key, so the Current user
            // entry gets "___Current user".
            string order = string.Format("{0}{1}", orderPrefix, caption);
            return new UserCoreFilterData
            {
                id = id,
                caption = caption,
                order = order,
                localizable = localizable
            };
        }

        public bool ClearSelection()
        {
            var state = selectedIds.Any();
            selectedIds.Clear();
            return state;
        }

        public bool Reset()
        {
            var state = ClearSelection()
                      | Mode != ListFilterMode.Any;
            Mode = ListFilterMode.Any;
            return state;
        }
    }
}
