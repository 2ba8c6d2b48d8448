/*
 * Represents a user, built from an '&'-separated ticket string, a JSON user object or explicit
 * fields. It is then filled with server capabilities, which move State from Creating to Created,
 * and with a list of licenses guarded by a lock. Static members track the current user, the open
 * project and the change events, and compare addresses with the current user's e-mail without
 * regard to case. Every constructor and Change store the e-mail lowercased with the invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace vim
{
    public partial class UserInfo
    {
        #region Data structures
        /// <summary>
        /// The endpoint list is created on the first AddEndpoint, so a default value has no list.
        /// Because this is a struct, a copy made before that first call never sees endpoints added
        /// later.
        /// </summary>
        public struct ServerStorageInfo
        {
            public struct EndPoint
            {
                public string host;
                public string project_bucket;
                public string region;
            }

            public int port;
            public bool isMultiUpload;

            List<EndPoint> endpoints;

            public void AddEndpoint(EndPoint ep)
            {
                if (endpoints == null)
                    endpoints = new List<EndPoint>();
                endpoints.Add(ep);
            }

            public bool RegionsListReady()
            {
                return endpoints != null && endpoints.Count > 0;
            }

            /// <summary>
            /// A null or empty name falls back to "us-east-1", and regions must match exactly.
            /// Example: with endpoints [eu-west-1, us-east-1], null gives the us-east-1 entry and
            /// "ap-south-1" gives the eu-west-1 entry. It throws when no endpoints were added.
            /// </summary>
            public EndPoint GetEndpoint(string name)
            {
                if (endpoints == null || endpoints.Count == 0)
                    throw new ApplicationException("No endpoints provided");
                if (String.IsNullOrEmpty(name))
                    name = "us-east-1";
                foreach (var ep in endpoints)
                    if (ep.region == name)
                        return ep;
                return endpoints[0];    //default endpoint is the first one
            }
        }

        /// <summary>
        /// Numbered from NONE = 0 to SUPER_ADMIN = 5. License.Set matches the JSON "role" integer
        /// against these values.
        /// </summary>
        public enum UserRole
        {
            NONE = 0,
            GUEST,
            COLLABORATOR,
            CREATOR,
            ADMIN,
            SUPER_ADMIN
        };

        public struct License
        {
            public int id;                  //< Native id
            public string uuid;             //< Uuid
            public string name;             //< License name
            public DateTime expires;        //< License expiration date
            public UserRole role;           //< User role in the license
            public string region;           //< License region 
            public bool frozen;
            public int frozenReason;
            public bool disallowCloud;
            public bool disallowShared;
            public bool isValidAuth;
            public bool clashAutomation;
            public bool allowClashBCFExport;
            public bool isWorkflowEnabled;
            public bool isSeparatedProcoreStatuses;

            /// <summary>
            /// Each key is read through the JsonExtMethods.TryGetValue overloads. A missing key, or
            /// one of the wrong kind, overwrites its field with null, 0 or false. The exceptions
            /// are role and the four licenseOptions flags, which keep their previous values when
            /// absent.
            /// </summary>
            public void Set(JsonElement jLicData)
            {
                // The value must be a JSON number that fits in an Int32. Otherwise id becomes 0.
                jLicData.TryGetValue("id", out id);
                jLicData.TryGetValue("name", out name);
                if (jLicData.TryGetValue("expires", out string squiredDate))
                {
                    try
                    {
                        // AssumeUniversal without AdjustToUniversal reads an unmarked date as UTC
                        // and returns it converted to local time.
                        expires = DateTime.Parse(
                            squiredDate,
                            System.Globalization.DateTimeFormatInfo.InvariantInfo,
                            System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        // A missing or unparsable date is treated as one year from now.
                        expires = DateTime.UtcNow + TimeSpan.FromDays(365);
                    }
                }
                else
                {
                    expires = DateTime.UtcNow + TimeSpan.FromDays(365);
                }

                if (jLicData.TryGetValue("role", out int numRole))
                {
                    var userRole = (UserRole)numRole;
                    // A cast from any int to an enum succeeds, so IsDefined is what rejects
                    // out-of-range values such as 9. Role then keeps its previous value, which is
                    // NONE on a new License.
                    if (Enum.IsDefined(typeof(UserRole), userRole))
                    {
                        role = userRole;
                    }
                }
                    
                jLicData.TryGetValue("region", out region);

                jLicData.TryGetValue("frozen", out frozen);
                jLicData.TryGetValue("frozenReason", out frozenReason);
                jLicData.TryGetValue("disallowCloud", out disallowCloud);
                jLicData.TryGetValue("disallowShared", out disallowShared);
                jLicData.TryGetValue("uuid", out uuid);
                jLicData.TryGetValue("isValidAuth", out isValidAuth);


                if (jLicData.TryGetValue("licenseOptions", out JsonElement licOpts))
                {
                    licOpts.TryGetValue("clashAutomation", out clashAutomation);
                    // The JSON key "allowBCFExport" fills the field allowClashBCFExport.
                    licOpts.TryGetValue("allowBCFExport", out allowClashBCFExport);
                    licOpts.TryGetValue("isWorkflowEnabled", out isWorkflowEnabled);
                    licOpts.TryGetValue("isSeparatedProcoreStatuses", out isSeparatedProcoreStatuses);
                }
            }
        }
        #endregion

        #region Static members
        /// <summary>
        /// Static, so subscribers are told of changes to any instance. Change raises it even when
        /// every argument was empty and nothing changed.
        /// </summary>
        public static event Action OnChange;

        /// <summary>
        /// Fields split on '&amp;' are, in order: name, token, avatar, user id, expires, expiration
        /// and user uuid. At least two fields are required, and any beyond the seventh are ignored.
        /// Example: "Ann Lee&amp;abc&amp;&amp;42" gives userName "Ann Lee", token "abc", avatar "",
        /// userId "42", and null for the rest.
        /// </summary>
        public static bool ExtractUserNameAndToken(string ticketString,
            out string userName, out string token, out string avatar, out string userId, out string expires, out string expiration,
            out string userUuid, out string errMsg)
        {
            string[] l = ticketString.Split(new[] { '&' });
            // Every out parameter must be assigned before either return. The nulls mark fields
            // that a short ticket lacks.
            expiration = userUuid = expires = userId = avatar = token = userName = null;
            errMsg = "";
            if (l.Length < 2)
            {
                errMsg = "invalid ticket format";
                return false;
            }
            userName = l[0];
            token = l[1];
            if (l.Length > 2)
                avatar = l[2];
            if (l.Length > 3)
                userId = l[3];
            if (l.Length > 4)
                expires = l[4];
			if (l.Length > 5)
				expiration = l[5];
			if (l.Length > 6)
				userUuid = l[6];
			return true;
        }

        /// <summary>
        /// A null or empty argument leaves the current value unchanged.
        /// </summary>
        public void Change(string first_name, string last_name, string email, string avatar)
        {
            if (!String.IsNullOrEmpty(first_name))
                FirstName = first_name;
            if (!String.IsNullOrEmpty(last_name))
                LastName = last_name;
            if (!String.IsNullOrEmpty(email))
                EMail = email?.ToLowerInvariant();
            if (!String.IsNullOrEmpty(avatar))
                AvatarUrl = avatar;
            OnChange?.Invoke();
        }
        #endregion

        #region Instance members

        /// <summary>
        /// The ticket text is parsed by the string constructor, and only after that is Ticket
        /// stored. Instances from the other constructors have no ticket, so IsLogin is false for
        /// them.
        /// </summary>
        public UserInfo(ITicket ticket, string email, ServerNode region)
            : this(ticket.Value, email, region)
        {
            Ticket = ticket;
        }

        /// <summary>
        /// Also serves as the lock object for every license method. The list is cleared and
        /// refilled in place rather than reassigned.
        /// </summary>
        List<License> Licenses = new List<License>();

        bool _pending = false;
        /// <summary>
        /// Starts at Creating, which equals LoggedIn. UpdateCaps_v4 sets it to Created, which
        /// equals Ready.
        /// </summary>
        private UserState state = UserState.Creating;

        public UserInfo(string ticketString, string email, ServerNode region)
        {
            string token, expires, userId, avatar, userName, expiration, userUuid;

            // When the ticket cannot be parsed, the names, token and ids are left blank and
            // FirstName is "Unknown". The e-mail and region are still stored.
            if (!ExtractUserNameAndToken(ticketString, out userName, out token, out avatar, out userId, out expires, out expiration, out userUuid, out var err))
            {
                Token = Uuid = "";
                LastName = UserId = AvatarUrl = "";
                FirstName = "Unknown";
            }
            else
            {
                AvatarUrl = avatar;
                // Split() with no arguments splits on whitespace, and only the first two words are
                // kept, so "Mary Ann Smith" gives FirstName "Mary" and LastName "Ann". An empty
                // name yields one empty element, which sets FirstName to "".
                var names = userName.Split();
                FirstName = "Unknown";
                LastName = "";
                if (names.Length > 0)
                {
                    FirstName = names[0];
                    if (names.Length > 1)
                        LastName = names[1];
                }
                UserId = userId;
                Token = token;
                Uuid = userUuid;
            }
            EMail = email?.ToLowerInvariant();
            ServerRegion = region;
        }

        /// <summary>
        /// The avatar, firstname, lastname and id keys are required: a missing one throws
        /// KeyNotFoundException out of the constructor. The uuid and email keys are optional. A
        /// numeric id becomes its JSON text. ServerRegion and Ticket stay null.
        /// </summary>
        public UserInfo(JsonElement data)
        {
            JsonElementExt _data = (JsonElementExt)data;
            AvatarUrl = _data["avatar"];
            FirstName = _data["firstname"];
            LastName = _data["lastname"];
            UserId = _data["id"];
            try
            {
                Uuid = _data["uuid"];
                amazon.lib.Log.Write("User uuid: " + Uuid);
            }
            catch (KeyNotFoundException)
            {
                amazon.lib.Log.Write("User uuid not specified");
            }

            try
            {
                EMail = _data["email"];
                EMail = EMail?.ToLowerInvariant();
            }
            catch (KeyNotFoundException) { }
        }

        public UserInfo(string UserId, string FirstName, string LastName, string AvatarUrl, string EMail)
        {
            this.UserId = UserId;
            this.FirstName = FirstName;
            this.LastName = LastName;
            this.AvatarUrl = AvatarUrl;
            this.EMail = EMail?.ToLowerInvariant();
        }
        
        /// <summary>
        /// Reads the notifier, ntp, storage and forgot_url servers through the generated
        /// JServersInfoContext, then marks the user as Created.
        /// </summary>
        public void UpdateCaps_v4(JsonElement data)
        {
            var servers = JsonSerializer.Deserialize<ServersInfo>(data, JServersInfoContext.Default.ServersInfo);
            serverNotification = servers.notifier;
            serverNtp = servers.ntp;
            serverStorage = servers.storage;
            serverForgotUrl = servers.forgot_url;
            state = UserState.Created;
        }

        /// <summary>
        /// Writes the same four keys that UpdateCaps_v4 reads, as LitJson output. Returns null
        /// while no storage server is known.
        /// </summary>
        public string GetCaps_v4()
        {
            if (ServerStorage != null)
            {
                var dict = new Dictionary<string, ServerInfo>(4);
                dict["notifier"] = ServerNotification;
                dict["ntp"] = ServerNtp;
                dict["storage"] = ServerStorage;
                dict["forgot_url"] = serverForgotUrl;
                return LitJson.JsonMapper.ToJson(dict);
            }
            else
                return null;
        }

        public List<License> GetLicenses()
        {
            lock (Licenses)
            {
                // Returns a copy so callers can enumerate it without holding the lock. License is
                // a struct, so each entry in the copy is an independent value.
                return new List<License>(Licenses);
            }
        }

        /// <summary>
        /// Replaces the whole list. Data without an "entities" array leaves the list empty.
        /// </summary>
        public void SetLicenses(JsonElement data)
        {
            lock (Licenses)
            {
                Licenses.Clear();
                if (data.TryGetValue("entities", out JsonElement entities) && entities.ValueKind == JsonValueKind.Array)
                {
                    var entitiesCount = entities.GetArrayLength();
                    for (int i = 0; i < entitiesCount; i++)
                    {
                        var licDat = new License();
                        licDat.Set(entities[i]);
                        Licenses.Add(licDat);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces any license with the same id and moves it to the end. Example: [A(1), B(2)]
        /// becomes [B(2), A'(1)].
        /// </summary>
        public void SetLicense(License lic)
        {
            lock (Licenses)
            {
                var idx = Licenses.FindIndex((l) => lic.id == l.id);
                if (idx >= 0)
                    Licenses.RemoveAt(idx);
                Licenses.Add(lic);
            }
        }

        /// <summary>
        /// Returns a copy of the first license whose id matches, or null when none does.
        /// </summary>
        public License? GetLicenseById(int id)
        {
            lock (Licenses)
            {
                foreach(var l in Licenses)
                    if (l.id == id)
                        return l;
            }
            return null;
        }

        public void UpdateAvatar(string avatar)
        {
            // A null avatar is stored locally as "", but it is still passed to the ticket as null.
            AvatarUrl = avatar ?? "";
            Ticket?.UpdateAvatar(avatar);
        }

        public void UpdateUuid(string user_uid)
        {
            Uuid = user_uid ?? "unknown user";
        }

        public string AvatarUrl { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string UserId { get; private set; }
        public string Uuid { get; private set; }
        public string EMail { get; private set; }
        /// <summary>
        /// With an empty LastName this ends in a space, for example "Unknown ".
        /// </summary>
        public string FullName => FirstName + " " + LastName;
        public string Token { get; private set; }
        public ServerNode ServerRegion { get; private set; }

        ServerInfo serverStorage;
        public ServerInfo ServerStorage => serverStorage;
        
        ServerInfo serverNotification;
        public ServerInfo ServerNotification => serverNotification;
        
        ServerInfo serverNtp;
        public ServerInfo ServerNtp => serverNtp;

        ServerInfo serverForgotUrl;
        public ServerInfo ServerForgotUrl => serverForgotUrl;

        public bool pending { get => _pending; set => _pending = value; }

        public UserState State => state;

        public string SettingsUrl
        {
            get
            {
                if (ServerForgotUrl != null)
                {
                    return ServerForgotUrl.protocol + "://" + ServerForgotUrl.host + "/user/security";
                }
                return null;
            }
        }
        #endregion

        #region Project management

        public static event Action OnProjectOpen;
        public static event Action OnProjectClose;

        static ralveto.Project project;

        /// <summary>
        /// A disposed project is dropped and null is returned. Dropping it this way does not raise
        /// OnProjectClose.
        /// </summary>
        public static ralveto.Project Project
        {
            get
            {
                // to avoid crash we just need stop returning already disposed project
                ralveto.Project innerProject = project;
                if (innerProject != null && innerProject.IsDisposed)
                    project = null;
                return project;
            }
        }

        /// <summary>
        /// Reopening the same project does nothing and raises no events. A different project first
        /// closes the previous one, so OnProjectClose fires before OnProjectOpen.
        /// </summary>
        public static void ProjectOpen(ralveto.Project p)
        {
            if (ReferenceEquals(project, p))
                return;
            if (project != null)
                ProjectClose();

            project = p;
            OnProjectOpen?.Invoke();
        }

        /// <summary>
        /// Does nothing, and raises no event, when no project is open.
        /// </summary>
        public static void ProjectClose()
        {
            if (project == null)
                return;
            project = null;
            OnProjectClose?.Invoke();
        }

        /// <summary>
        /// The aliases share values with Creating and Created, so a state set under one name
        /// compares equal to its alias.
        /// </summary>
        public enum UserState
        {
            Creating,
            Created, Confirmed, Offline,
            LoggedIn = Creating, Ready = Created, // the cloud client's (015) names: signed in before the server's caps, and with them
        }

        #endregion

        #region Current User

        public ITicket Ticket { get; private set; }

        /// <summary>
        /// Empty when there is no current user, so comparisons with it fall through to ordinary
        /// string matching.
        /// </summary>
        public static string CurrentUserEMail => CurrentUser?.EMail ?? "";

        public static int CompareUserEmails(string email, string other) => String.Compare(email, other, StringComparison.InvariantCultureIgnoreCase);
        public static bool IsUserEmailSameAsCurrent(string email) => IsUserEmailSame(email, CurrentUserEMail);
        /// <summary>
        /// Ignores case using the invariant culture. Two nulls count as equal, but null does not
        /// equal "".
        /// </summary>
        public static bool IsUserEmailSame(string email, string other) => String.Equals(other, email, StringComparison.InvariantCultureIgnoreCase);
        /// <summary>
        /// Gives the index of the first entry matching the current user's e-mail, or -1 when the
        /// list is null or nothing matches.
        /// </summary>
        public static int FindUserEmailInList(List<string> list) => list?.FindIndex(0, list.Count, IsUserEmailSameAsCurrent) ?? -1;
        public static bool IsUserEmailInList(List<string> list) => IsUserEmailInList(list, CurrentUserEMail);
        public static bool IsUserEmailInSet(HashSet<string> set) => IsUserEmailInSet(set, CurrentUserEMail);

        public static bool IsUserEmailInList(List<string> list, string email)
        {
            // A null list or a null e-mail gives false.
            if (list == null || email == null)
                return false;
            foreach (string e in list)
            {
                if (IsUserEmailSame(e, email))
                    return true;
            }
            return false;
        }

        public static bool IsUserEmailInSet(HashSet<string> set, string email)
        {
            // When the set already ignores case with the invariant culture, its own hash lookup is
            // used. Otherwise LINQ Contains scans every element with that comparer.
            if (ReferenceEquals(set.Comparer, StringComparer.InvariantCultureIgnoreCase))
                return set.Contains(email);
            return set.Contains(email, StringComparer.InvariantCultureIgnoreCase);
        }


        public static ITicket CurrentTicket => CurrentUser?.Ticket;

        /// <summary>
        /// True only when a current user exists and their ticket is not temporary. A user without a
        /// ticket counts as not logged in.
        /// </summary>
        public static bool IsLogin => CurrentUser != null && !(CurrentUser.Ticket?.Temporary ?? true);

        /// <summary>
        /// False when there is no current user or the user has no ticket.
        /// </summary>
        public static bool IsLoginTemporaty => CurrentUser?.Ticket?.Temporary ?? false;

        /// <summary>
        /// Setting this raises no event.
        /// </summary>
        public static UserInfo CurrentUser { get; set; }

        #endregion
    }
}
