/*
 * A selectable user entry for pickers. It is built from an account-service user when one exists,
 * or from details looked up by email alone. The lookup helpers match entries by email through
 * AccountController.EmailsAreEqual. When no entry matches, they append a new one to the caller's
 * list, so that list grows as a side effect. Compare orders entries by full name, with nameless
 * entries first.
 */
using System.Collections.Generic;
using services;
using static ralveto.Project;

namespace info
{
    public class UserSelectableData
    {
        /// <summary>
        /// This is used for emails without an account user record. Name, company, department and
        /// location come from HelperV5 instead.
        /// </summary>
        private UserSelectableData(string email)
        {
            var (fullName, com, dep, loc) = HelperV5.GetUserDetailedInfo(email);
            FullName = fullName;
            Company = com;
            Department = dep;
            Location = loc;
            FullInfo = HelperV5.UserDetailsToString(Company, Department, Location);
            Email = email;
        }

        private UserSelectableData(TeamUser sourceUser)
        {
            FullName = sourceUser.FullName;
            Company = sourceUser.Company;
            Department = sourceUser.Department;
            Location = sourceUser.Location;
            FullInfo = HelperV5.UserDetailsToString(Company, Department, Location);
            Email = sourceUser.EMail;
        }

        /// <summary>
        /// Returns null for a null or empty email. Otherwise it prefers the account user record and
        /// falls back to the email-only constructor.
        /// </summary>
        public static UserSelectableData GetByEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return null;

            var user = AccountController.Instance.FindUser(email);
            if (user != null) return new UserSelectableData(user);

            return new UserSelectableData(email);
        }

        public static List<UserSelectableData> TryFindOrAddInCollection(List<string> emails, List<UserSelectableData> userDatas)
        {
            // A null list yields an empty result. Null or empty emails inside the list are
            // skipped, so the result can be shorter than the input.
            if (emails == null) return new List<UserSelectableData>();

            var datas = new List<UserSelectableData>(emails.Count);
            foreach (var email in emails)
            {
                var data = TryFindOrAddInCollection(email, userDatas);
                if (data != null)
                    datas.Add(data);
            }

            return datas;
        }

        /// <summary>
        /// The search is linear, so each email costs one comparison per entry. The returned entry
        /// is the same instance held in userDatas.
        /// </summary>
        public static UserSelectableData TryFindOrAddInCollection(string email, List<UserSelectableData> userDatas)
        {
            if (string.IsNullOrEmpty(email)) return null;

            // нет, нельзя использовать AccountController.GetUserEmailsAndNames
            // потому что там назначается FullName на индекс
            // что плохо. Один и тот же FullName может быть и ниже и выше в списке
            // ибо они сортируются по емелу менеджером аккаунтов
            foreach (var data in userDatas)
                if (AccountController.EmailsAreEqual(data.Email, email))
                    return data;

            var newData = new UserSelectableData(email);
            // Adding to the caller's list lets a later lookup of the same email find this entry
            // instead of creating another.
            userDatas.Add(newData);
            return newData;
        }

        public static List<UserSelectableData> GetListFromAccountService() =>
            AccountController.Instance.Users.ConvertAll(x => new UserSelectableData(x));

        public string FullName { get; private set; }
        public string Company { get; private set; }
        public string Department { get; private set; }
        public string Location { get; private set; }
        public string FullInfo { get; private set; }
        public string Email { get; private set; }

        /// <summary>
        /// Null entries and entries with an empty FullName sort before named ones and are equal to
        /// each other. For example, a nameless left entry against a right entry named Anna gives
        /// leftValid false and rightValid true, so the result is -1. Two named entries use
        /// string.CompareTo.
        /// </summary>
        public static int Compare(UserSelectableData left, UserSelectableData right)
        {
            var leftValid = left != null && !string.IsNullOrEmpty(left.FullName);
            var rightValid = right != null && !string.IsNullOrEmpty(right.FullName);
            if (leftValid && rightValid)
                return left.FullName.CompareTo(right.FullName);

            if (leftValid) return +1;
            if (rightValid) return -1;

            return 0;
        }

        public bool IsSameData(UserSelectableData other) => IsSameData(this, other);

        /// <summary>
        /// Identity is decided by email alone; names and the other details are ignored.
        /// </summary>
        public static bool IsSameData(UserSelectableData a, UserSelectableData b)
        {
            var emailA = a?.Email;
            var emailB = b?.Email;

            return AccountController.EmailsAreEqual(emailA, emailB);
        }
    }
}
