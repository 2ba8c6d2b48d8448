/*
 * Base for filters that match a marker by one property of its assigned user, with subclasses
 * supplying the offered values and the property reader. GetDatas turns GetAllItems into list
 * entries plus a fixed not-set entry, ConvertIds fills the private selected set from stored ids,
 * and MatchFilter tests markers against that set. An assignee email is looked up first among valid
 * team members, then in the license user map without a validity check. A marker with no assignee,
 * an assignee found in neither map, or an empty property value counts as the not-set entry.
 */
using System;
using System.Collections.Generic;
using vim;
using project.settings;

namespace issue.filter
{
    public abstract class AssigneePropertyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        /// <summary>
        /// Fixed id of the not-set entry; ConvertIds accepts it even though GetAllItems never
        /// contains it.
        /// </summary>
        const string notSetGUID = "8ca67d37-1cac-47a1-b458-e611666cfba1";
        const string notSetString = "Not Set";
        readonly HashSet<string> selected = new HashSet<string>();

        protected AssigneePropertyCoreFilter()
        {
        }

        protected abstract HashSet<string> GetAllItems();
        protected abstract string GetProjectUserProperty(ralveto.Project.TeamUser user);

        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var allSet = GetAllItems();
            HashSet<string> selectedIds = GetFoundIds();
            var companies = new HashSet<string>();
            foreach (var item in allSet)
            {
                // Empty values get no entry of their own, since markers with an empty value fall
                // under the not-set entry.
                if(!string.IsNullOrEmpty(item) && !companies.Contains(item))
                {
                    companies.Add(item);
                    yield return new ListFilterData<LocalizableData>()
                    {
                        id = item,
                        orderString = item,
                        isSelected = selectedIds.Contains(item),
                        specificData = new LocalizableData()
                        {
                            caption = item,
                            shouldLocalize = false
                        }
                    };
                }
            }
            yield return new ListFilterData<LocalizableData>()
            {
                id = notSetGUID,
                orderString = (char.MinValue).ToString(),
                isSelected = selectedIds.Contains(notSetGUID),
                specificData = new LocalizableData()
                {
                    caption = notSetString,
                    shouldLocalize = true
                }
            };
        }

        public override bool MatchFilter(Marker marker)
        {
            if (selected.Count == 0)
                return true; // allow all
            var matches = true;
            ralveto.Project.TeamUser user=null;
            if (!string.IsNullOrEmpty(marker.Assigned))
            {
                user = FindUser(marker.Assigned);
            }

            string userProperty=null;
            if (user!=null)
            {
                userProperty = GetProjectUserProperty(user);
            }

            if (string.IsNullOrEmpty(userProperty))
            {
                matches = selected.Contains(notSetGUID);
            }
            else
            {
                matches = selected.Contains(userProperty);
            }

            // OR keeps markers that match; any other mode inverts the test, so markers with a
            // selected value are excluded.
            return (filterMode == IssueFilterMode.OR && matches) ||
                   (filterMode != IssueFilterMode.OR && !matches);
        }


        static ralveto.Project.TeamUser FindUser(string email)
        {
            // Example: an email present in TeamMap whose user fails IsValid misses the first
            // lookup, and the second lookup returns the UsersMap entry for that email whether
            // valid or not.
            if (!TryFindUser(ProjectTeamManager.Instance.TeamMap, email, true, out ralveto.Project.TeamUser user))
                TryFindUser(ProjectTeamManager.Instance.LicenseManager.UsersMap, email, false, out user);
            return user;
        }

        static bool TryFindUser(Dictionary<string, ralveto.Project.TeamUser> users, string email, bool onlyValidUsers, out ralveto.Project.TeamUser user)
        {
            user = null;
            if (users == null)
                return false;
            // A missing key leaves user null; a found but invalid user is still written to user
            // while false is returned, and FindUser's second call resets it.
            return users.TryGetValue(email, out user) && (user.IsValid() || !onlyValidUsers);
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            var origins = GetAllItems();

            existings = new HashSet<string>();
            missings = new HashSet<string>();
            // The selected set is replaced only when fillSelectedDataFromIds is true; otherwise
            // ids are just split into existing and missing.
            if (fillSelectedDataFromIds)
                selected.Clear();
            foreach (var id in ids)
            {
                var hardcodedProperty = false;
                // An id exists if GetAllItems currently offers it or it is the not-set id; any
                // other id, such as a value no longer offered, goes to missings.
                if (origins.Contains(id) || id==notSetGUID)
                {
                    hardcodedProperty = true;
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                        selected.Add(id);
                }
                if (!hardcodedProperty)
                {
                    missings.Add(id);
                }
            }
        }
    }
}
