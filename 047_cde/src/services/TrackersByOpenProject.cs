/*
 * Five trackers keep string sets derived from the open project and notify listeners when they are
 * rebuilt or grow. Each subscribes to project load and unload in its constructor, rebuilds on
 * load, and empties itself on unload unless the app is quitting. The stamp and assignee trackers
 * collect marker values absent from the project's stamp types or team, keeping a second set of
 * known values so that a value dropped from the source becomes missing. The three team trackers
 * gather distinct non-empty company, department or location values from the valid team, listening
 * to team-manager events only between load and unload.
 */
using System;
using System.Collections.Generic;

using ralveto;
using aux;

using project.settings;


namespace services
{
    /// <summary>
    /// Tracks stamp abbreviations missing from loaded project
    /// </summary>
    public class MissingStampTracker
    {
        public static MissingStampTracker Instance => LSingleton<MissingStampTracker>.Instance;

        public event Action OnUpdated;

        /// <summary>
        /// Abbreviations on stamp markers that no current stamp type defines, plus abbreviations of
        /// stamp types that have since been removed.
        /// </summary>
        public HashSet<string> Abbrs { get; private set; }
        /// <summary>
        /// Abbreviations of the stamp types present at the last refresh; lets RefreshDataFromStamps
        /// move a removed type's abbreviation into Abbrs.
        /// </summary>
        private HashSet<string> existingAbbrs; // sometimes we need to know which abbr is ours (disappeared %_% )

        public MissingStampTracker()
        {
            // These subscriptions are kept for the object's lifetime, so the tracker follows every
            // later project load and unload.
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Singleton<Markers2>.Instance.OnMarkersAdded += HandleMarkersAdded;
            LSingleton<Stamps>.Instance.OnChanged += HandleStampsChanged;

            Abbrs = new HashSet<string>();
            existingAbbrs = new HashSet<string>();
        }

        private void Initialize()
        {
            // Abbrs is not cleared here; after a normal unload, Clear has already emptied it.
            RefreshDataFromStamps();
            List<MarkerComponent> markers = Singleton<Markers2>.Instance.issues;
            AddDataFromMarkers(markers);
            OnUpdated?.Invoke();
        }

        private void AddDataFromMarkers(List<MarkerComponent> markers)
        {
            foreach (MarkerComponent marker in markers)
            {
                // Non-stamp markers are ignored; a set keeps each abbreviation once however many
                // markers use it.
                if (StampsHelperShared.IsStamp(marker.data) && !existingAbbrs.Contains(marker.data.StampAbbr))
                {
                    Abbrs.Add(marker.data.StampAbbr);
                }
            }
        }

        private void RefreshDataFromStamps()
        {
            List<StampType> stamps = LSingleton<Stamps>.Instance.GetStamps();

            // Worked example: existingAbbrs {A,B}, Abbrs {X}, stamps now [A,C]; union gives
            // {X,A,B}, the loop removes A and C, leaving Abbrs {X,B} and existingAbbrs {A,C}.
            Abbrs.UnionWith(existingAbbrs);
            existingAbbrs.Clear();

            foreach (StampType stamp in stamps)
            {
                string abbr = stamp.ABR;
                // We do not want to see already existing stamps and unused stamps
                Abbrs.Remove(abbr);
                existingAbbrs.Add(abbr);
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            // On app quit, the sets are left as they are and OnUpdated does not fire.
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleMarkersAdded(List<MarkerComponent> markers)
        {
            // New markers can only add; the stamp list is not re-read here.
            AddDataFromMarkers(markers);
            OnUpdated?.Invoke();
        }

        private void HandleStampsChanged()
        {
            RefreshDataFromStamps();
            // Fires after every stamp change, whether or not Abbrs actually changed.
            OnUpdated?.Invoke();
        }

        private void Clear()
        {
            Abbrs.Clear();
            existingAbbrs.Clear();
            OnUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Tracks companies from team/license
    /// </summary>
    public class CompaniesTracker
    {
        public static CompaniesTracker Instance => LSingleton<CompaniesTracker>.Instance;

        public event Action OnCompaniesChanged;
        /// <summary>
        /// Refreshes only add, so the set never shrinks while a project stays loaded.
        /// </summary>
        public HashSet<string> Companies { get; private set; }

        public CompaniesTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Companies = new HashSet<string>();
        }

        private void Initialize()
        {
            // Cleared first because RefreshDataFromTeam only adds.
            Companies.Clear();
            RefreshDataFromTeam();
            // Attached here rather than in the constructor, so team events are heard only between
            // load and Clear, which detaches them.
            project.settings.ProjectTeamManager.Instance.OnTeamChanged += HandleTeamChanged;
            project.settings.ProjectTeamManager.Instance.LicenseManager.OnWasChanged += HandleTeamChanged;
            OnCompaniesChanged?.Invoke();
        }

        private void RefreshDataFromTeam()
        {
            // A missing manager or team leaves the set as it is.
            IEnumerable<Project.TeamUser> team = ProjectTeamManager.Instance?.ValidTeam;
            if (team != null)
            {
                foreach (var user in team)
                {
                    if (!string.IsNullOrEmpty(user.Company))
                    {
                        Companies.Add(user.Company);
                    }
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleTeamChanged()
        {
            // Refresh only adds, so a count change means something was added: {A,B} gaining C
            // gives 3 against 2 and fires; a company leaving the team fires nothing.
            int oldCnt = Companies.Count;
            RefreshDataFromTeam();
            if (oldCnt != Companies.Count)
            {
                OnCompaniesChanged?.Invoke();
            }
        }

        private void Clear()
        {
            // Detaches only the team handlers from Initialize; the constructor's load and unload
            // subscriptions remain.
            ProjectTeamManager.Instance.OnTeamChanged -= HandleTeamChanged;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= HandleTeamChanged;
            Companies.Clear();
            OnCompaniesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Tracks departments from team/license
    /// </summary>
    public class DepartmentsTracker
    {
        public static DepartmentsTracker Instance => LSingleton<DepartmentsTracker>.Instance;

        public event Action OnDepartmentsChanged;
        /// <summary>
        /// Same lifecycle as CompaniesTracker, built from each user's Department.
        /// </summary>
        public HashSet<string> Departments { get; private set; }

        public DepartmentsTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Departments = new HashSet<string>();
        }

        private void Initialize()
        {
            Departments.Clear();
            RefreshDataFromTeam();
            project.settings.ProjectTeamManager.Instance.OnTeamChanged += HandleTeamChanged;
            project.settings.ProjectTeamManager.Instance.LicenseManager.OnWasChanged += HandleTeamChanged;
            OnDepartmentsChanged?.Invoke();
        }

        private void RefreshDataFromTeam()
        {
            IEnumerable<Project.TeamUser> team = ProjectTeamManager.Instance?.ValidTeam;
            if (team != null)
            {
                foreach (var user in team)
                {
                    if (!string.IsNullOrEmpty(user.Department))
                    {
                        Departments.Add(user.Department);
                    }
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleTeamChanged()
        {
            // As in CompaniesTracker, the count can only grow, so a difference means new
            // departments arrived.
            int oldCnt = Departments.Count;
            RefreshDataFromTeam();
            if (oldCnt != Departments.Count)
            {
                OnDepartmentsChanged?.Invoke();
            }
        }

        private void Clear()
        {
            // Detaches the team handlers attached in Initialize before emptying the set.
            ProjectTeamManager.Instance.OnTeamChanged -= HandleTeamChanged;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= HandleTeamChanged;
            Departments.Clear();
            OnDepartmentsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Tracks locations from team/license
    /// </summary>
    public class LocationsTracker
    {
        /// <summary>
        /// Same lifecycle as CompaniesTracker, built from each user's Location, but with no static
        /// Instance accessor; whoever constructs it holds it.
        /// </summary>
        public event Action OnLocationsChanged;
        public HashSet<string> Locations { get; private set; }

        public LocationsTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Locations = new HashSet<string>();
        }

        private void Initialize()
        {
            Locations.Clear();
            RefreshDataFromTeam();
            project.settings.ProjectTeamManager.Instance.OnTeamChanged += HandleTeamChanged;
            project.settings.ProjectTeamManager.Instance.LicenseManager.OnWasChanged += HandleTeamChanged;
            OnLocationsChanged?.Invoke();
        }

        private void RefreshDataFromTeam()
        {
            IEnumerable<Project.TeamUser> team = ProjectTeamManager.Instance?.ValidTeam;
            if (team != null)
            {
                foreach (var user in team)
                {
                    if (!string.IsNullOrEmpty(user.Location))
                    {
                        Locations.Add(user.Location);
                    }
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleTeamChanged()
        {
            // The count can only grow here, so a difference signals added locations.
            int oldCnt = Locations.Count;
            RefreshDataFromTeam();
            if (oldCnt != Locations.Count)
            {
                OnLocationsChanged?.Invoke();
            }
        }

        private void Clear()
        {
            ProjectTeamManager.Instance.OnTeamChanged -= HandleTeamChanged;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= HandleTeamChanged;
            Locations.Clear();
            OnLocationsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Tracks assignees missing from loaded project + missing amazon user objects
    /// </summary>
    public class MissingAssigneeTracker
    {
        public static MissingAssigneeTracker Instance => LSingleton<MissingAssigneeTracker>.Instance;

        public event Action OnCollectionChanged;

        /// <summary>
        /// Marker assignee emails not belonging to the account controller's team, matched with
        /// AccountController.EmailEqualityComparer.
        /// </summary>
        public HashSet<string> Emails { get; }
        /// <summary>
        /// User records from the license manager's UsersMap for those Emails entries the map holds;
        /// rebuilt from Emails on each refresh.
        /// </summary>
        public HashSet<Project.TeamUser> Users { get; }

        /// <summary>
        /// Team emails at the last refresh; lets RefreshDataFromTeam return a departed member's
        /// email to Emails.
        /// </summary>
        private readonly HashSet<string> teamEmails; // sometimes we need to know which email is ours (disappeared %_% )

        public MissingAssigneeTracker()
        {
            Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Singleton<Markers2>.Instance.OnMarkersAdded += HandleMarkersAdded;
            // Team changes come from the account controller with the new user list, unlike the
            // team trackers, which listen to the project team manager.
            Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;

            // Both sets share one comparer so that the teamEmails lookup and the Emails removal
            // agree on which addresses match.
            Emails = new HashSet<string>(AccountController.EmailEqualityComparer);
            teamEmails = new HashSet<string>(AccountController.EmailEqualityComparer);
            Users = new HashSet<Project.TeamUser>();
        }

        private void Initialize()
        {
            var controller = Singleton<AccountController>.Instance;
            RefreshDataFromTeam(controller.Users);
            List<MarkerComponent> markers = Singleton<Markers2>.Instance.issues;
            AddDataFromMarkers(markers);
            // Runs after both team and marker data so that Users reflects the final Emails.
            RefreshUsers();
            OnCollectionChanged?.Invoke();
        }

        private void AddDataFromMarkers(List<MarkerComponent> markers)
        {
            foreach (var marker in markers)
            {
                string assignee = marker.data.Assigned;
                // Markers with no assignee are skipped.
                if (!string.IsNullOrEmpty(assignee) && !teamEmails.Contains(assignee))
                {
                    Emails.Add(assignee);
                }
            }
        }

        private void RefreshDataFromTeam(List<Project.TeamUser> users)
        {
            // E.g. teamEmails {a,b}, Emails {x}, users [a,c]; the union gives {x,a,b}, and
            // removing a and c leaves Emails {x,b} and teamEmails {a,c}.
            Emails.UnionWith(teamEmails);
            teamEmails.Clear();

            foreach (Project.TeamUser user in users)
            {
                string email = user.EMail;
                // We do not want to see already existing users
                Emails.Remove(email);
                teamEmails.Add(email);
            }
        }

        private void RefreshUsers()
        {
            Users.Clear();

            // Without a license manager or map, Users stays empty even when Emails is not.
            var map = ProjectTeamManager.Instance?.LicenseManager?.UsersMap;
            if (map == null)
            {
                return;
            }

            foreach (string email in Emails)
            {
                if (map.TryGetValue(email, out var user))
                {
                    Users.Add(user);
                }
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleTeamChanged(List<Project.TeamUser> users)
        {
            // Emails must be updated before RefreshUsers, which rebuilds Users from it.
            RefreshDataFromTeam(users);
            RefreshUsers();
            OnCollectionChanged?.Invoke();
        }

        private void HandleMarkersAdded(List<MarkerComponent> markers)
        {
            AddDataFromMarkers(markers);
            // Users is rebuilt so that newly added emails get their user records.
            RefreshUsers();
            OnCollectionChanged?.Invoke();
        }

        private void Clear()
        {
            // Empties all three sets, then notifies listeners of the empty state.
            Users.Clear();
            Emails.Clear();
            teamEmails.Clear();
            OnCollectionChanged?.Invoke();
        }
    }
}
