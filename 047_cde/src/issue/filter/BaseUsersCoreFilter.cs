/*
 * Base for filters that select issues by user e-mail. ConvertIds turns the requested ids into
 * selectedMails, and subclasses match markers against that set. It accepts the current-user key,
 * the not-set id when that option is on, and any e-mail known to the account controller or to the
 * missing-assignee tracker. GetDatas lists the same choices for a picker. StampData and UserData
 * are small value types carrying display text for stamp and user entries.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter
{
    public abstract class BaseUsersCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<UserData>
    {
        protected const string notSetUserId = "1f6765f6-1f1c-48b7-9fcd-f54aedbbec0d";
        private const string currentUserString = "Current User";
        private const string notSetUserString = "Not Set";

        private readonly services.MissingAssigneeTracker missingAssigneeTracker;
        /// <summary>
        /// Compared with the account controller's e-mail comparer, so membership follows its notion
        /// of equal addresses.
        /// </summary>
        protected HashSet<string> selectedMails = new HashSet<string>(services.AccountController.EmailEqualityComparer);

        /// <summary>
        /// When false, the not-set id gets no special handling and is checked like any other
        /// e-mail.
        /// </summary>
        private bool hasNotSetUserOption;

        public abstract override bool MatchFilter(Marker marker);

        public BaseUsersCoreFilter(bool hasNotSetUserOption)
        {
            this.missingAssigneeTracker = aux.LSingleton<services.MissingAssigneeTracker>.Instance;
            this.hasNotSetUserOption = hasNotSetUserOption;
        }

        public IEnumerable<ListFilterData<UserData>> GetDatas()
        {
            var allUsers = aux.Singleton<services.AccountController>.Instance.Users;
            var selectedIds = GetFoundIds();
            // The current-user and not-set entries use a single '\0' order string, the lowest char
            // value, so they sort ahead of the underscore-prefixed user and e-mail entries in an
            // ordinal comparison.
            yield return new ListFilterData<UserData>()
            {
                id = "_Current_User_Key_",
                orderString = '\0'.ToString(),
                isSelected = selectedIds.Contains("_Current_User_Key_"),
                specificData = new UserData() { FirstLine = currentUserString, ShouldLocalize = true }
            };
            foreach (var user in allUsers)
            {
                yield return new ListFilterData<UserData>()
                {
                    id = user.EMail,
                    orderString = "__" + user.FullName,
                    isSelected = selectedIds.Contains(user.EMail),
                    specificData = new UserData(user)
                };
            }
            // E-mails held by the missing-assignee tracker appear as plain entries that show just
            // the address.
            foreach (var email in missingAssigneeTracker.Emails)
            {
                yield return new ListFilterData<UserData>()
                {
                    id = email,
                    isSelected = selectedIds.Contains(email),
                    orderString = "_" + email,
                    specificData = new UserData() { FirstLine = email }
                };
            }
            if (hasNotSetUserOption)
            {
                yield return new ListFilterData<UserData>()
                {
                    id = notSetUserId,
                    orderString = '\0'.ToString(),
                    isSelected = selectedIds.Contains(notSetUserId),
                    specificData = new UserData() { FirstLine = notSetUserString, ShouldLocalize = true }
                };
            }
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            if (fillSelectedDataFromIds)
            {
                selectedMails.Clear();
            }

            foreach (var email in ids)
            {
                bool match = false;
                // The current-user key always counts as existing. It is resolved to the local
                // user's e-mail at conversion time, so the selection follows whoever was local at
                // the last recompute, and it adds nothing if there is no local user.
                if (email == "_Current_User_Key_")
                {
                    existings.Add(email);
                    match = true;
                    if (fillSelectedDataFromIds)
                    {
                        var currUser = aux.Singleton<services.AccountController>.Instance.LocalUser;
                        if (currUser != null)
                        {
                            selectedMails.Add(currUser.EMail);
                        }
                    }
                }
                else
                if (hasNotSetUserOption == true && email == notSetUserId)
                {
                    existings.Add(email);
                    match = true;
                    if (fillSelectedDataFromIds)
                    {
                        selectedMails.Add(email);
                    }
                }
                else if (CheckUserExists(email) == true)
                {
                    existings.Add(email);
                    if (fillSelectedDataFromIds)
                    {
                        selectedMails.Add(email);
                    }
                    match = true;
                }
                if (match == false)
                {
                    missings.Add(email);
                }
            }
        }
        private bool CheckUserExists(string id)
        {
            // An id counts as a user if the missing-assignee tracker holds it or the account
            // controller finds a user for it.
            return missingAssigneeTracker.Emails.Contains(id) || aux.Singleton<services.AccountController>.Instance.FindUser(id) != null;
        }
    }

    /// <summary>
    /// Display data for a stamp choice: an abbreviation, a caption and an optional color.
    /// </summary>
    public readonly struct StampData
    {
        public readonly string abbr, text;
        public readonly vim.ColorTypeEnum? color;

        private StampData(string abbr, string text, vim.ColorTypeEnum? color)
        {
            this.abbr = abbr;
            this.text = text;
            this.color = color;
        }

        public static StampData CreateAny()
        {
            // The any-stamp entry uses a fixed id string as its abbreviation, a fixed caption and
            // no color.
            return new StampData("78f63fa3-0bfa-44ec-928f-5c92bab647f2", "<Any stamp>", null);
        }

        public static StampData CreateFromType(StampType type)
        {
            // The description falls back to the abbreviation when empty, so a type with ABR "RV"
            // and no desc is shown as "RV".
            string desc = string.IsNullOrEmpty(type.desc) ? type.ABR : type.desc;
            var color = StampsHelperShared.GetColorOrDefault(type.vimStampData, type.vimCategoryData);
            return new StampData(type.ABR, desc, color);
        }

        public static StampData CreateMissing(string abbr)
        {
            // Uses the abbreviation as both abbreviation and text, with no color.
            return new StampData(abbr, abbr, null);
        }
    }

    /// <summary>
    /// Display text for a user entry. Both constructors leave ShouldLocalize false; GetDatas sets
    /// it only for the fixed current-user and not-set captions.
    /// </summary>
    public struct UserData
    {
        public string FirstLine;
        public string FullInfo;
        public string Company;
        public string Department;
        public string Location;

        public bool ShouldLocalize;

        public UserData(string userEmail)
        {
            // Item1 becomes the first line and Items 2 to 4 the company, department and location,
            // which are also joined into FullInfo.
            var userInfo = HelperV5.GetUserDetailedInfo(userEmail);
            this.FirstLine = userInfo.Item1;
            this.Company = userInfo.Item2;
            this.Department = userInfo.Item3;
            this.Location = userInfo.Item4;
            this.FullInfo = HelperV5.UserDetailsToString(userInfo.Item2, userInfo.Item3, userInfo.Item4);
            this.ShouldLocalize = false;
        }

        public UserData(ralveto.Project.TeamUser user)
        {
            this.FirstLine = user.FullName;
            this.Company = user.Company;
            this.Department = user.Department;
            this.Location = user.Location;
            this.FullInfo = HelperV5.UserDetailsToString(user.Company, user.Department, user.Location);
            this.ShouldLocalize = false;
        }
    }
}
