/*
 * Runs a WPF window that previews clash groups from a CAD client, shows them as a flat checklist
 * and turns the checked ones into issue markers or updates the markers already linked to them. A
 * refresh asks the client for a preview, builds UIClash rows with tclashes_make, and links each
 * clash to a loaded marker in tclashes_merge, either by clash GUID or by a scored similarity of
 * sub-clashes. It then recomputes the filter, check and status roll-ups. Export requests full data
 * for checked clashes that need work, creates or updates markers, maps statuses both ways through
 * the sync options, merges comments and screenshots, can close markers that are gone from
 * processed tests, and sends clash-side changes back in a second client call. Init must be called
 * after construction, and its answer callback fires once: true after export, false when the window
 * closes first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO;

namespace BribeRo
{
    public partial class ClashesWindow : Window
    {
        /// <summary>
        /// Invoked from OnClosed. While it has no subscribers and close() was not used,
        /// OnWindowClosing cancels the close. Init subscribes tclashes_WindowClosed here, and that
        /// handler removes itself when it runs.
        /// </summary>
        public Action OnWindowClosed;
        /// <summary>
        /// Set only by close(), so a close started in code skips the cancel check in
        /// OnWindowClosing.
        /// </summary>
        private bool forceClose = false;
        /// <summary>
        /// Cached TeamUser built from the signed-in user's profile, used when that user is missing
        /// from markersTeam. markersTeamUser discards it when the current email no longer matches.
        /// </summary>
        private ralveto.Project.TeamUser markersLocalTeamUser;

        //-----------------------------------------------------------------
        public ClashesWindow()
        {
            // All three ignore flags are raised before InitializeComponent. Selection and value
            // handlers that fire while the XAML sets initial values then return early instead of
            // writing into syncClashesOptions, which is still unassigned at this point.
            Tclashes_box_slider_ignore = true;
            tclashes_matching_ignore = true;
            tclashes_update_preview_ignore = true;

            InitializeComponent();

            // The matching and preview flags drop back once loading is done. The slider flag stays
            // raised until Init clears it, so slider changes before Init are not written to the
            // options.
            tclashes_matching_ignore = false;
            tclashes_update_preview_ignore = false;

            Closing += OnWindowClosing;
            // Subscribes to team changes and loads the team at once, so name and avatar lookups
            // work before the first change event. OnClosed removes the subscription.
            vim.Marker.api.OnTeamChanged += OnTeamChanged;
            OnTeamChanged();

            // Init replaces these default options and presets with the caller's objects. KeyAsGuid
            // is always set to the inverse of MatchTestsByGUIDorName, the same rule that Init and
            // the test-matching handler apply.
            syncClashesOptions = new vim.SyncClashesOptions();
			syncClashesOptions.SetDefault(true);

			syncClashesPresets = new vim.SyncClashesPresets();
			syncClashesPresets.SetDefault();
			syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;
        }

        /// <summary>
        /// Sets forceClose first, so OnWindowClosing lets the close through even when no
        /// OnWindowClosed handler is attached.
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }

        /// <summary>
        /// Cancels a close that was not started through close() whenever OnWindowClosed has no
        /// subscribers, so the window stays open.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (!forceClose)
            {
                if (OnWindowClosed == null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Clears the app-wide window reference before anything else. UIClash.wnd and the pending
        /// client callbacks, which compare App.THIS.clashesWindow with this, then stop acting on
        /// the closed window. Listeners are notified next, and the team subscription is dropped.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.clashesWindow = null;
                if (OnWindowClosed != null)
                {
                    OnWindowClosed();
                }

                vim.Marker.api.OnTeamChanged -= OnTeamChanged;
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Activates the window. For two specific host application ids it applies a debug Topmost
        /// setting, and Topmost is cleared again after focusing so the window does not stay above
        /// other windows.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Activate();
            if (vim.HostApp.id == vim.HostApp.Id.Navisworks || vim.HostApp.id == vim.HostApp.Id.Rhino)
            {
                Topmost = ralveto.Utils.Debug.Topmost;
            }

            Focus();
            Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Team list filled by OnTeamChanged. Lookups by email or full name search it first and
        /// then fall back to the current user.
        /// </summary>
        public List<ralveto.Project.TeamUser> markersTeam = new List<ralveto.Project.TeamUser>();

        /// <summary>
        /// Resolves an email to a team member. It first looks in markersTeam using IsUserEmailSame,
        /// then, if the email belongs to the signed-in user, returns a cached TeamUser built from
        /// the profile. It returns null for an empty email or for an unknown user who is not the
        /// current one. Example: team [a@x] and email b@x, where b@x is the signed-in user, gives
        /// the synthesised local user.
        /// </summary>
        private ralveto.Project.TeamUser markersTeamUser(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            foreach (var usr in markersTeam)
            {
                if (vim.UserInfo.IsUserEmailSame(email, usr.EMail))
                {
                    return usr;
                }
            }
            // The signed-in user may be absent from the team list. A TeamUser is synthesised for
            // them so they can still be resolved, shown and assigned.
            if (vim.UserInfo.IsUserEmailSameAsCurrent(email))
            {
                if (markersLocalTeamUser != null)
                {
                    if (vim.UserInfo.IsUserEmailSame(email, markersLocalTeamUser.EMail))
                    {
                        return markersLocalTeamUser;
                    }
                    else
                    {
                        // The cached local user has a different email, so the signed-in user
                        // changed. The cache is dropped and rebuilt below.
                        markersLocalTeamUser = null;
                    }
                }

                if (markersLocalTeamUser == null)
                {
                    var t = new vim.SProjectTeamUser();
                    var cur = vim.UserInfo.CurrentUser;
                    t.avatar = cur.AvatarUrl;
                    t.firstname = cur.FirstName;
                    t.lastname = cur.LastName;
                    t.email = cur.EMail;
                    // The id stays -1 when UserId does not parse as an int. For example "abc"
                    // leaves -1 and "42" gives 42.
                    t.id = -1;
                    if (int.TryParse(cur.UserId, out var curId))
                    {
                        t.id = curId;
                    }

                    markersLocalTeamUser = new ralveto.Project.TeamUser(t);
                }

                return markersLocalTeamUser;
            }

            return null;
        }

        /// <summary>
        /// Display name for an email. It falls back to the email itself when no user is found or
        /// the user's full name is blank or whitespace.
        /// </summary>
        public string markersTeamFullName(string email)
        {
            var usr = markersTeamUser(email);
            if (usr != null && !string.IsNullOrWhiteSpace(usr.FullName))
            {
                return usr.FullName;
            }

            return email;
        }

        /// <summary>
        /// Returns an empty string, not null, when the email resolves to no user. A found user's
        /// AvatarUrl is returned as is.
        /// </summary>
        public string markersTeamAvatarUrl(string email)
        {
            var usr = markersTeamUser(email);
            if (usr != null)
            {
                return usr.AvatarUrl;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reverse lookup by full name, compared case-insensitively with the invariant culture. The
        /// first team member with that name wins, and then the signed-in user is tried.
        /// tclashes_make_markers uses it when an imported assignee is a name rather than an email.
        /// </summary>
        public ralveto.Project.TeamUser markersTeamUserByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            foreach (var usr in markersTeam)
            {
                if (string.Equals(fullName, usr.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return usr;
                }
            }

            var cur = markersTeamUser(vim.UserInfo.CurrentUserEMail);
            if (cur != null)
            {
                if (string.Equals(fullName, cur.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return cur;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the team from the marker API. The out parameter reassigns markersTeam, so
        /// whatever list GetTeam produces becomes the list used by all lookups.
        /// </summary>
        private void OnTeamChanged()
        {
            markersTeam.Clear();
            vim.Marker.api.GetTeam(out markersTeam);
        }

        /// <summary>
        /// True when a checked clash row still needs work: it is unlinked (loadedGUID empty) or
        /// linked with IsRequiredSync set by tclashes_merge. IsChecked always reports true for
        /// linked rows, so every linked clash with IsRequiredSync counts whatever the user ticked.
        /// A list of one row or fewer (at most the All row) never counts.
        /// </summary>
        private bool markersChanged()
        {
            if (uiclashes.Count > 1)
            {
                foreach (var uic in uiclashes)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.Clash && uic.IsChecked == true)
                    {
                        if (uic.loadedGUID == Guid.Empty)
                        {
                            return true;
                        }

                        if (uic.IsRequiredSync)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #region Synchronise

        // AppCad interaction
        private DorviLin.AppCadMirrorClient tclashes_appCad;

        // Project
        ralveto.Project project;

        #endregion

        #region Markup

        // Synchronise options
        vim.SyncClashesOptions syncClashesOptions;
        /// <summary>
        /// Options from the previous sync, passed to Init and possibly null. When set, a status
        /// pair whose mapping result differs between these and the current options counts as
        /// changed even if neither side changed. This way an edited mapping table is applied to
        /// markers whose statuses did not move.
        /// </summary>
        vim.SyncClashesOptions prevSyncClashesOptions;

        // Synchronise presets
        vim.SyncClashesPresets syncClashesPresets;

        /// <summary>
        /// While raised, the matching and preview SelectionChanged handlers return at once. Code
        /// can then set those combo boxes without clearing the list and starting a refresh.
        /// </summary>
        private bool tclashes_matching_ignore;
        private bool tclashes_update_preview_ignore;

        /// <summary>
        /// Flat display list. When it is not empty, index 0 is the All row, followed by each test
        /// row and its clash rows. Most loops start at 1 and treat each Test row as the start of a
        /// new group, so this order must be kept whenever rows are added.
        /// </summary>
        public ObservableCollection<UIClash> uiclashes = new ObservableCollection<UIClash>();

        /// <summary>
        /// One row of the clash list, bound to the UI through INotifyPropertyChanged. Clash rows
        /// carry the preview marker in m and, once linked, the existing marker's GUID in
        /// loadedGUID. The setters of IsChecked, IsExpanded and IsStampAssigneeChecked call back
        /// into the window so roll-ups, visibility and the stamp panel update.
        /// </summary>
        public class UIClash : INotifyPropertyChanged
        {
            public enum ItemTypeEnum { All, Test, Clash }

            public vim.Marker m = null;

            /// <summary>
            /// Reads the app-wide window reference on every access. It becomes null once OnClosed
            /// clears it, and then the setter callbacks below stop.
            /// </summary>
            public ClashesWindow wnd
            {
                get { return App.THIS.clashesWindow; }
            }

            public ItemTypeEnum ItemType { get; set; }
            public bool IsFiltered { get; set; }

            /// <summary>
            /// Set by tclashes_merge for linked clashes when clash data, assignee, status mapping
            /// or the screenshot rule call for an update. markersChanged reads it to enable Export.
            /// </summary>
            public bool IsRequiredSync { get; set; }

            private bool? isChecked = false;

            /// <summary>
            /// A linked row always reads as checked, whatever value is stored. Other rows return
            /// the stored tri-state, where null on a test or All row means its children are mixed.
            /// </summary>
            public bool? IsChecked
            {
                get
                {
                    if (loadedGUID != Guid.Empty)
                    {
                        // Placed
                        return true;
                    }
                    else
                    {
                        return isChecked;
                    }
                }
                set
                {
                    // Only a real change to the stored value notifies and calls
                    // tclashes_OnCheckChanged, which pushes the value down to children and
                    // recomputes the parent states.
                    if (isChecked != value)
                    {
                        isChecked = value;

                        NotifyPropertyChanged("IsChecked");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnCheckChanged(this);
                        }
                    }
                }
            }

            private bool isCheckedEnabled = false;
            /// <summary>
            /// For an unlinked clash the checkbox is enabled unless IsDisabledByStatus is set.
            /// Linked clashes and test and All rows use the stored flag, which tclashesCheckUpdate
            /// sets for tests and All.
            /// </summary>
            public bool IsCheckedEnabled
            {
                get
                {
                    if (ItemType == ItemTypeEnum.Clash && loadedGUID == Guid.Empty)
                    {
                        return !IsDisabledByStatus;
                    }

                    return isCheckedEnabled;
                }
                set
                {
                    if (isCheckedEnabled != value)
                    {
                        isCheckedEnabled = value;
                        NotifyPropertyChanged("IsCheckedEnabled");
                    }
                }
            }

            /// <summary>
            /// Set by tclashes_merge for unlinked clashes whose status would map to Ignore on the
            /// issue side, or that have no mapped status. Such rows cannot be checked, and
            /// tclashes_OnCheckChanged_process skips them.
            /// </summary>
            public bool IsDisabledByStatus { get; set; }

            private bool? isExpanded = true;

            /// <summary>
            /// A change shows or hides the rows below through tclashes_OnExpandChanged.
            /// tclashesFilterUpdate and tclashes_OnExpandChanged read .Value, which throws if the
            /// value is null.
            /// </summary>
            public bool? IsExpanded
            {
                get
                {
                    return isExpanded;
                }
                set
                {
                    if (isExpanded != value)
                    {
                        isExpanded = value;

                        NotifyPropertyChanged("IsExpanded");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnExpandChanged(this);
                        }
                    }
                }
            }

            private bool isVisible = false;

            /// <summary>
            /// Read by tclashes_VisibilityFilter. The list only reapplies that filter after
            /// tclashes_VisibilityFilterUpdate refreshes the view, not on this notification alone.
            /// </summary>
            public bool IsVisible
            {
                get
                {
                    return isVisible;
                }
                set
                {
                    if (isVisible != value)
                    {
                        isVisible = value;
                        NotifyPropertyChanged("IsVisible");
                    }
                }
            }

            public string Name { get; set; }
            /// <summary>
            /// Holds the test GUID on test rows and the clash GUID on clash rows. It is not set on
            /// the All row.
            /// </summary>
            public string guid { get; set; }
            /// <summary>
            /// clashesAll is fixed when rows are built: the group size for a test and the grand
            /// total for All. clashesFiltered is recounted by every tclashesFilterUpdate.
            /// </summary>
            public int clashesAll = 0;
            public int clashesFiltered = 0;
            /// <summary>
            /// GUID of the existing marker this clash is linked to. Guid.Empty means an export
            /// would create a new marker for it.
            /// </summary>
            public Guid loadedGUID = Guid.Empty;

            /// <summary>
            /// Shows only the total when no clash is filtered out. Otherwise it uses the resource
            /// format with filtered count and total, for example 3 and 10.
            /// </summary>
            public string Clashes
            {
                get
                {
                    if (clashesAll != clashesFiltered)
                    {
                        return string.Format(PellaTia.Resources.ClashOfClashes, clashesFiltered, clashesAll);
                    }
                    else
                    {
                        return string.Format("{0}", clashesAll);
                    }
                }
            }

            // Stamp and Assignee

            private bool? isStampAssigneeChecked = false;
            /// <summary>
            /// Turning it on opens the stamp/assignee panel through OnStampAssigneeCheckChanged.
            /// stamp_assignee_close turns it off on every row.
            /// </summary>
            public bool? IsStampAssigneeChecked
            {
                get
                {
                    return isStampAssigneeChecked;
                }
                set
                {
                    if (isStampAssigneeChecked != value)
                    {
                        isStampAssigneeChecked = value;

                        NotifyPropertyChanged("IsStampAssigneeChecked");
                        if (wnd != null)
                        {
                            wnd.OnStampAssigneeCheckChanged(this);
                        }
                    }
                }
            }

            /// <summary>
            /// Finds the preset for a test, where null and null mean the all-tests preset, and
            /// describes it. An assignee that resolves to a team member gives that member's full
            /// name. Failing that, a parseable preset_guid naming a loaded stamp gives its title,
            /// prefixed "(abbr) " when an abbreviation exists. Otherwise it returns false with the
            /// not-set text, including when the stored assignee is no longer on the team.
            /// </summary>
            private bool stampAssugne(string test_guid, string test_name, out string title)
            {
                var p = wnd.syncClashesPresets.GetPreset(test_guid, test_name);
                if (p != null)
                {
                    if (!string.IsNullOrEmpty(p.assign))
                    {
                        var aUser = wnd.markersTeamUser(p.assign);
                        if (aUser != null)
                        {
                            title = aUser.FullName;
                            return true;
                        }
                    }

                    if (!string.IsNullOrEmpty(p.preset_guid))
                    {
                        if (Guid.TryParse(p.preset_guid, out var presetGuid))
                        {
                            var presetClash = vim.Marker.api.Presets.GetLoaded(presetGuid);
                            if (presetClash != null)
                            {
                                if (string.IsNullOrEmpty(presetClash.StampAbbr))
                                {
                                    title = presetClash.Title;
                                }
                                else
                                {
                                    title = "(" + presetClash.StampAbbr + ") " + presetClash.Title;
                                }
                                return true;
                            }
                        }
                    }
                }

                title = PellaTia.Resources.Not_set_;
                return false;
            }

            /// <summary>
            /// The All row shows the all-tests preset. A test row shows its own preset or, if it
            /// has none, the all-tests text prefixed as inherited. Clash rows, and any row once the
            /// window is closed, show an empty string.
            /// </summary>
            public string StampAssignee
            {
                get
                {
                    if (wnd != null)
                    {
                        if (ItemType == ItemTypeEnum.All)
                        {
                            stampAssugne(null, null, out var t);
                            return t;
                        }
                        else if (ItemType == ItemTypeEnum.Test)
                        {
                            if (stampAssugne(guid, Name, out var t))
                            {
                                return t;
                            }
                            stampAssugne(null, null, out var t2);
                            return PellaTia.Resources.Inherited_ + " " + t2;
                        }
                    }
                    return "";
                }
            }

            /// <summary>
            /// Starts at NUM, which StatusStr shows as the "Multiple" text. tclashesStatusUpdate
            /// puts NUM on test and All rows whose children disagree.
            /// </summary>
            private vim.Marker.Clash.NavisworksClashStatus status = vim.Marker.Clash.NavisworksClashStatus.NUM;
            public vim.Marker.Clash.NavisworksClashStatus Status
            {
                get { return status; }
                set
                {
                    if (status != value)
                    {
                        status = value;
                        // StatusName is derived from status, so it is notified along with Status.
                        NotifyPropertyChanged(nameof(Status));
                        NotifyPropertyChanged(nameof(StatusName));
                    }
                }
            }

            public string StatusEnum
            {
                // The enum name, unlocalised, unlike StatusName.
                get { return status.ToString(); }
            }

            /// <summary>
            /// The five named statuses get their own text. Any other value, NUM included, maps to
            /// the "Multiple" text.
            /// </summary>
            public static string StatusStr(vim.Marker.Clash.NavisworksClashStatus st)
            {
                switch (st)
                {
                    case vim.Marker.Clash.NavisworksClashStatus.NEW:
                        return PellaTia.Resources.New;
                    case vim.Marker.Clash.NavisworksClashStatus.ACTIVE:
                        return PellaTia.Resources.Active_Clash_Singular;
                    case vim.Marker.Clash.NavisworksClashStatus.APPROVED:
                        return PellaTia.Resources.Approved;
                    case vim.Marker.Clash.NavisworksClashStatus.RESOLVED:
                        return PellaTia.Resources.Resolved;
                    case vim.Marker.Clash.NavisworksClashStatus.REVIEWED:
                        return PellaTia.Resources.Reviewed;
                    default:
                        return PellaTia.Resources.Multiple;
                }
            }

            public string StatusName
            {
                get { return StatusStr(status); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Status filter for clash rows. An empty list lets every row through; otherwise the row's
        /// status, compared as an int, must be in the list. tclashes_filter_clashes_status_Click
        /// fills the list with enum values 0 to 4.
        /// </summary>
        public class UIClashStatusFilter
        {
            public bool IsFiltered(UIClash uic)
            {
                if (statuses.Count == 0)
                {
                    return true;
                }

                var clashStatus = uic.Status;
                foreach (var st in statuses)
                {
                    if (st == (int)clashStatus)
                    {
                        return true;
                    }
                }

                return false;
            }

            public List<int> statuses = new List<int>();
        }

        /// <summary>
        /// Per-property tag lists and OR flags. tclashes_filters_reset resets them, and each clash
        /// row's marker is tested against them through IsClashFiltered.
        /// </summary>
        private vim.MarkerFilter tclashes_filter = new vim.MarkerFilter();
        private UIClashStatusFilter tclashes_status_filter = new UIClashStatusFilter();
        /// <summary>
        /// The last computed Export state. tclashes_ButtonEnableAll combines it with the busy
        /// state, so ending a busy period only re-enables Export if it was already allowed.
        /// </summary>
        private bool tclashes_SyncEnabled = false;

        /// <summary>
        /// Closes the filter panel if it is open by toggling it through its click handler, resets
        /// every filter, and then empties the list.
        /// </summary>
        void tclashes_reset()
        {
            if (tclashes_Filter.IsSelected)
            {
                tclashes_Filter_Click(null, null);
            }
            tclashes_filters_reset();
            uiclashes.Clear();
        }

        private void tclashes_OnProjectAfterLoad()
        {
            tclashes_ButtonEnableAll(true);
            tclashes_reset();
        }

        private void tclashes_OnProjectBeforeClose()
        {
            tclashes_ButtonEnableAll(false);
            tclashes_reset();
        }

        /// <summary>
        /// Refreshing the default view runs tclashes_VisibilityFilter on every row again. This is
        /// needed after IsVisible changes, because the view does not filter again on property
        /// notifications.
        /// </summary>
        private void tclashes_VisibilityFilterUpdate()
        {
            if (lstUIClashes != null)
            {
                if (lstUIClashes.ItemsSource != null)
                {
                    var collectionView = CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource);
                    if (collectionView != null)
                    {
                        collectionView.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Anything that is not a UIClash is hidden. For rows, IsVisible decides.
        /// </summary>
        private bool tclashes_VisibilityFilter(object item)
        {
            if (!(item is UIClash vi))
            {
                return false;
            }

            return vi.IsVisible;
        }

        /// <summary>
        /// Recomputes filter and visibility in two passes over the flat list. Pass one sets
        /// IsFiltered: test rows match the text box as a case-insensitive substring (an empty box
        /// or nameless test passes), and clash rows must pass the import, status and property
        /// filters. Passing clashes are counted under tests that passed. Pass two hides tests with
        /// no passing clashes and shows a clash only when its test is visible and expanded. Check
        /// and status roll-ups and the view are then refreshed.
        /// </summary>
        private void tclashesFilterUpdate()
        {
            // tclashes_Export is null until the XAML has created it. Handlers that fire during
            // loading stop here.
            if (tclashes_Export == null)
            {
                return;
            }
            // With no rows, Export is disabled and nothing else runs.
            if (uiclashes.Count == 0)
            {
                tclashes_SyncEnabled = false;
                tclashes_Export.IsEnabled = tclashes_SyncEnabled;
                return;
            }

            var all = uiclashes[0];
            all.clashesFiltered = 0;

            UIClash test = null;

            // null means no import filter. true keeps only clashes linked to a marker, and false
            // keeps only unlinked ones.
            bool? importedCon = null;

            if (tclashes_filter_imported.IsChecked == true)
            {
                importedCon = true;
            }
            else if (tclashes_filter_unimported.IsChecked == true)
            {
                importedCon = false;
            }

            string textCon = tclashes_TextFilter.Text;

            Action<UIClash> clashUpdate = (cur) =>
            {
                bool? importCur = true;
                if (importedCon != null)
                {
                    if (importedCon == true)
                    {
                        importCur = cur.loadedGUID != Guid.Empty;
                    }
                    else
                    {
                        importCur = cur.loadedGUID == Guid.Empty;
                    }
                }

                // A clash is counted only when its test row passed the text filter. For example, a
                // test named "Walls" with the text "pipe" counts 0 even if its clashes pass, and
                // pass two then hides it.
                cur.IsFiltered = importCur.Value && tclashes_status_filter.IsFiltered(cur) && tclashes_filter.IsClashFiltered(cur.m);
                // test is the most recent Test row above this clash. tclashes_make always places a
                // test row before its clashes.
                if (cur.IsFiltered && test.IsFiltered)
                {
                    ++test.clashesFiltered;
                    ++all.clashesFiltered;
                }
            };

            for (var i = 1; i < uiclashes.Count; i++)
            {
                var cur = uiclashes[i];
                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    test = cur;
                    cur.clashesFiltered = 0;

                    if (!string.IsNullOrEmpty(textCon) && !string.IsNullOrEmpty(cur.Name))
                    {
                        if (cur.Name.IndexOf(textCon, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            cur.IsFiltered = true;
                        }
                        else
                        {
                            cur.IsFiltered = false;
                        }
                    }
                    else
                    {
                        cur.IsFiltered = true;
                    }
                }
                else
                {
                    clashUpdate(cur);
                }
            }
            Action<UIClash> testUpdate = (cur) =>
            {
                // test here is the header already updated earlier in this second pass, so its
                // IsVisible is current.
                cur.IsVisible = cur.IsFiltered && test.IsVisible && test.IsExpanded.Value;
            };
            for (var i = 1; i < uiclashes.Count; i++)
            {
                var cur = uiclashes[i];
                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // A test with no passing clashes is hidden and marked not filtered, so check
                    // propagation and the roll-ups skip it.
                    if (cur.clashesFiltered == 0)
                    {
                        cur.IsFiltered = false;
                        cur.IsVisible = false;
                    }
                    else
                    {
                        // Tests that have passing clashes are shown only while the All row is
                        // expanded. Their count text is refreshed because clashesFiltered changed
                        // in place.
                        cur.IsVisible = cur.IsFiltered && all.IsExpanded.Value;

                        cur.NotifyPropertyChanged(nameof(UIClash.Clashes));
                    }
                    test = cur;
                }
                else
                {
                    testUpdate(cur);
                }
            }

            // The All count also changed in place, so its Clashes text is announced explicitly.
            all.NotifyPropertyChanged(nameof(UIClash.Clashes));

            // The roll-ups run after filtering because both consider only rows with IsFiltered
            // set.
            tclashesCheckUpdate();
            tclashesStatusUpdate();

            tclashes_VisibilityFilterUpdate();
        }

        /// <summary>
        /// SelectedItem is checked first as a shortcut, and SelectedItems covers multi-selection.
        /// </summary>
        private bool tclashes_is_selected(UIClash uic)
        {
            if (lstUIClashes.SelectedItem == uic)
            {
                return true;
            }

            return lstUIClashes.SelectedItems.Contains(uic);
        }

        /// <summary>
        /// Re-entrancy guard shared by tclashesCheckUpdate and tclashes_OnCheckChanged. Setting
        /// IsChecked inside them fires tclashes_OnCheckChanged again, which must return without
        /// acting.
        /// </summary>
        private bool tclashes_OnCheckChanged_processing = false;
        /// <summary>
        /// Rolls clash check states up into test and All rows. In each test, only clashes that pass
        /// the filter and have an enabled checkbox vote: all true gives true, all false gives
        /// false, and a mix gives null. A test with no voting clash shows checked and disabled and
        /// does not vote for All. All applies the same rule over the voting tests. Export is
        /// enabled when any voting clash is checked or markersChanged finds work.
        /// </summary>
        private void tclashesCheckUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }
            {
                tclashes_OnCheckChanged_processing = true;

                var all = uiclashes[0];
                bool all_inited = false;
                bool all_import = false;
                bool all_enabled = false;
                bool? all_check = null;

                UIClash test = null;
                bool test_inited = false;
                bool? test_check = null;
                bool test_import = false;

                // Folds one clash into the current test's accumulators. The first voter sets
                // test_check, and any later voter with a different value makes it null.
                Action<UIClash> clashUpdate = (cur) =>
                {
                    if (cur.IsFiltered && cur.IsCheckedEnabled)
                    {
                        if (test_inited)
                        {
                            if (test_check != cur.IsChecked)
                            {
                                test_check = null;
                            }
                        }
                        else
                        {
                            test_check = cur.IsChecked;
                            test_inited = true;
                        }

                        if (cur.IsChecked == true)
                        {
                            test_import = true;
                        }
                    }
                };
                // Called at each test header and once more with null after the loop. It finalises
                // the previous test into the All accumulators and then resets the accumulators for
                // the new test.
                Action<UIClash> testUpdate = (cur) =>
                {
                    if (test != null && test.IsFiltered)
                    {
                        if (!test_inited)
                        {
                            test_check = true;
                            // A test whose clashes are all filtered out or disabled has nothing to
                            // toggle, so its checkbox is shown checked but disabled.
                            test.IsCheckedEnabled = false;
                        }
                        else
                        {
                            test.IsCheckedEnabled = true;
                            if (all_inited)
                            {
                                if (all_check != test_check)
                                {
                                    all_check = null;
                                }
                            }
                            else
                            {
                                all_check = test_check;
                                all_inited = true;
                            }

                            if (test_import)
                            {
                                all_import = true;
                            }

                            all_enabled = true;
                        }
                        // Setting IsChecked here re-enters tclashes_OnCheckChanged, which returns
                        // at once because the guard is raised.
                        test.IsChecked = test_check;
                    }

                    test = cur;
                    test_inited = false;
                    test_check = null;
                    test_import = false;
                };

                for (var i = 1; i < uiclashes.Count; i++)
                {
                    var cur = uiclashes[i];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        testUpdate(cur);
                    }
                    else
                    {
                        clashUpdate(cur);
                    }
                }
                // Flushes the last test group, which has no following header to trigger it.
                testUpdate(null);

                all.IsChecked = all_check;
                all.IsCheckedEnabled = all_enabled;

                // Example: nothing ticked but one linked clash has IsRequiredSync, so
                // markersChanged is true and Export is enabled.
                tclashes_SyncEnabled = all_import || markersChanged();
                tclashes_Export.IsEnabled = tclashes_SyncEnabled;

                tclashes_OnCheckChanged_processing = false;
            }
        }

        /// <summary>
        /// Entry point for a user toggle, called from the UIClash setter. The new value (null
        /// counts as false) is pushed down through tclashes_OnCheckChanged_process. When the
        /// toggled row is part of a multi-selection, the same value goes to the other selected rows
        /// that pass the filter. The roll-ups are then recomputed.
        /// </summary>
        private void tclashes_OnCheckChanged(UIClash uic)
        {
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }

            // Rows not in the current list, such as rows left from a list replaced by a refresh,
            // are ignored.
            if (uiclashes.IndexOf(uic) < 0)
            {
                return;
            }

            tclashes_OnCheckChanged_processing = true;

            bool checkOrg = uic.IsChecked.HasValue ? uic.IsChecked.Value : false;
            tclashes_OnCheckChanged_process(uic, checkOrg);

            if (tclashes_is_selected(uic) && lstUIClashes.SelectedItems.Count > 1)
            {
                foreach (var o in lstUIClashes.SelectedItems)
                {
                    var uic2 = o as UIClash;
                    if (uic2 != uic && uic2.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(uic2, checkOrg);
                    }
                }
            }

            tclashes_OnCheckChanged_processing = false;
            tclashesCheckUpdate();
        }

        /// <summary>
        /// All recurses into each filtered test. A test sets itself and recurses into the following
        /// filtered clashes up to the next test. A clash is set unless it is disabled by status.
        /// Linked clashes still read as true afterwards, because IsChecked ignores the stored value
        /// for them.
        /// </summary>
        private void tclashes_OnCheckChanged_process(UIClash uic, bool check)
        {
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (var i = 0; i < uiclashes.Count; i++)
                {
                    var cur = uiclashes[i];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test && cur.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(cur, check);
                    }
                }
            }
            else
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    uic.IsChecked = check;
                    // Scans forward from the test row, and the next Test row ends its group.
                    for (var i = uiclashes.IndexOf(uic) + 1; i < uiclashes.Count; i++)
                    {
                        var cur = uiclashes[i];
                        if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                        {
                            break;
                        }
                        else if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                        {
                            if (cur.IsFiltered)
                            {
                                tclashes_OnCheckChanged_process(cur, check);
                            }
                        }
                    }
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    if (!uic.IsDisabledByStatus)
                    {
                        uic.IsChecked = check;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the multi-selection fan-out from running again when the IsExpanded setters below
        /// call back into tclashes_OnExpandChanged.
        /// </summary>
        private bool tclashes_OnExpandChanged_processing = false;
        /// <summary>
        /// For the All row, every filtered test takes the All state as its visibility and is
        /// collapsed, and its own handler then hides its clashes. For a test row, its filtered
        /// clashes are shown or hidden, and in a multi-selection the same state goes to the other
        /// selected filtered tests. The view is refreshed at the end.
        /// </summary>
        private void tclashes_OnExpandChanged(UIClash uic)
        {
            var index = uiclashes.IndexOf(uic);
            if (index >= 0)
            {
                var isExpanded = uic.IsExpanded.Value;
                if (uic.ItemType == UIClash.ItemTypeEnum.All)
                {
                    tclashes_OnExpandChanged_processing = true;
                    for (var i = 0; i < uiclashes.Count; i++)
                    {
                        var cur = uiclashes[i];
                        if (cur.ItemType == UIClash.ItemTypeEnum.Test && cur.IsFiltered)
                        {
                            cur.IsVisible = isExpanded;
                            // Collapsing fires tclashes_OnExpandChanged for the test only if it
                            // was expanded. The raised flag keeps that nested call from fanning
                            // out to the selection.
                            cur.IsExpanded = false;
                        }
                    }
                    tclashes_OnExpandChanged_processing = false;
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    for (var i = index + 1; i < uiclashes.Count; i++)
                    {
                        var cur = uiclashes[i];
                        if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                        {
                            break;
                        }
                        if (cur.IsFiltered)
                        {
                            cur.IsVisible = isExpanded;
                        }
                    }

                    if (tclashes_is_selected(uic) && !tclashes_OnExpandChanged_processing && lstUIClashes.SelectedItems.Count > 1)
                    {
                        tclashes_OnExpandChanged_processing = true;
                        foreach (var o in lstUIClashes.SelectedItems)
                        {
                            var uic2 = o as UIClash;
                            if (uic2.ItemType == UIClash.ItemTypeEnum.Test && uic2.IsFiltered)
                            {
                                uic2.IsExpanded = isExpanded;
                            }
                        }
                        tclashes_OnExpandChanged_processing = false;
                    }
                }
                tclashes_VisibilityFilterUpdate();
            }
        }
        #endregion

        #region Search

        /// <summary>
        /// Enables or disables the toolbar. Buttons that act on rows also need at least one row,
        /// and Export also needs tclashes_SyncEnabled. It is called with false while a client call
        /// or panel is active and with true afterwards.
        /// </summary>
        public void tclashes_ButtonEnableAll(bool enable)
        {
            tclashes_search.IsEnabled = enable && uiclashes.Count > 0;

            tclashes_import_xml.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Export.IsEnabled = tclashes_SyncEnabled && enable && uiclashes.Count > 0;

            tclashes_Filter.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Mapping.IsEnabled = enable && uiclashes.Count > 0;

            tclashes_box_slider.IsEnabled = enable;
            tclashes_box_height_as_level.IsEnabled = enable;

            tclashes_matching.IsEnabled = enable;
            tclashes_matching_tests.IsEnabled = enable;
            tclashes_update_preview.IsEnabled = enable;
        }

        /// <summary>
        /// Opens a side panel when begin is true and closes it otherwise. While it is open the
        /// toolbar is disabled and the list is greyed, the filter panel is hidden if it was
        /// selected, and tclashes_edit is raised so OnStampAssigneeCheckChanged ignores further
        /// toggles.
        /// </summary>
        private void tclashes_ed_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            if (tclashes_Filter.IsSelected)
            {
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin);
            }

            tclashes_edit = begin;
        }

        #endregion

        #region Updating state from really exist markers

        /// <summary>
        /// One slot per clash property, indexed by the ClashProp value: the sorted distinct values
        /// seen and how often each occurs. tclashes_addClash fills both, and tclashes_reset_props
        /// replaces them on every refresh.
        /// </summary>
        private List<string>[] tclashes_clashPropsLists;
        private Dictionary<string, int>[] tclashes_clashPropsCounts;

        /// <summary>
        /// Adds a row to set and, for All or test rows, also its filtered descendants. Rows already
        /// in set, rows filtered out and rows not in the list are skipped.
        /// </summary>
        private void tclashes_add_checked(HashSet<UIClash> set, UIClash uic)
        {
            if (set.Contains(uic))
            {
                return;
            }

            if (!uic.IsFiltered)
            {
                return;
            }

            var index = uiclashes.IndexOf(uic);
            if (index < 0)
            {
                return;
            }

            set.Add(uic);

            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (var i = 1; i < uiclashes.Count; i++)
                {
                    var cur = uiclashes[i];
                    tclashes_add_checked(set, cur);
                }
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                for (var i = index + 1; i < uiclashes.Count; i++)
                {
                    var cur = uiclashes[i];
                    if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    tclashes_add_checked(set, cur);
                }
            }
        }

        /// <summary>
        /// Same roll-up pattern as tclashesCheckUpdate, applied to status. A test takes the common
        /// status of its filtered clashes, or NUM (shown as "Multiple") when they differ. All takes
        /// the common status of the filtered tests in the same way. Example: clashes NEW and NEW
        /// give the test NEW; tests NEW and ACTIVE give All NUM.
        /// </summary>
        private void tclashesStatusUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            var all = uiclashes[0];

            bool all_inited = false;
            vim.Marker.Clash.NavisworksClashStatus all_status = vim.Marker.Clash.NavisworksClashStatus.NUM;

            UIClash test = null;
            bool test_inited = false;
            vim.Marker.Clash.NavisworksClashStatus test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;


            Action<UIClash> clashUpdate = (cur) =>
            {
                if (cur.IsFiltered)
                {
                    if (test_inited)
                    {
                        if (test_status != cur.Status)
                        {
                            test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
                        }
                    }
                    else
                    {
                        test_status = cur.Status;
                        test_inited = true;
                    }
                }
            };
            Action<UIClash> testUpdate = (cur) =>
            {
                if (test != null && test.IsFiltered)
                {
                    test.Status = test_status;

                    if (all_inited)
                    {
                        if (all_status != test_status)
                        {
                            all_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
                        }
                    }
                    else
                    {
                        all_status = test_status;
                        all_inited = true;
                    }
                }

                test = cur;
                test_inited = false;
                test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
            };

            for (var i = 1; i < uiclashes.Count; i++)
            {
                var cur = uiclashes[i];
                if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    testUpdate(cur);
                }
                else
                {
                    clashUpdate(cur);
                }
            }
            // Flushes the last test, which no following header would finalise.
            testUpdate(null);

            all.Status = all_status;
        }

        /// <summary>
        /// The number of selected tags as text, or an empty string when none are selected so the
        /// count badge stays blank.
        /// </summary>
        private string listCounts2String(List<string> lst)
        {
            int num = lst.Count;
            if (num > 0)
            {
                return num.ToString();
            }

            return "";
        }

        /// <summary>
        /// Called after a refresh for one property. It drops selected filter values that no clash
        /// has any more, hides the property's filter button when no values exist, and updates its
        /// count badge.
        /// </summary>
        private void tclashes_OnClashPropChanged(vim.Marker.ClashProp prop)
        {
            var propCounts = tclashes_GetClashPropsCounts(prop);

            var filt = tclashes_filter.clash_lists[(int)prop];
            var num = filt.Count;
            // Removing in place shifts later items down, so i and num are both stepped back to
            // avoid skipping the next value.
            for (var i = 0; i < num; i++)
            {
                var filter = filt[i];
                if (!propCounts.ContainsKey(filter))
                {
                    filt.RemoveAt(i);
                    i--;
                    num--;
                }
            }

            var visibility = tclashes_GetClashProps(prop).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            switch (prop)
            {
                case vim.Marker.ClashProp.Discipline:
                    tclashes_filter_border_clashes_discipline.Visibility = visibility;
                    tclashes_filter_clashes_discipline_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.Category:
                    tclashes_filter_border_clashes_category.Visibility = visibility;
                    tclashes_filter_clashes_category_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.Level:
                    tclashes_filter_border_clashes_level.Visibility = visibility;
                    tclashes_filter_clashes_level_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.SourceFile:
                    tclashes_filter_border_clashes_src.Visibility = visibility;
                    tclashes_filter_clashes_src_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.Test:
                    tclashes_filter_border_clashes_test.Visibility = visibility;
                    tclashes_filter_clashes_test_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.GridLine1:
                    tclashes_filter_border_clashes_gridx.Visibility = visibility;
                    tclashes_filter_clashes_gridx_count.Text = listCounts2String(filt);
                    break;
                case vim.Marker.ClashProp.GridLine2:
                    tclashes_filter_border_clashes_gridy.Visibility = visibility;
                    tclashes_filter_clashes_gridy_count.Text = listCounts2String(filt);
                    break;
            }
        }

        /// <summary>
        /// Creates seven fresh lists and dictionaries, one for each property index 0 to 6.
        /// tclashes_Refresh_Click calls this before it rebuilds the rows, so counts start from
        /// zero.
        /// </summary>
        private void tclashes_reset_props()
        {
            tclashes_clashPropsLists = new List<string>[7];
            tclashes_clashPropsCounts = new Dictionary<string, int>[7];
            for (var i = 0; i < 7; i++)
            {
                tclashes_clashPropsLists[i] = new List<string>();
                tclashes_clashPropsCounts[i] = new Dictionary<string, int>();
            }
        }

        /// <summary>
        /// An index outside 0 to 6 returns a new empty list. Anything added to that list is not
        /// kept.
        /// </summary>
        private List<string> tclashes_GetClashProps(vim.Marker.ClashProp prop)
        {
            var index = (int)prop;
            if (index < 0 || index >= 7)
            {
                return new List<string>();
            }

            return tclashes_clashPropsLists[index];
        }

        private Dictionary<string, int> tclashes_GetClashPropsCounts(vim.Marker.ClashProp prop)
        {
            var index = (int)prop;
            if (index < 0 || index >= 7)
            {
                return new Dictionary<string, int>();
            }

            return tclashes_clashPropsCounts[index];
        }

        /// <summary>
        /// Counts each value in each of the marker's seven property lists. A value seen for the
        /// first time is added to the value list, which is sorted once per property afterwards.
        /// Example: values [B, A] in an empty slot give counts {B:1, A:1} and the list [A, B]; a
        /// later A makes its count 2 without sorting.
        /// </summary>
        private void tclashes_addClash(vim.Marker m)
        {
            for (var i = 0; i < 7; ++i)
            {
                var lst = m.getPropList((vim.Marker.PropEnum)i);
                if (lst != null)
                {
                    var num = lst.Count;
                    if (num > 0)
                    {
                        bool doSort = false;

                        var countDown = tclashes_clashPropsCounts[i];
                        for (var j = 0; j < num; j++)
                        {
                            var prop = lst[j];
                            if (countDown.ContainsKey(prop))
                            {
                                countDown[prop]++;
                            }
                            else
                            {
                                countDown.Add(prop, 1);
                                tclashes_clashPropsLists[i].Add(prop);
                                doSort = true;
                            }
                        }
                        if (doSort)
                        {
                            tclashes_clashPropsLists[i].Sort();
                        }
                    }
                }
            }
        }

        #endregion

        #region Filter

        /// <summary>
        /// Clears all property and status filters and sets the clash filter back to All. Test,
        /// SourceFile, Level, GridLine1 and GridLine2 default to OR, while Discipline and Category
        /// keep false. It then resets the import radio so the list is filtered again.
        /// </summary>
        private void tclashes_filters_reset()
        {
            if (tclashes_filter == null)
            {
                return;
            }

            tclashes_filter.clashes = vim.MarkerFilter.Clashes.All;
            for (var i = 0; i < 7; ++i)
            {
                tclashes_filter.clash_lists[i].Clear();
                tclashes_filter.clash_or[i] = false;
            }

            tclashes_status_filter.statuses.Clear();

            // These five properties are set to OR after the loop cleared every OR flag.
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.Test] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.SourceFile] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.Level] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.GridLine1] = true;
            tclashes_filter.clash_or[(int)vim.Marker.ClashProp.GridLine2] = true;

            tclashes_filter_clashes_status_count.Text = "";
            tclashes_filter_clashes_discipline_count.Text = "";
            tclashes_filter_clashes_category_count.Text = "";
            tclashes_filter_clashes_level_count.Text = "";
            tclashes_filter_clashes_src_count.Text = "";
            tclashes_filter_clashes_test_count.Text = "";
            tclashes_filter_clashes_gridx_count.Text = "";
            tclashes_filter_clashes_gridy_count.Text = "";

            // If "all" is already selected, setting it again would raise nothing, so the update
            // runs here. The else branch only switches the radio.
            if (tclashes_filter_all.IsChecked == true)
            {
                tclashesFilterUpdate();
            }
            else
            {
                tclashes_filter_all.IsChecked = true;
            }
        }

        private void tclashes_TextFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        private void tclashes_TextFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged for the text filter.
            tclashes_TextFilter.Text = null;
        }

        /// <summary>
        /// Shows a tag picker over the list and hides the filter panel while it is open. Both are
        /// reversed when begin is false.
        /// </summary>
        private void tclashes_filter_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
        }

        private void tclashes_filter_imported_Checked(object sender, RoutedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        /// <summary>
        /// Opens the tag picker for one property, with every known value as a suggestion and the
        /// live selection list. The cross option shown is the inverse of the OR flag. On confirm,
        /// the count badge is taken from lst, the cross choice is stored back inverted, and the
        /// filter runs again. A property with no known values opens nothing.
        /// </summary>
        private void tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp prop)
        {
            var tags = tclashes_GetClashProps(prop);
            if (tags.Count == 0)
            {
                return;
            }

            var suggestions = new List<string>(tags);
            bool? crossInit = !tclashes_filter.clash_or[(int)prop];
            var lst = tclashes_filter.clash_lists[(int)prop];

            var dlg = tclashes_page_filter_tags;
            dlg.Init(suggestions, lst, crossInit, false, (res, cross) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    switch (prop)
                    {
                        case vim.Marker.ClashProp.Discipline:
                            tclashes_filter_clashes_discipline_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.Category:
                            tclashes_filter_clashes_category_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.Level:
                            tclashes_filter_clashes_level_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.SourceFile:
                            tclashes_filter_clashes_src_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.Test:
                            tclashes_filter_clashes_test_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.GridLine1:
                            tclashes_filter_clashes_gridx_count.Text = listCounts2String(lst);
                            break;
                        case vim.Marker.ClashProp.GridLine2:
                            tclashes_filter_clashes_gridy_count.Text = listCounts2String(lst);
                            break;
                    }
                    // A cross choice of true means AND, so clash_or is set to its inverse.
                    tclashes_filter.clash_or[(int)prop] = !cross.Value;
                    tclashesFilterUpdate();
                }
            }, true);
            tclashes_filter_begin_end(dlg, true);
        }

        /// <summary>
        /// Offers the five statuses by display text. The enabled list carries the current selection
        /// into the picker, and the callback reads the chosen statuses back from that same list.
        /// null is passed for the cross option.
        /// </summary>
        private void tclashes_filter_clashes_status_Click(object sender, RoutedEventArgs e)
        {
            var suggestions = new List<string>(5)
            {
                UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.NEW),
                UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.ACTIVE),
                UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.REVIEWED),
                UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.APPROVED),
                UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.RESOLVED)
            };

            var enabled = new List<string>();
            foreach (var st in tclashes_status_filter.statuses)
            {
                enabled.Add(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)st));
            }

            var dlg = tclashes_page_filter_tags;
            dlg.Init(suggestions, enabled, null, false, (res, crs) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    tclashes_status_filter.statuses.Clear();
                    // Maps the selection back by text: each enum value 0 to 4 is kept when its
                    // display string is in enabled. An empty result clears the status filter.
                    for (int i = 0; i < 5; i++)
                    {
                        if (enabled.Contains(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)i)))
                        {
                            tclashes_status_filter.statuses.Add(i);
                        }
                    }

                    if (tclashes_status_filter.statuses.Count > 0)
                    {
                        tclashes_filter_clashes_status_count.Text = tclashes_status_filter.statuses.Count.ToString();
                    }
                    else
                    {
                        tclashes_filter_clashes_status_count.Text = "";
                    }

                    tclashesFilterUpdate();
                }
            }, false);
            tclashes_filter_begin_end(dlg, true);
        }

        private void tclashes_filter_clashes_discipline_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.Discipline);
        }

        private void tclashes_filter_clashes_category_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.Category);
        }

        private void tclashes_filter_clashes_level_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.Level);
        }

        private void tclashes_filter_clashes_src_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.SourceFile);
        }

        private void tclashes_filter_clashes_test_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.Test);
        }

        private void tclashes_filter_clashes_gridx_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.GridLine1);
        }

        private void tclashes_filter_clashes_gridy_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(vim.Marker.ClashProp.GridLine2);
        }

        private void tclashes_filter_clashes_clear_all_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filters_reset();
        }

        /// <summary>
        /// Toggles the filter panel. It can always be closed, but it only opens when rows exist.
        /// </summary>
        private void tclashes_Filter_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0 || tclashes_Filter.IsSelected)
            {
                tclashes_Filter.IsSelected = !tclashes_Filter.IsSelected;
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, tclashes_Filter.IsSelected);
            }
        }

        #endregion

        #region Edit
        /// <summary>
        /// True while the stamp/assignee panel is open. tclashes_ed_begin_end sets and clears it.
        /// </summary>
        private bool tclashes_edit = false;

        /// <summary>
        /// Finds the container of item in a tree by depth-first search. Each container is expanded
        /// and its items host is forced to generate, and each child is brought into view so
        /// virtualised children get containers. Branches without the item are collapsed again.
        /// Returns null when the item is not found and throws on null arguments.
        /// </summary>
        private static TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (container.DataContext == item)
            {
                return container as TreeViewItem;
            }

            if (container is TreeViewItem && !((TreeViewItem)container).IsExpanded)
            {
                container.SetValue(TreeViewItem.IsExpandedProperty, true);
            }

            container.ApplyTemplate();
            // Looks for the template part named ItemsHost first, then falls back to a search of
            // the visual tree, with a forced layout pass if the presenter does not exist yet.
            var presenter = container.Template.FindName("ItemsHost", container) as ItemsPresenter;
            if (presenter != null)
            {
                presenter.ApplyTemplate();
            }
            else
            {
                presenter = FindVisualChild<ItemsPresenter>(container);
                if (presenter == null)
                {
                    container.UpdateLayout();
                    presenter = FindVisualChild<ItemsPresenter>(container);
                }
            }
            // The items panel is taken to be the presenter's first visual child.
            var itemsHostPanel = (System.Windows.Controls.Panel)System.Windows.Media.VisualTreeHelper.GetChild(presenter, 0);
            var children = itemsHostPanel.Children;
            VirtualizingPanel virtualizingPanel = itemsHostPanel as VirtualizingPanel;

            for (int i = 0, count = container.Items.Count; i < count; i++)
            {
                TreeViewItem subContainer;
                if (virtualizingPanel != null)
                {
                    // BringIndexIntoViewPublic makes a virtualising panel create the container for
                    // index i before it is fetched.
                    virtualizingPanel.BringIndexIntoViewPublic(i);
                    subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                }
                else
                {
                    subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                    subContainer.BringIntoView();
                }

                if (subContainer != null)
                {
                    TreeViewItem resultContainer = GetTreeViewItem(subContainer, item);
                    if (resultContainer != null)
                    {
                        return resultContainer;
                    }
                    else
                    {
                        // Collapses a branch that was searched without success, so only the path
                        // down to the item stays expanded.
                        subContainer.IsExpanded = false;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T. Each
        /// child is tested before its own subtree. Returns null if there is none.
        /// </summary>
        private static T FindVisualChild<T>(System.Windows.Media.Visual visual) where T : System.Windows.Media.Visual
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(visual);
            for (int i = 0; i < count; i++)
            {
                System.Windows.Media.Visual child = System.Windows.Media.VisualTreeHelper.GetChild(visual, i) as System.Windows.Media.Visual;
                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }
                    correctlyTyped = FindVisualChild<T>(child);
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tree source for the stamp tab. It holds the inherited or not-set entry first, then the
        /// preset folders sorted by title, then the no-category folder when it has stamps.
        /// </summary>
        public ObservableCollection<UIStampFolder> stampFolders = new ObservableCollection<UIStampFolder>();

        /// <summary>
        /// A stamp preset entry. Title is read from the loaded preset on every access, so it
        /// becomes empty once the preset is no longer loaded.
        /// </summary>
        public class UIStamp : INotifyPropertyChanged
        {
            public Guid presetGuid;
            public string Title
            {
                get
                {
                    var p = vim.Marker.api.Presets.GetLoaded(presetGuid);
                    if (p == null)
                    {
                        return string.Empty;
                    }
                    if (string.IsNullOrEmpty(p.StampAbbr))
                    {
                        return p.Title;
                    }
                    return "(" + p.StampAbbr + ") " + p.Title;
                }
            }
            /// <summary>
            /// Hidden when the panel's search text is not a case-insensitive substring of the
            /// title. An empty search shows every stamp.
            /// </summary>
            public bool IsVisible
            {
                get
                {
                    var text = App.THIS.clashesWindow.stamp_assignee_filter.Text;
                    if (!string.IsNullOrEmpty(text) && Title.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        return false;
                    }

                    return true;
                }
            }

            private bool isSelected = false;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// A folder of stamp entries, shown while any of its stamps matches the search text. The
        /// Items setter notifies, so a sorted collection can be swapped in.
        /// </summary>
        public class UIStampFolder : INotifyPropertyChanged
        {
            public Guid presetGuid;
            public virtual string Title { get; set; }

            public ObservableCollection<UIStamp> Items
            {
                get { return items; }
                set { items = value; NotifyPropertyChanged(nameof(Items)); }
            }
            private ObservableCollection<UIStamp> items = new ObservableCollection<UIStamp>();

            public virtual bool IsVisible
            {
                get
                {
                    foreach (var i in items)
                    {
                        if (i.IsVisible)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            public virtual bool IsFolder
            {
                get { return true; }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Entry meaning "use the inherited value". It is always visible and not a folder, and
        /// selecting it clears the stamp on the checked rows.
        /// </summary>
        public class UIStampInherited : UIStampFolder
        {
            public override string Title
            {
                get { return PellaTia.Resources.Inherited; }
                set { }
            }
            public override bool IsVisible
            {
                get { return true; }
            }

            public override bool IsFolder
            {
                get { return false; }
            }
        }

        /// <summary>
        /// Variant used for the All row, which has nothing to inherit from, so it is titled as not
        /// set.
        /// </summary>
        public class UIStampInheritedAll : UIStampInherited
        {
            public override string Title
            {
                get { return PellaTia.Resources.Not_set; }
                set { }
            }
        }

        public ObservableCollection<UIAssignee> assignees = new ObservableCollection<UIAssignee>();

        /// <summary>
        /// A team member entry. Title is the member's full name, or null when no user is attached.
        /// </summary>
        public class UIAssignee : INotifyPropertyChanged
        {
            public ralveto.Project.TeamUser user;
            public virtual string Title { get { return user?.FullName; } }

            private bool isSelected = false;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Selecting it stores no assignee: the all-tests preset is removed, or a test preset gets
        /// a null assign.
        /// </summary>
        public class UIAssigneeInherited : UIAssignee
        {
            public override string Title
            {
                get { return PellaTia.Resources.Inherited; }
            }
        }

        public class UIAssigneeInheritedAll : UIAssigneeInherited
        {
            public override string Title
            {
                get { return PellaTia.Resources.Not_set; }
            }
        }

        /// <summary>
        /// Opens the stamp/assignee panel when a row's toggle turns on. It builds the assignee list
        /// (inherited entry plus the team sorted by natural order of full name) and the stamp tree
        /// from all loaded presets. Other selected non-clash rows are toggled too when this row is
        /// in a multi-selection. The row's current assignee or stamp is preselected, the panel
        /// slides in, and the tree scrolls to the stamp once the animation ends.
        /// </summary>
        private void OnStampAssigneeCheckChanged(UIClash uic)
        {
            // Returns while the panel is already open, so further toggles do not rebuild it.
            if (tclashes_edit)
            {
                return;
            }

            {
                // Turning the toggle off, as stamp_assignee_close does for every row, does nothing
                // here.
                var val = uic.IsStampAssigneeChecked.Value;
                if (!val)
                {
                    return;
                }
            }

            var stringsComparer = new NaturalOrderComparer();
            {
                // A copy is sorted so that markersTeam keeps its order.
                var tmarkersTeam = new List<ralveto.Project.TeamUser>(markersTeam);
                tmarkersTeam.Sort((a, b) => stringsComparer.Compare(a.FullName, b.FullName));

                assignees.Clear();
                assignees.Add(uic.ItemType == UIClash.ItemTypeEnum.All ? new UIAssigneeInheritedAll() : new UIAssigneeInherited());

                foreach (var t in tmarkersTeam)
                {
                    assignees.Add(new UIAssignee()
                    {
                        user = t
                    });
                }

                stampFolders.Clear();

                var stampDictionary = new Dictionary<Guid, UIStampFolder>();
                var stampFoldersTemp = new List<UIStampFolder>();

                var lstPresets = new List<vim.MarkerPreset>();
                vim.Marker.api.Presets.GetAllLoaded(out lstPresets);
                // First pass: one folder for each folder-role preset, keyed by GUID so a repeated
                // GUID is added once.
                foreach (var p in lstPresets)
                {
                    if (p.Role == vim.MarkerPreset.NodeRole.Folder)
                    {
                        if (!stampDictionary.ContainsKey(p.GUID))
                        {
                            var uisf = new UIStampFolder()
                            {
                                presetGuid = p.GUID,
                                Title = vim.Marker.api.Presets.GetLoaded(p.GUID)?.Title
                            };
                            stampDictionary.Add(p.GUID, uisf);
                            stampFoldersTemp.Add(uisf);
                        }
                    }
                }
                var stampFolderNo = new UIStampFolder()
                {
                    presetGuid = Guid.Empty,
                    Title = PellaTia.Resources.No_Category
                };
                // Second pass: each node-role preset goes into its parent's folder, or into the
                // no-category folder when the parent is not a known folder.
                foreach (var p in lstPresets)
                {
                    if (p.Role == vim.MarkerPreset.NodeRole.Node)
                    {
                        var stamp = new UIStamp()
                        {
                            presetGuid = p.GUID
                        };
                        if (stampDictionary.TryGetValue(p.ParentGUID, out var folder))
                        {
                            folder.Items.Add(stamp);
                        }
                        else
                        {
                            stampFolderNo.Items.Add(stamp);
                        }
                    }
                }

                Comparison<UIStampFolder> stampFolderComparison = (a, b) => stringsComparer.Compare(a.Title, b.Title);

                stampFoldersTemp.Sort(stampFolderComparison);

                // The no-category folder is added after sorting, so it always comes last, and only
                // when it holds stamps.
                if (stampFolderNo.Items.Count > 0)
                {
                    stampFoldersTemp.Add(stampFolderNo);
                }

                Comparison<UIStamp> stampItemsComparison = (a, b) => stringsComparer.Compare(a.Title, b.Title);

                stampFolders.Add(uic.ItemType == UIClash.ItemTypeEnum.All ? new UIStampInheritedAll() : new UIStampInherited());

                foreach (var sf in stampFoldersTemp)
                {
                    // Sorting produces a new collection, which is swapped in through the notifying
                    // Items setter.
                    if (sf.Items.Count > 1)
                    {
                        var sorted = sf.Items.ToList();
                        sorted.Sort(stampItemsComparison);
                        sf.Items = new ObservableCollection<UIStamp>(sorted);
                    }

                    // Empty folders are not shown.
                    if (sf.Items.Count > 0)
                    {
                        stampFolders.Add(sf);
                    }
                }

                // The assignee filter is attached to the view here, and stamp_assignee_close
                // removes it again.
                assigneeItems.ItemsSource = assignees;
                (CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource) as ListCollectionView).Filter = assignee_Filter;

                stampItems.ItemsSource = stampFolders;
                UIStamp uiStampSelected = null;

                int tabIndex = 0;
                // Marks the other selected test and All rows, so a choice made in the panel is
                // stored for each of them.
                if (lstUIClashes.SelectedItems.Contains(uic) && lstUIClashes.SelectedItems.Count > 1)
                {
                    foreach (var o in lstUIClashes.SelectedItems)
                    {
                        var uip = o as UIClash;
                        if (uip.ItemType != UIClash.ItemTypeEnum.Clash)
                        {
                            uip.IsStampAssigneeChecked = true;
                        }
                    }
                }

                {
                    // Preselects from the row's own preset, where a test falls back to the
                    // all-tests preset. A stored assignee opens the assignee tab (index 1); a
                    // stamp or nothing opens the stamp tab (index 0).
                    vim.SyncClashesPreset pp = null;
                    if (uic.ItemType == UIClash.ItemTypeEnum.All)
                    {
                        pp = syncClashesPresets.GetPreset(null, null);
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        pp = syncClashesPresets.GetPreset(uic.guid, uic.Name);

                        if (pp == null)
                        {
                            pp = syncClashesPresets.GetPreset(null, null);
                        }
                    }
                    if (pp != null)
                    {
                        if (!string.IsNullOrEmpty(pp.assign))
                        {
                            foreach (var uia in assignees)
                            {
                                // Matching here is exact string equality on the email, unlike the
                                // IsUserEmailSame comparison in markersTeamUser.
                                if (uia.user?.EMail == pp.assign)
                                {
                                    uia.IsSelected = true;
                                    assigneeItems.ScrollIntoView(uia);
                                    break;
                                }
                            }
                            tabIndex = 1;
                        }
                        else if (!string.IsNullOrEmpty(pp.preset_guid))
                        {
                            if (Guid.TryParse(pp.preset_guid, out var presetGuid))
                            {
                                UIStamp uiStamp = null;
                                foreach (var sf in stampFolders)
                                {
                                    // The inherited entry is skipped, and only real folders are
                                    // searched for the stored stamp GUID.
                                    if (!(sf is UIStampInherited))
                                    {
                                        foreach (var i in sf.Items)
                                        {
                                            if (i.presetGuid == presetGuid)
                                            {
                                                uiStamp = i;
                                                break;
                                            }
                                        }

                                        if (uiStamp != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (uiStamp != null)
                                {
                                    uiStamp.IsSelected = true;
                                    uiStampSelected = uiStamp;
                                }
                            }
                            tabIndex = 0;
                        }
                        else
                        {
                            tabIndex = 0;
                        }
                    }
                    else
                    {
                        tabIndex = 0;
                    }
                }

                stamp_assignee_tabs.SelectedIndex = tabIndex;
                // Clearing the search text raises TextChanged, so both lists start unfiltered.
                stamp_assignee_filter.Text = null;
                // Runs when the slide-in animation completes. The tab is set again and the tree is
                // expanded down to the preselected stamp, and any exception while doing so is
                // swallowed.
                tclashes_ed_begin_end(tclashes_page_stamp_assignee, true, (a, b) =>
                {
                    stamp_assignee_tabs.SelectedIndex = tabIndex;
                    if (uiStampSelected != null)
                    {
                        try
                        {
                            GetTreeViewItem(stampItems, uiStampSelected)?.BringIntoView();
                        }
                        catch
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Inherited entries are always listed. Other entries must contain the search text,
        /// compared case-insensitively.
        /// </summary>
        private bool assignee_Filter(object _item)
        {
            if (!(_item is UIAssignee item))
            {
                return false;
            }

            if (_item is UIAssigneeInherited)
            {
                return true;
            }

            var text = stamp_assignee_filter.Text;
            if (!string.IsNullOrEmpty(text) && item.Title.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refreshes both views. With a non-empty search, every real folder is expanded so matching
        /// stamps can be seen, and a layout pass is forced when a folder's container has not been
        /// generated yet.
        /// </summary>
        private void stamp_assignee_filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (assigneeItems.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource).Refresh();
            }
            if (stampItems.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(stampItems.ItemsSource).Refresh();
                if (!string.IsNullOrEmpty(stamp_assignee_filter.Text))
                {
                    foreach (var sf in stampFolders)
                    {
                        if (!(sf is UIStampInherited))
                        {
                            var ti = stampItems.ItemContainerGenerator.ContainerFromItem(sf) as TreeViewItem;
                            if (ti == null)
                            {
                                stampItems.UpdateLayout();
                                ti = stampItems.ItemContainerGenerator.ContainerFromItem(sf) as TreeViewItem;
                            }

                            if (ti != null)
                            {
                                ti.IsExpanded = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls the handler directly after clearing, so the views refresh even when the text was
        /// already empty and no TextChanged is raised.
        /// </summary>
        private void stamp_assignee_filter_remove_Click(object sender, RoutedEventArgs e)
        {
            stamp_assignee_filter.Text = null;
            stamp_assignee_filter_TextChanged(null, null);
        }

        /// <summary>
        /// Applies the chosen assignee to every row whose stamp/assignee toggle is on, then closes
        /// the panel. For the All row, an assignee replaces the all-tests preset and the inherited
        /// entry removes it. Test rows get their own preset with assign set or null. Each new
        /// preset object carries only the assignee and no stamp GUID.
        /// </summary>
        private void assigneeItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string organization = null;
            {
                if (assigneeItems.SelectedItem is UIAssigneeInherited)
                {
                    organization = null;
                }
                else
                {
                    var uia = assigneeItems.SelectedItem as UIAssignee;
                    if (uia == null)
                    {
                        // No selected entry, as when stamp_assignee_close clears the source, does
                        // nothing.
                        return;
                    }
                    organization = uia.user.EMail;
                }
            }

            foreach (var uic in uiclashes)
            {
                if (uic.IsStampAssigneeChecked == true)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.All)
                    {
                        if (organization != null)
                        {
                            syncClashesPresets.SetPreset(new vim.SyncClashesPreset()
                            {
                                assign = organization
                            });
                        }
                        else
                        {
                            syncClashesPresets.SetPreset(null);
                        }
                        // Test rows show inherited text built from the all-tests preset, so their
                        // StampAssignee is announced again too.
                        uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                        foreach (var uiclashes_uic in uiclashes)
                        {
                            if (uiclashes_uic.ItemType == UIClash.ItemTypeEnum.Test)
                            {
                                uiclashes_uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                            }
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        var p = new vim.SyncClashesPreset()
                        {
                            test_guid = uic.guid,
                            test_name = uic.Name,
                            assign = organization
                        };
                        syncClashesPresets.SetPreset(p);
                        uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                    }
                }
            }

            stamp_assignee_close();
        }

        /// <summary>
        /// Same flow as the assignee handler, but it stores the stamp preset GUID as a string.
        /// Selecting a folder gives no UIStamp and is ignored.
        /// </summary>
        private void stampItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            string guid = null;
            {
                if (stampItems.SelectedItem is UIStampInherited)
                {
                    guid = null;
                }
                else
                {
                    var uis = stampItems.SelectedItem as UIStamp;
                    if (uis == null)
                    {
                        return;
                    }
                    guid = uis.presetGuid.ToString();
                }
            }

            foreach (var uic in uiclashes)
            {
                if (uic.IsStampAssigneeChecked == true)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.All)
                    {
                        if (guid != null)
                        {
                            syncClashesPresets.SetPreset(new vim.SyncClashesPreset()
                            {
                                preset_guid = guid
                            });
                        }
                        else
                        {
                            syncClashesPresets.SetPreset(null);
                        }
                        uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                        foreach (var uiclashes_uic in uiclashes)
                        {
                            if (uiclashes_uic.ItemType == UIClash.ItemTypeEnum.Test)
                            {
                                uiclashes_uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                            }
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        var p = new vim.SyncClashesPreset()
                        {
                            test_guid = uic.guid,
                            test_name = uic.Name,
                            preset_guid = guid
                        };
                        syncClashesPresets.SetPreset(p);
                        uic.NotifyPropertyChanged(nameof(UIClash.StampAssignee));
                    }
                }
            }

            stamp_assignee_close();
        }

        private void stamp_assignee_cancel_Click(object sender, RoutedEventArgs e)
        {
            stamp_assignee_close();
        }

        /// <summary>
        /// Detaches the assignee filter and both sources, then turns every row's toggle off; the
        /// resulting calls to OnStampAssigneeCheckChanged return at once for false. Finally the
        /// panel slides out, which also clears tclashes_edit.
        /// </summary>
        private void stamp_assignee_close()
        {
            (CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource) as ListCollectionView).Filter = null;
            assigneeItems.ItemsSource = null;
            stampItems.ItemsSource = null;

            foreach (var uic in uiclashes)
            {
                uic.IsStampAssigneeChecked = false;
            }

            tclashes_ed_begin_end(tclashes_page_stamp_assignee, false);
        }

        #endregion

        /// <summary>
        /// Opens the status mapping dialog on the live options. If anything changed, the options
        /// are written into the project's scene description, or into a new one if none exists, and
        /// the preview is refreshed. Options equal to the defaults are stored as null in an
        /// existing scene, and nothing is written when the stored value already matches.
        /// </summary>
        private void tclashes_Mapping_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0)
            {
                // Snapshot taken before the modal dialog, so edits it makes to syncClashesOptions
                // can be detected afterwards.
                var syncClashesOptionsOld = new vim.SyncClashesOptions();
                syncClashesOptionsOld.Set(syncClashesOptions, false);
                new SyncClashesOptions(syncClashesOptions).ShowDialog();
                if (!vim.SyncClashesOptions.IsEquals(syncClashesOptionsOld, syncClashesOptions, false))
                {
                    var sceneDesc = project.Prj4_GetSceneDesc(null);
                    var syncDefault = new vim.SyncClashesOptions();
                    syncDefault.SetDefault(true);
                    if (sceneDesc != null)
                    {
                        var sceneDefault = new vim.SyncClashesOptions();
                        sceneDefault.SetDefault(true);
                        if (sceneDesc.Data.sync_clashes_options != null)
                        {
                            sceneDefault.SetAndvaced(sceneDesc.Data.sync_clashes_options);
                        }
                        // Values are layered: defaults first, then the scene's stored advanced
                        // settings, then the current options.
                        sceneDefault.Set(syncClashesOptions, false);
                        if (vim.SyncClashesOptions.IsEquals(sceneDefault, syncDefault, true))
                        {
                            sceneDefault = null;
                        }

                        if (!vim.SyncClashesOptions.IsEquals(sceneDesc.Data.sync_clashes_options, sceneDefault, true))
                        {
                            sceneDesc.Data.sync_clashes_options = sceneDefault;
                            project.Prj4_UpdateSceneDesc(sceneDesc.Data, null);
                        }
                    }
                    else
                    {
                        // With no scene description, advanced settings are reset to defaults, and
                        // a new description is written only when the result differs from the
                        // defaults.
                        var syncOptions = new vim.SyncClashesOptions();
                        syncOptions.Set(syncClashesOptions, false);
                        syncOptions.SetDefaultAdvanced();

                        if (!vim.SyncClashesOptions.IsEquals(syncOptions, syncDefault, true))
                        {
                            var sceneData = new vim.SceneDescContent()
                            {
                                apply_project_location = true,
                                sync_clashes_options = syncOptions
                            };
                            project.Prj4_UpdateSceneDesc(sceneData, null);
                        }
                    }
                    // Rebuilds the preview so the new mapping affects IsRequiredSync and the
                    // status-disabled rows.
                    tclashes_Refresh_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Updates every property filter button and count badge for the new value lists, then runs
        /// the filter again.
        /// </summary>
        private void tclashes_end_Refresh()
        {
            for (var i = 0; i < 7; ++i)
            {
                tclashes_OnClashPropChanged((vim.Marker.ClashProp)i);
            }

            tclashesFilterUpdate();
        }

        /// <summary>
        /// Turns raw client markers into Marker objects, keeping only those that have a clash, a
        /// clash GUID and a test GUID. Each gets the signed-in user as reporter and throws
        /// UserEMailEmptyException when nobody is signed in. The assignee is resolved to a team
        /// email, first as an email and then as a full name, and stays null if unresolved. The raw
        /// record is kept in data for later status, snapshot and comment reads.
        /// </summary>
        private List<vim.Marker> tclashes_make_markers(List<vim.SMarker> smarkers)
        {
            var markers = new List<vim.Marker>();
            foreach (var m in smarkers)
            {
                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid) && !string.IsNullOrEmpty(m.clash.test_guid))
                {
                    // Writes the reporter into the raw record too, before checking that it is not
                    // empty.
                    m.reporter = vim.UserInfo.CurrentUserEMail;
                    if (string.IsNullOrEmpty(m.reporter))
                    {
                        throw new vim.UserEMailEmptyException(PellaTia.Resources.Error_NotSignedEvvirel);
                    }

                    vim.Marker.CameraTransform trans = null;
                    if (m.camera != null)
                    {
                        trans = new vim.Marker.CameraTransform(true, new vim.MarkerAPI.BindTransform(true), m.camera);
                    }

                    vim.Marker.Snapshot snap = null;
                    if (m.snapshot != null)
                    {
                        snap = new vim.Marker.Snapshot(m.snapshot);
                    }

                    List<vim.Marker.Selection> sel = null;
                    if (m.selections != null)
                    {
                        sel = new List<vim.Marker.Selection>();
                        foreach (var v in m.selections)
                        {
                            sel.Add(new vim.Marker.Selection(v));
                        }
                    }

                    List<vim.Marker.Plane> planes = null;
                    if (m.sectioncuts != null)
                    {
                        planes = new List<vim.Marker.Plane>();
                        foreach (var v in m.sectioncuts)
                        {
                            planes.Add(new vim.Marker.Plane(true, new vim.MarkerAPI.BindTransform(true), v));
                        }
                    }

                    vim.Marker.Sheet sheet = null;
                    if (m.sheet != null)
                    {
                        sheet = new vim.Marker.Sheet(true, new vim.MarkerAPI.BindTransform(true), m.sheet);
                    }

                    vim.Marker.Clash clash = null;
                    if (m.clash != null)
                    {
                        clash = new vim.Marker.Clash(m.clash);
                    }

                    var mrk = new vim.Marker(new vim.Marker.NewArgs()
                    {
                        GUID = m.GUID,
                        reporter = m.reporter,
                        camera = trans,
                        snapshot = snap,
                        sectioncuts = planes,
                        sheet = sheet,
                        clash = clash
                    });
                    mrk.Title = m.title;
                    // Raw status and priority integers are cast straight to the marker enums.
                    mrk.StatusExtend = new vim.Marker.StatusExt((vim.Marker.StatusEnum)m.status, true);
                    mrk.Priority = (vim.Marker.PriorityEnum)m.priority;
                    if (m.tags != null && m.tags.Count > 0)
                    {
                        mrk.Tags = m.tags;
                    }
                    // assigned
                    mrk.Assigned = null;
                    if (!string.IsNullOrEmpty(m.assigned))
                    {
                        var usr = markersTeamUser(m.assigned);
                        if (usr == null)
                        {
                            usr = markersTeamUserByFullName(m.assigned);
                            if (usr != null)
                            {
                                mrk.Assigned = usr.EMail;
                            }
                        }
                        else
                        {
                            mrk.Assigned = usr.EMail;
                        }
                    }

                    mrk.data = m;

                    markers.Add(mrk);
                }
            }

            return markers;
        }

        /// <summary>
        /// Builds the flat row list: the All row, then tests sorted by name, each followed by its
        /// clashes. Clash names like "Clash12" sort by number. Every clash's properties are also
        /// fed into the property value lists. With no qualifying marker the result is empty and has
        /// no All row.
        /// </summary>
        private List<UIClash> tclashes_make(List<vim.SMarker> smarkers)
        {
            var uiclashes = new List<UIClash>();
            {
                var markers = tclashes_make_markers(smarkers);
                if (markers.Count == 0)
                {
                    return uiclashes;
                }

                // Groups markers by test GUID. A test's name comes from the first of its markers
                // encountered.
                var clashTestMap = new Dictionary<string, vim.ClashTest>();
                var markerGroups = new Dictionary<string, List<vim.Marker>>();
                foreach (var m in markers)
                {
                    var testGuid = m.clash.test_guid;
                    if (!string.IsNullOrEmpty(testGuid))
                    {
                        if (!clashTestMap.ContainsKey(testGuid))
                        {
                            clashTestMap.Add(testGuid, new vim.ClashTest()
                            {
                                name = m.clash.Test,
                                guid = testGuid
                            });
                        }

                        if (markerGroups.ContainsKey(testGuid))
                        {
                            markerGroups[testGuid].Add(m);
                        }
                        else
                        {
                            var group = new List<vim.Marker>();
                            group.Add(m);
                            markerGroups.Add(testGuid, group);
                        }
                    }
                }
                var clashTestSorted = new List<vim.ClashTest>();
                foreach (var kvp in clashTestMap)
                {
                    clashTestSorted.Add(kvp.Value);
                }
                // string.Compare without options compares test names with the current culture.
                clashTestSorted.Sort((x, y) => string.Compare(x.name, y.name));

                uiclashes.Add(new UIClash()
                {
                    ItemType = UIClash.ItemTypeEnum.All,
                    IsFiltered = true,
                    IsChecked = false,
                    IsExpanded = false,
                    IsVisible = true,
                    IsStampAssigneeChecked = false,
                    Name = PellaTia.Resources.All_Tests
                });

                var clashesAll = 0;

                var clashListSorted = new List<UIClash>();

                foreach (var kvp in clashTestSorted)
                {
                    var curTest = kvp;
                    var group = markerGroups[kvp.guid];
                    if (group.Count == 0)
                    {
                        continue;
                    }

                    uiclashes.Add(new UIClash()
                    {
                        ItemType = UIClash.ItemTypeEnum.Test,
                        IsFiltered = true,
                        IsChecked = false,
                        IsExpanded = false,
                        IsVisible = false,
                        IsStampAssigneeChecked = false,
                        Name = curTest.name,
                        guid = curTest.guid,
                        clashesAll = group.Count
                    });

                    clashesAll += group.Count;

                    foreach (var m in group)
                    {
                        tclashes_addClash(m);

                        // Clash rows start unchecked and hidden. Status comes from the raw record
                        // in data, cast to the clash status enum.
                        var uic = new UIClash()
                        {
                            ItemType = UIClash.ItemTypeEnum.Clash,
                            IsFiltered = true,
                            IsChecked = false,
                            IsVisible = false,

                            IsStampAssigneeChecked = false,

                            Name = m.clash.Name,
                            guid = m.clash.guid,
                            m = m,
                            Status = (vim.Marker.Clash.NavisworksClashStatus)((vim.SMarker)m.data).clash.navisworks_status
                        };
                        clashListSorted.Add(uic);
                    }

                    // When both names are "Clash" followed by an integer, they sort by that
                    // number, so Clash2 comes before Clash10 (2 − 10 = −8). Otherwise, for example
                    // "Clash2" against "ClashA", plain string comparison decides.
                    clashListSorted.Sort((x, y) =>
                    {
                        if (!string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(y.Name) &&
                            x.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase) && y.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var subX = x.Name.Substring("Clash".Length);
                            var subY = y.Name.Substring("Clash".Length);

                            if (int.TryParse(subX, out var ix) && int.TryParse(subY, out var iy))
                            {
                                return ix - iy;
                            }
                        }
                        return string.Compare(x.Name, y.Name);
                    });

                    foreach (var uic in clashListSorted)
                    {
                        uiclashes.Add(uic);
                    }

                    // The buffer is reused for the next test, so it is emptied after its rows are
                    // added.
                    clashListSorted.Clear();
                }

                // The All row's total is the sum of all group sizes.
                uiclashes[0].clashesAll = clashesAll;
            }

            return uiclashes;
        }

        /// <summary>
        /// Holds the before and after state of one clash–marker pair and writes a single log line
        /// for a sync decision. The n fields describe the clash side and the r fields the issue
        /// side. *Changed flags say which side changed, and Prev/New hold the values before and
        /// after.
        /// </summary>
        struct LogSync
        {
            public bool rStatusChanged;
            public vim.SyncClashesOptions.StatusREnum rStatusPrev;
            public vim.SyncClashesOptions.StatusREnum rStatusNew;

            public bool nStatusChanged;
            public vim.SyncClashesOptions.StatusNEnum nStatusPrev;
            public vim.SyncClashesOptions.StatusNEnum nStatusNew;

            public bool rAssChanged;
            public string rAssPrev;
            public string rAssNew;

            public bool nAssChanged;
            public string nAssPrev;
            public string nAssNew;

            public bool updateScreenshot;

            public string oldName;
            public string newName;

            /// <summary>
            /// Log spelling of issue-side statuses. Any value not listed prints UNKNOWN.
            /// </summary>
            public static string Upper(vim.SyncClashesOptions.StatusREnum st)
            {
                switch (st)
                {
                    case vim.SyncClashesOptions.StatusREnum.CLOSED:
                        return "CLOSED";
                    case vim.SyncClashesOptions.StatusREnum.Ignore:
                        return "IGNORE";
                    case vim.SyncClashesOptions.StatusREnum.IN_PROGRESS:
                        return "IN PROGRESS";
                    case vim.SyncClashesOptions.StatusREnum.NUM:
                        return "NUM";
                    case vim.SyncClashesOptions.StatusREnum.OPEN:
                        return "OPEN";
                    case vim.SyncClashesOptions.StatusREnum.Solved:
                        return "SOLVED";
                    default:
                        return "UNKNOWN";
                }
            }

            /// <summary>
            /// A marker whose Id is 0 prints ID-LOCAL instead of a number.
            /// </summary>
            string id(vim.Marker m)
            {
                if (m.Id == 0)
                {
                    return "ID-LOCAL";
                }
                else
                {
                    return "ID-" + m.Id.ToString();
                }
            }

            /// <summary>
            /// Summarises the clash-side change flags as text, for example "status, assignee
            /// changed".
            /// </summary>
            string nChanged()
            {
                if (nStatusChanged)
                {
                    if (nAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    else
                    {
                        return "status changed";
                    }
                }
                else
                {
                    if (nAssChanged)
                    {
                        return "assignee changed";
                    }
                    else
                    {
                        return "not changed";
                    }
                }
            }

            string rChanged()
            {
                if (rStatusChanged)
                {
                    if (rAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    else
                    {
                        return "status changed";
                    }
                }
                else
                {
                    if (rAssChanged)
                    {
                        return "assignee changed";
                    }
                    else
                    {
                        return "not changed";
                    }
                }
            }

            /// <summary>
            /// Reports which side's status the sync moves by comparing Prev with New. If neither
            /// moves, the pair already satisfies the mapping.
            /// </summary>
            string statusDecision()
            {
                if (rStatusPrev != rStatusNew)
                {
                    if (nStatusPrev != nStatusNew)
                    {
                        return $"Evvirel -> {Upper(rStatusNew)}, Navisworks -> {nStatusNew}";
                    }
                    else
                    {
                        return $"Evvirel -> {Upper(rStatusNew)}";
                    }
                }
                else
                {
                    if (nStatusPrev != nStatusNew)
                    {
                        return $"Navisworks -> {nStatusNew}";
                    }
                    else
                    {
                        return $"not changed (satisfy mapping)";
                    }
                }
            }

            /// <summary>
            /// Same pattern for assignees. Both sides are compared by string equality, so null and
            /// empty count as different.
            /// </summary>
            string assDecision()
            {
                if (rAssPrev != rAssNew)
                {
                    if (nAssPrev != nAssNew)
                    {
                        return "Evvirel -> " + rAssNew + ", Navisworks -> " + nAssNew;
                    }
                    else
                    {
                        return "Evvirel -> " + rAssNew;
                    }
                }
                else
                {
                    if (nAssPrev != nAssNew)
                    {
                        return "Navisworks -> " + nAssNew;
                    }
                    else
                    {
                        return $"not changed";
                    }
                }
            }

            /// <summary>
            /// Uses string.Equals, so two null names count as not changed.
            /// </summary>
            string nameDecision()
            {
                if (string.Equals(oldName, newName))
                {
                    return "not changed";
                }
                return oldName + " -> " + newName;
            }

            /// <summary>
            /// Used when a clash is skipped because its status has no mapped value.
            /// </summary>
            public void LogIgnoreStausWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} '{m.clash.Test}: {m.clash.Name}': {m.clash.navisworks_status}");
            }

            /// <summary>
            /// Used when an unlinked clash would map to Ignore, so no marker is created.
            /// </summary>
            public void LogNewIgnoreWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} '{m.clash.Test}: {m.clash.Name}': {nStatusPrev}");
            }

            /// <summary>
            /// Used after a new marker is created.
            /// </summary>
            public void LogNewWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} '{m.clash.Test}: {m.clash.Name}': {nStatusPrev} [{nAssPrev}] <-> (new issue) '{m.Title}' | " +
                    $"status: Evvirel -> {Upper(rStatusNew)},  assignee: Evvirel -> {rAssNew}, Navisworks -> {nAssNew}, screenshot: {(updateScreenshot ? "new" : "none")}");
            }

            /// <summary>
            /// Used for linked pairs after a decision, and also for pairs left as they are.
            /// </summary>
            public void LogWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} '{m.clash.Test}: {m.clash.Name}': {nStatusPrev} [{nAssPrev}] ({nChanged()}) <-> {id(m)} '{m.Title}': {Upper(rStatusPrev)} [{rAssPrev}] ({rChanged()}) | " +
                    $"status: {statusDecision()},  assignee: {assDecision()}, screenshot: {(updateScreenshot ? "updated" : "not updated")}, name: {nameDecision()}");
            }

            /// <summary>
            /// Used when a marker is closed because its clash is gone.
            /// </summary>
            public void LogCloseWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} (not found) <-> {id(m)} '{m.clash.Test}: {m.Title}': {Upper(rStatusPrev)} [{rAssPrev}] ({rChanged()}) | " +
                    $"status: {statusDecision()},  assignee: {assDecision()}, screenshot: {(updateScreenshot ? "updated" : "not updated")}, name: {nameDecision()}");
            }

            /// <summary>
            /// Used after returned clash data is written to a marker without reruns.
            /// </summary>
            public void LogUpdateWrite(string step, vim.Marker m)
            {
                amazon.lib.Log.Write($"{step} '{m.clash.Test}: {m.clash.Name}': {nStatusPrev} [{nAssPrev}] <-> {id(m)} '{m.Title}': {Upper(rStatusPrev)} [{rAssPrev}]");
            }
        }

        /// <summary>
        /// Scores used by the group-matching heuristic. Equal item GUIDs score 1. Otherwise two
        /// matching authoring-tool ids score 0.8 and one matching id scores 0.4. Groups with the
        /// same non-empty Group name get 0.1 added. A candidate is linked only if its score exceeds
        /// 0.21.
        /// </summary>
        const float fullGuidCorrespondance = 1f;
        const float correspoindanceByTwoItems = 0.8f;
        const float correspoindanceByOneItem = 0.4f;
        const float addForSameGroupNames = 0.1f;

        const float pairThresholdValue = 0.21f;

        /// <summary>
        /// Makes sure the bad-selections message in GetClashIds is logged only once per window.
        /// </summary>
        bool encouteredUnexpectedError = false;

        /// <summary>
        /// Logs the whole status mapping table. For each issue status there is one N2R line and one
        /// R2N line covering the five clash statuses. Ignore and NUM results print as dashes, and
        /// the Ignore row's label does too.
        /// </summary>
        private void ToLog(vim.SyncClashesOptions o)
        {
            static string S(vim.SyncClashesOptions.StatusREnum R)
            {
                if (R == vim.SyncClashesOptions.StatusREnum.Ignore)
                {
                    return "------";
                }
                else
                {
                    return LogSync.Upper(R);
                }
            }
            string SR(vim.SyncClashesOptions.StatusREnum r, vim.SyncClashesOptions.StatusNEnum n)
            {
                return S(o.GetN2R(r, n));
            }
            string SN(vim.SyncClashesOptions.StatusREnum r, vim.SyncClashesOptions.StatusNEnum n)
            {
                var result = o.GetR2N(r, n);
                if (result == vim.SyncClashesOptions.StatusNEnum.NUM)
                {
                    return "------";
                }
                else
                {
                    return result.ToString().ToUpper();
                }
            }
            void Q(vim.SyncClashesOptions.StatusREnum R)
            {
                var nNew = vim.SyncClashesOptions.StatusNEnum.NEW;
                var nActive = vim.SyncClashesOptions.StatusNEnum.ACTIVE;
                var nReviewed = vim.SyncClashesOptions.StatusNEnum.REVIEWED;
                var nApproved = vim.SyncClashesOptions.StatusNEnum.APPROVED;
                var nResolved = vim.SyncClashesOptions.StatusNEnum.RESOLVED;
                amazon.lib.Log.Write($"  {S(R)} N2R {nNew}({SR(R, nNew)}) {nActive}({SR(R, nActive)}) {nReviewed}({SR(R, nReviewed)}) {nApproved}({SR(R, nApproved)}) {nResolved}({SR(R, nResolved)})");
                amazon.lib.Log.Write($"  {S(R)} R2N {nNew}({SN(R, nNew)}) {nActive}({SN(R, nActive)}) {nReviewed}({SN(R, nReviewed)}) {nApproved}({SN(R, nApproved)}) {nResolved}({SN(R, nResolved)})");
            }

            amazon.lib.Log.Write($"Sync Options");
            Q(vim.SyncClashesOptions.StatusREnum.Ignore);
            Q(vim.SyncClashesOptions.StatusREnum.OPEN);
            Q(vim.SyncClashesOptions.StatusREnum.IN_PROGRESS);
            Q(vim.SyncClashesOptions.StatusREnum.Solved);
            Q(vim.SyncClashesOptions.StatusREnum.CLOSED);
        }

        /// <summary>
        /// Logs the settings, then walks the list once to decide, for each checked clash with a
        /// mapped status, whether anything must change, collecting those clash GUIDs into a
        /// request. If nothing is requested, the success answer fires at once. Otherwise the client
        /// returns full clash data. The callback creates markers for unlinked clashes, updates
        /// linked ones, optionally closes markers that are gone, and sends clash-side changes back
        /// through OpClashesUpdate.
        /// </summary>
        private void tclashes_Export_Click(object sender, RoutedEventArgs e)
        {
            amazon.lib.Log.Write($"Import markups for clash groups from XML: {tclashes_import_xml.IsChecked == true}");

            amazon.lib.Log.Write($"Match groups by: {(tclashes_matching.SelectedIndex == 0 ? "subclashes within same test" : "GUID only")}");
            amazon.lib.Log.Write($"Match tests by: {(tclashes_matching_tests.SelectedIndex == 0 ? "GUID only" : "GUID or name (iConstruct Clash)")}");
            {
                string sUpdateImage = "";
                switch (tclashes_update_preview.SelectedIndex)
                {
                    default:
                    case 0:
                        sUpdateImage = "If clash changed";
                        break;
                    case 1:
                        sUpdateImage = "All except manual";
                        break;
                    case 2:
                        sUpdateImage = "All";
                        break;
                    case 3:
                        sUpdateImage = "No";
                        break;
                }
                amazon.lib.Log.Write($"Update clash screenshots: {sUpdateImage}");
            }
            amazon.lib.Log.Write($"Close issues missing in Navisworks: {!syncClashesOptions.not_close_missing}");
            amazon.lib.Log.Write($"Validate geometric conditions after sync: {syncClashesOptions.test_repeat}");
            ToLog(syncClashesOptions);

            var requestSmarkers = new List<vim.SMarker>();
            // Every clash GUID in the list, checked or not. Markers whose clash is still listed
            // are never closed as missing.
            var processClashesHashSet = new HashSet<string>();
            {
                // Checked clashes actually requested, keyed by clash GUID. Each reply entry is
                // matched here and removed once handled.
                var _clashesMap = new Dictionary<string, UIClash>();
                // Tests touched by this export, from test GUID to name. They come from checked
                // clashes plus tests whose checkbox is checked or mixed. Only markers of these
                // tests can be closed as missing.
                var processTestsMap = new Dictionary<string, string>();
                foreach (var uic in this.uiclashes)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        if (!processClashesHashSet.Contains(uic.guid))
                        {
                            processClashesHashSet.Add(uic.guid);
                        }

                        if (uic.IsChecked == true)
                        {
                            if (!processTestsMap.ContainsKey(uic.m.clash.test_guid))
                            {
                                processTestsMap.Add(uic.m.clash.test_guid, uic.m.clash.Test);
                            }
                            // NUM means the clash status is not one of the five mapped ones, and
                            // such clashes are only logged.
                            var nstatus = statusN2NEnum(uic.m.clash.navisworks_status);
                            if (nstatus == vim.SyncClashesOptions.StatusNEnum.NUM)
                            {
                                // Ignore (status from navisworks == NUM)
                                var log = new LogSync();
                                log.LogIgnoreStausWrite("SyncIgnoreStatus0", uic.m);
                            }
                            else
                            {
                                bool needClashSync = false;
                                bool needSnapshotSync = false;
                                // Unlinked clash: only the clash side is translated. An issue-side
                                // result of Ignore means no marker would be created, so the clash
                                // is logged and not requested.
                                if (uic.loadedGUID == Guid.Empty)
                                {
                                    var evvirelStatus = vim.SyncClashesOptions.StatusREnum.Ignore;
                                    translateStatus(false, true, ref evvirelStatus, ref nstatus);
                                    if (evvirelStatus != vim.SyncClashesOptions.StatusREnum.Ignore)
                                    {
                                        needSnapshotSync = true;
                                        needClashSync = true;
                                    }
                                    else
                                    {
                                        var log = new LogSync();
                                        log.nStatusPrev = nstatus;
                                        log.LogNewIgnoreWrite("SyncNewIgnore0", uic.m);
                                    }
                                }
                                else
                                {
                                    // Linked clash: a request is needed when clash data differ,
                                    // when the mapping would move either status, when a non-blank
                                    // clash assignee differs from the marker's, when comments
                                    // differ, or when the screenshot rule wants a new image.
                                    var loaded = vim.Marker.api.GetLoaded(uic.loadedGUID);
                                    if (loaded != null)
                                    {
                                        needClashSync = !vim.Marker.Clash.IsEquals(uic.m.clash, loaded.clash, true);
                                        var log = new LogSync();
                                        if (!needClashSync)
                                        {
                                            var nStatusChanged = loaded.clash.navisworks_status != uic.m.clash.navisworks_status;
                                            var rStatusChanged = loaded.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);

                                            var rsOld = statusR2REnum(loaded.Status);
                                            // When previous options exist and neither side
                                            // actually changed, a side counts as changed if the
                                            // mapping result for this pair differs between the old
                                            // and current options. Example: marker OPEN and clash
                                            // ACTIVE, with old N2R giving OPEN and new giving
                                            // IN_PROGRESS, so the clash side counts as changed.
                                            if (prevSyncClashesOptions != null && !nStatusChanged && !rStatusChanged)
                                            {
                                                nStatusChanged = prevSyncClashesOptions.GetN2R(rsOld, nstatus) != syncClashesOptions.GetN2R(rsOld, nstatus);
                                                rStatusChanged = prevSyncClashesOptions.GetR2N(rsOld, nstatus) != syncClashesOptions.GetR2N(rsOld, nstatus);
                                            }
                                            var newNStatus = nstatus;
                                            var newRStatus = rsOld;
                                            translateStatus(rStatusChanged, nStatusChanged, ref newRStatus, ref newNStatus);
                                            // && binds tighter than ||: either side must move to a
                                            // real status that differs from its current one.
                                            if (newRStatus != vim.SyncClashesOptions.StatusREnum.Ignore && newRStatus != rsOld ||
                                                newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM && newNStatus != nstatus)
                                            {
                                                needClashSync = true;
                                            }
                                            else
                                            {
                                                log.nStatusChanged = nStatusChanged;
                                                log.nStatusPrev = nstatus;
                                                log.nStatusNew = newNStatus;

                                                log.rStatusChanged = rStatusChanged;
                                                log.rStatusPrev = rsOld;
                                                log.rStatusNew = newRStatus;
                                            }
                                        }

                                        if (!needClashSync)
                                        {
                                            // All four assignee log fields start as the marker's
                                            // assignee, because only equality is tested here.
                                            log.nAssPrev = log.nAssNew = log.rAssPrev = log.rAssNew = loaded.Assigned;
                                            var assigneeNavis = uic.m.clash.assigned;
                                            // A blank clash-side assignee never forces a sync.
                                            if (!string.IsNullOrWhiteSpace(assigneeNavis))
                                            {
                                                if (!string.Equals(loaded.Assigned, assigneeNavis))
                                                {
                                                    needClashSync = true;
                                                }
                                            }
                                        }

                                        if (!needClashSync)
                                        {
                                            // Only whether either list is non-null matters at this
                                            // stage. The comments themselves are merged after the
                                            // reply arrives.
                                            commentsMerge(((vim.SMarker)uic.m.data).comments, loaded.Comments, out var addN, out var addR);
                                            if (addN != null || addR != null)
                                            {
                                                needClashSync = true;
                                            }
                                        }

                                        // Whether a clash sync is already needed is passed on,
                                        // because the default screenshot rule refreshes images
                                        // only for changed clashes.
                                        needSnapshotSync = isUpdateSnapshot(loaded, needClashSync);
                                        if (!needClashSync && needSnapshotSync)
                                        {
                                            // Update only screenshot
                                            needClashSync = true;
                                        }

                                        if (!needClashSync)
                                        {
                                            log.LogWrite("SyncIgnore0", loaded);
                                        }
                                    }
                                }

                                // A clash GUID is requested once, even if several rows carry it.
                                if (needClashSync && !_clashesMap.ContainsKey(uic.m.clash.guid))
                                {
                                    // Each request holds only the clash GUID, plus an empty
                                    // snapshot object when a screenshot is wanted.
                                    requestSmarkers.Add(new vim.SMarker()
                                    {
                                        clash = new vim.SMarker.Clash()
                                        {
                                            guid = uic.m.clash.guid
                                        },
                                        snapshot = (needSnapshotSync ? new vim.SMarker.Snapshot() : null)
                                    });
                                    _clashesMap.Add(uic.m.clash.guid, uic);
                                }
                            }
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        // Checked or mixed tests are added to the processed set even if none of
                        // their clashes is requested, so their missing markers can still be
                        // closed.
                        if (uic.IsChecked != false && !processTestsMap.ContainsKey(uic.guid))
                        {
                            processTestsMap.Add(uic.guid, uic.Name);
                        }
                    }
                }

                Statistic.AddStat(Statistic.ActionType.clash_import);

                // Reports success once. tclashes_WindowClosed is detached first and the field is
                // cleared before the call, so a later close does not report failure as well.
                Action answer = () =>
                {
                    if (tclashes_answer != null)
                    {
                        // firest WindowClosed need unsubscribe
                        OnWindowClosed -= tclashes_WindowClosed;
                        var a = tclashes_answer;
                        tclashes_answer = null;
                        a(true);
                    }
                };

                // Nothing to request: the UI is set busy and the success answer fires immediately.
                if (requestSmarkers.Count == 0)
                {
                    tclashes_get_begin_end(true);
                    answer();
                    return;
                }

                foreach (var _item in processTestsMap)
                {
                    amazon.lib.Log.Write($"SyncFirst Test: '{_item.Value}' guid: {_item.Key}");
                }

                var importXML = tclashes_import_xml.IsChecked == true;
                var boxHeightIsLev = tclashes_box_height_as_level.IsChecked == true;
                // The slider value is truncated to an int, so 250.7 is sent as 250.
                var boxScale = (int)tclashes_box_slider.Value;
                tclashes_get_begin_end(true);

                // The callback runs later and first checks that this window is still the
                // application's clashes window.
                App.ShareGUI.OpClashesGet(tclashes_appCad, requestSmarkers, importXML, boxHeightIsLev, boxScale, (res, testTolerance, smarkers) =>
                {
                    if (App.THIS.clashesWindow != this) { return; }

                    if (res)
                    {
                        if (smarkers.Count > 0)
                        {
                            // The reply goes through tclashes_make to obtain Marker objects. Only
                            // clash rows are used, each matched to its requested row by clash
                            // GUID.
                            var new_uiclashes = tclashes_make(smarkers);
                            if (new_uiclashes.Count > 0)
                            {
                                // markerUpdates collects clash-side changes to send back.
                                // updateTestMap collects tests to run again, which is used only
                                // when test_repeat is on.
                                var markerUpdates = new List<vim.SMarker>();
                                var updateTestMap = new Dictionary<string, vim.ClashTest>();

                                foreach (var new_uiclash in new_uiclashes)
                                {
                                    if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                                    {
                                        if (_clashesMap.TryGetValue(new_uiclash.m.clash.guid, out var uic))
                                        {
                                            _clashesMap.Remove(new_uiclash.m.clash.guid);

                                            // The requested row takes the full marker from the
                                            // reply, snapshot links included.
                                            uic.m = new_uiclash.m;

                                            var nstatus = statusN2NEnum(uic.m.clash.navisworks_status);
                                            if (nstatus == vim.SyncClashesOptions.StatusNEnum.NUM)
                                            {
                                                // Ignore (status from navisworks == NUM)
                                                var log = new LogSync();
                                                log.LogIgnoreStausWrite("SyncIgnoreStatus", uic.m);
                                                continue;
                                            }
                                            // Keeps the clash status from before translateStatus,
                                            // for the log line.
                                            var nstatusor = nstatus;
                                            if (uic.loadedGUID == Guid.Empty)
                                            {
                                                // Case the shot has not found in the project
                                                var log = new LogSync();
                                                var evvirelStatus = vim.SyncClashesOptions.StatusREnum.Ignore;
                                                translateStatus(false, true, ref evvirelStatus, ref nstatus);
                                                if (evvirelStatus == vim.SyncClashesOptions.StatusREnum.Ignore)
                                                {
                                                    log.nStatusPrev = nstatus;
                                                    log.LogNewIgnoreWrite("SyncNewIgnore", uic.m);
                                                    continue;
                                                }

                                                // The assignee log records the clash value before
                                                // the presets run. applyStampAssignee then fills
                                                // assignee, priority, deadline, visibility, watchers
                                                // and tags.
                                                log.nAssPrev = uic.m.clash.assigned;
                                                applyStampAssignee(uic.m);
                                                log.rAssPrev = log.rAssNew = uic.m.Assigned;

                                                // The marker is created Open and moved to the mapped
                                                // status afterwards with its own Change call.
                                                uic.m.StatusExtend = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Open, true);

                                                // When the presets resolve an assignee different
                                                // from the clash's, it is written back to the clash
                                                // side together with the current clash status.
                                                if (!string.Equals(uic.m.clash.assigned, uic.m.Assigned))
                                                {
                                                    uic.m.clash.assigned = uic.m.Assigned;
                                                    var smUpdate = new vim.SMarker()
                                                    {
                                                        clash = new vim.SMarker.Clash()
                                                        {
                                                            guid = uic.m.clash.guid,
                                                            assigned = uic.m.clash.assigned,
                                                            navisworks_status = (int)uic.m.clash.navisworks_status
                                                        }
                                                    };
                                                    markerUpdates.Add(smUpdate);
                                                }
                                                log.nAssNew = uic.m.clash.assigned;

                                                // Reads and deletes the screenshot files. On any
                                                // problem the snapshot is removed, which sends the
                                                // marker down the plain Add path.
                                                tclashes_prepareSnapshot(uic.m, out var data_small, out var data_original);

                                                if (uic.m.snapshot != null)
                                                {
                                                    // Creates the marker together with its screenshot
                                                    // markup.
                                                    addMarker(uic.m, data_small, data_original);
                                                    log.updateScreenshot = true;
                                                }
                                                else
                                                {
                                                    vim.Marker.api.Add(uic.m, vim.SMarkerOperation.Src.ClashImport);
                                                }

                                                var data = uic.m.data as vim.SMarker;
                                                // Non-blank clash comments become text comments by
                                                // the signed-in user, flagged as clash-sync and
                                                // added in one call.
                                                if (data.comments != null && data.comments.Count > 0)
                                                {
                                                    var comments = new List<vim.Marker.Comment>(data.comments.Count);
                                                    foreach (var c in data.comments)
                                                    {
                                                        if (!string.IsNullOrWhiteSpace(c.text))
                                                        {
                                                            c.reporter = vim.UserInfo.CurrentUserEMail;
                                                            vim.Marker.Comment comment = new vim.Marker.TextComment(c.reporter, c.text);
                                                            var ct = comment.create();
                                                            ct.author = ct.reporter;
                                                            comment.from(ct);
                                                            comment.SetIsClashSync();
                                                            comments.Add(comment);
                                                        }
                                                    }
                                                    if (comments.Count > 0)
                                                    {
                                                        vim.Marker.api.AddComments(uic.m, comments, vim.SMarkerOperation.Src.ClashImport, true);
                                                    }
                                                }

                                                // Applies the mapped issue status with a separate
                                                // Change only when it differs from Open.
                                                var rNewAddedSync = statusREnum2R(evvirelStatus);
                                                if (uic.m.Status != rNewAddedSync)
                                                {
                                                    uic.m.StatusExtend = new vim.Marker.StatusExt(rNewAddedSync, true);
                                                    vim.Marker.api.Change(uic.m, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                }

                                                log.nStatusPrev = log.nStatusNew = nstatusor;
                                                log.rStatusPrev = log.rStatusNew = evvirelStatus;

                                                log.LogNewWrite("SyncNew", uic.m);
                                            }
                                            else
                                            {
                                                // Case the shot has found in the project
                                                var loaded = vim.Marker.api.GetLoaded(uic.loadedGUID);
                                                if (loaded != null)
                                                {
                                                    var log = new LogSync();
                                                    // Linked clash: title, status, assignee, comments
                                                    // and snapshot are compared. The loaded marker is
                                                    // changed in place, and clash-side changes are
                                                    // queued in markerUpdates.
                                                    bool clashNeedSync = !vim.Marker.Clash.IsEquals(uic.m.clash, loaded.clash, true);
                                                    bool needSync = clashNeedSync;
                                                    // A different title from the clash side replaces the
                                                    // marker's title and forces a sync.
                                                    if (!string.Equals(loaded.Title, uic.m.Title))
                                                    {
                                                        log.oldName = loaded.Title;
                                                        log.newName = uic.m.Title;
                                                        loaded.Title = uic.m.Title;
                                                        needSync = true;
                                                    }

                                                    log.nAssPrev = uic.m.clash.assigned;
                                                    log.rAssPrev = loaded.Assigned;

                                                    // Analize Asignee
                                                    bool isEvvirelAssigneeChanged = false;
                                                    // Only for clash records of version 2 or later is
                                                    // the incoming assignee compared with the one stored
                                                    // on the marker's clash.
                                                    if ((int)loaded.clash.version >= 2)
                                                    {
                                                        isEvvirelAssigneeChanged = !string.Equals(uic.m.clash.assigned, loaded.clash.assigned);
                                                    }
                                                    var isNavisAssigneeChanged = loaded.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Assigned);
                                                    log.rAssChanged = isNavisAssigneeChanged;
                                                    log.rAssNew = loaded.Assigned;
                                                    log.nAssChanged = isEvvirelAssigneeChanged;
                                                    log.nAssNew = loaded.Assigned;
                                                    // When false, the marker's assignee is sent to the
                                                    // clash side below, so the marker value wins.
                                                    bool isAssigneeEqual = string.Equals(uic.m.clash.assigned, loaded.Assigned);

                                                    // Analyze Status
                                                    var isNavisStatusChanged = loaded.clash.navisworks_status != uic.m.clash.navisworks_status;
                                                    // Any change to the clash status forces a marker
                                                    // update, because the stored clash data must follow.
                                                    if (isNavisStatusChanged)
                                                    {
                                                        needSync = true;
                                                    }
                                                    var isEvvirelStatusChanged = loaded.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);

                                                    var rsOld = statusR2REnum(loaded.Status);
                                                    // Same rule as in the first pass: a mapping that
                                                    // differs between old and current options counts as
                                                    // a change.
                                                    if (prevSyncClashesOptions != null && !isNavisStatusChanged && !isEvvirelStatusChanged)
                                                    {
                                                        isNavisStatusChanged = prevSyncClashesOptions.GetN2R(rsOld, nstatus) != syncClashesOptions.GetN2R(rsOld, nstatus);
                                                        isEvvirelStatusChanged = prevSyncClashesOptions.GetR2N(rsOld, nstatus) != syncClashesOptions.GetR2N(rsOld, nstatus);
                                                    }
                                                    var newNStatus = nstatus;
                                                    var newRStatus = rsOld;
                                                    translateStatus(isEvvirelStatusChanged, isNavisStatusChanged, ref newRStatus, ref newNStatus);
                                                    // Ignore or an unchanged result leaves the marker
                                                    // status as it is.
                                                    if (newRStatus != vim.SyncClashesOptions.StatusREnum.Ignore && newRStatus != rsOld)
                                                    {
                                                        loaded.StatusExtend = new vim.Marker.StatusExt(statusREnum2R(newRStatus), true);
                                                        needSync = true;
                                                    }
                                                    // NUM or an unchanged result leaves the clash status
                                                    // as it is. Otherwise the new value is stored on the
                                                    // clash and sent back below.
                                                    if (newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM && newNStatus != nstatus)
                                                    {
                                                        uic.m.clash.navisworks_status = statusNEnum2N(newNStatus);
                                                        needSync = true;
                                                    }

                                                    log.nStatusChanged = isNavisStatusChanged;
                                                    log.nStatusPrev = nstatus;
                                                    log.nStatusNew = newNStatus;

                                                    log.rStatusChanged = isEvvirelStatusChanged;
                                                    log.rStatusPrev = rsOld;
                                                    log.rStatusNew = newRStatus;

                                                    commentsMerge(((vim.SMarker)uic.m.data).comments, loaded.Comments, out var addN, out var addR);

                                                    // Comments found only on the clash side are added to
                                                    // the marker, attributed to the signed-in user, and
                                                    // blank ones are skipped.
                                                    if (addR != null)
                                                    {
                                                        var comments = new List<vim.Marker.Comment>(addR.Count);
                                                        foreach (var c in addR)
                                                        {
                                                            if (!string.IsNullOrWhiteSpace(c.text))
                                                            {
                                                                c.author = vim.UserInfo.CurrentUserEMail;
                                                                c.reporter = vim.UserInfo.CurrentUserEMail;
                                                                vim.Marker.Comment comment = new vim.Marker.TextComment(c.text);
                                                                comment.from(c);
                                                                comment.SetIsClashSync();
                                                                comments.Add(comment);
                                                            }
                                                        }
                                                        if (comments.Count > 0)
                                                        {
                                                            vim.Marker.api.AddComments(loaded, comments, vim.SMarkerOperation.Src.ClashImport, true);
                                                        }
                                                    }

                                                    vim.SMarker smUpdate = null;

                                                    // Anything the clash side must learn—a different
                                                    // assignee, a new clash status or comments found
                                                    // only on the marker—queues one update carrying the
                                                    // marker's assignee, the clash status and those
                                                    // comments.
                                                    if (!isAssigneeEqual || newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM && newNStatus != nstatus || addN != null)
                                                    {
                                                        uic.m.clash.assigned = loaded.Assigned;

                                                        smUpdate = new vim.SMarker()
                                                        {
                                                            clash = new vim.SMarker.Clash()
                                                            {
                                                                guid = uic.m.clash.guid,
                                                                assigned = uic.m.clash.assigned,
                                                                navisworks_status = (int)uic.m.clash.navisworks_status
                                                            }
                                                        };
                                                        smUpdate.comments = addN;
                                                        markerUpdates.Add(smUpdate);

                                                        if (newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM && newNStatus != nstatus)
                                                        {
                                                            // Queues a rerun of the test only when the old clash
                                                            // status is REVIEWED or APPROVED and it moves to
                                                            // anything but the other of the two. For example
                                                            // REVIEWED→ACTIVE queues it and REVIEWED→APPROVED
                                                            // does not.
                                                            if ((nstatus == vim.SyncClashesOptions.StatusNEnum.REVIEWED && newNStatus != vim.SyncClashesOptions.StatusNEnum.APPROVED) ||
                                                                (nstatus == vim.SyncClashesOptions.StatusNEnum.APPROVED && newNStatus != vim.SyncClashesOptions.StatusNEnum.REVIEWED))
                                                            {
                                                                if (!updateTestMap.ContainsKey(uic.m.clash.test_guid))
                                                                {
                                                                    var ctp = new vim.ClashTest()
                                                                    {
                                                                        guid = uic.m.clash.test_guid,
                                                                        name = uic.m.clash.Name
                                                                    };

                                                                    updateTestMap.Add(ctp.guid, ctp);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // When a new image is wanted, the marker takes the
                                                    // clash data, selections, camera and section cuts,
                                                    // and gets the image both as a snapshot change and
                                                    // as a markup comment. Without a usable image it is
                                                    // only changed. Otherwise a needed sync only updates
                                                    // the clash data, and any leftover image files are
                                                    // deleted.
                                                    bool doSnapshotSync = false;
                                                    if (isUpdateSnapshot(loaded, clashNeedSync))
                                                    {
                                                        loaded.clash = uic.m.clash;
                                                        loaded.Selections = uic.m.Selections;
                                                        loaded.Set((vim.Marker.Bind3d)null, uic.m.Camera, uic.m.Sectioncuts, (vim.Marker.Sheet)null, false, (vim.Marker.Prop)null);
                                                        tclashes_prepareSnapshot(uic.m, out var data_small, out var data_original);
                                                        if (uic.m.snapshot != null)
                                                        {
                                                            log.updateScreenshot = true;
                                                            vim.Marker.api.ChangeSnapshot(loaded, uic.m.snapshot.Data_original, uic.m.snapshot.Data_small, uic.m.snapshot.sub_markups_type, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                            addMarkup(loaded, data_small, data_original);
                                                        }
                                                        else
                                                        {
                                                            vim.Marker.api.Change(loaded, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                        }
                                                    }
                                                    else if (needSync)
                                                    {
                                                        loaded.clash = uic.m.clash;
                                                        vim.Marker.api.Change(loaded, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                        tclashes_deleteSnapshotFiles(uic.m);
                                                    }
                                                    else
                                                    {
                                                        // Nothing changed. doSnapshotSync here only picks
                                                        // the SyncIgnore log label.
                                                        doSnapshotSync = true;
                                                        tclashes_deleteSnapshotFiles(uic.m);
                                                    }

                                                    log.LogWrite(doSnapshotSync ? "SyncIgnore" : "SyncFirst", loaded);
                                                }
                                            }

                                            // The raw record is dropped once this row is handled.
                                            uic.m.data = null;
                                        }
                                    }
                                }

                                // Sets to Closed each marker that is not closed, whose clash GUID
                                // is absent from the list and whose test was processed. Tests
                                // match by GUID, and also by name when tests are matched by GUID
                                // or name.
                                if (!syncClashesOptions.not_close_missing)
                                {
                                    List<vim.Marker> all_markers;
                                    vim.Marker.api.GetAllLoaded(out all_markers);

                                    var updateTestsByName = new HashSet<string>();
                                    // Index 1 is GUID-or-name matching, so processed test names
                                    // also select markers.
                                    if (tclashes_matching_tests.SelectedIndex == 1)
                                    {
                                        foreach (var kvp in processTestsMap)
                                        {
                                            if (!updateTestsByName.Contains(kvp.Value))
                                            {
                                                updateTestsByName.Add(kvp.Value);
                                            }
                                        }
                                    }

                                    foreach (var m in all_markers)
                                    {
                                        if (m.clash != null)
                                        {
                                            if (m.Status != vim.Marker.StatusEnum.Closed)
                                            {
                                                if (!processClashesHashSet.Contains(m.clash.guid))
                                                {
                                                    if (processTestsMap.ContainsKey(m.clash.test_guid) || updateTestsByName.Contains(m.clash.Test))
                                                    {
                                                        var log = new LogSync();
                                                        log.rStatusPrev = statusR2REnum(m.Status);
                                                        m.StatusExtend = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Closed, true);
                                                        log.rStatusNew = statusR2REnum(m.Status);
                                                        vim.Marker.api.Change(m, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                        log.LogCloseWrite("SyncClose", m);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Only runs when something must be written back. The rerun list is
                                // sent only when test_repeat is on and contains entries.
                                if (markerUpdates.Count > 0)
                                {
                                    var updateTests = new List<vim.ClashTest>();
                                    if (syncClashesOptions.test_repeat)
                                    {
                                        if (updateTestMap.Count > 0)
                                        {
                                            foreach (var kvp in updateTestMap)
                                            {
                                                updateTests.Add(kvp.Value);
                                                var testT = kvp.Value;
                                                amazon.lib.Log.Write($"SyncSecond Test: '{testT.name}' guid: {testT.guid}");
                                            }
                                        }
                                    }

                                    // The client applies the updates, reruns the listed tests and
                                    // returns the resulting clashes.
                                    App.ShareGUI.OpClashesUpdate(tclashes_appCad, markerUpdates, updateTests, (_res, updatedTests, updatedSmarkers) =>
                                    {
                                        if (App.THIS.clashesWindow != this) { return; }

                                        if (_res && updatedSmarkers != null && updatedSmarkers.Count > 0)
                                        {
                                            var all_markersMap = new Dictionary<string, vim.Marker>();
                                            List<vim.Marker> all_markers;
                                            vim.Marker.api.GetAllLoaded(out all_markers);
                                            foreach (var m in all_markers)
                                            {
                                                // Clears data on every loaded marker, which also
                                                // drops the row links that tclashes_merge set up.
                                                // The first marker for each clash GUID is kept.
                                                m.data = null;
                                                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid) && !all_markersMap.ContainsKey(m.clash.guid))
                                                {
                                                    all_markersMap.Add(m.clash.guid, m);
                                                }
                                            }

                                            // With reruns, a returned clash whose status changed
                                            // is translated from the clash side only and stored on
                                            // the marker. Unchanged ones are only logged.
                                            if (updateTests.Count > 0)
                                            {
                                                foreach (var um in updatedSmarkers)
                                                {
                                                    if (all_markersMap.TryGetValue(um.clash.guid, out var cm))
                                                    {
                                                        var log = new LogSync();

                                                        log.nAssPrev = log.nAssNew = um.clash.assigned;
                                                        log.rAssPrev = log.rAssNew = cm.Assigned;
                                                        if ((int)cm.clash.navisworks_status != um.clash.navisworks_status)
                                                        {
                                                            var newNStatus = statusN2NEnum((vim.Marker.Clash.NavisworksClashStatus)um.clash.navisworks_status);
                                                            if (newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM)
                                                            {
                                                                var newNStatus0 = newNStatus;
                                                                var rsOld0 = statusR2REnum(cm.Status);
                                                                var rsOld = rsOld0;
                                                                translateStatus(false, true, ref rsOld, ref newNStatus0);
                                                                // Ignore or an unchanged result leaves the marker
                                                                // status as it is.
                                                                if (rsOld != vim.SyncClashesOptions.StatusREnum.Ignore && rsOld != rsOld0)
                                                                {
                                                                    cm.StatusExtend = new vim.Marker.StatusExt(statusREnum2R(rsOld), true);
                                                                }

                                                                cm.clash = new vim.Marker.Clash(um.clash);
                                                                vim.Marker.api.Change(cm, vim.SMarkerOperation.Src.ClashImport, true, false);

                                                                log.nStatusChanged = true;
                                                                log.nStatusPrev = statusN2NEnum(cm.clash.navisworks_status);
                                                                log.nStatusNew = newNStatus;

                                                                log.rStatusPrev = rsOld0;
                                                                log.rStatusNew = rsOld;

                                                                log.LogWrite("SyncSecond1", cm);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            log.nStatusPrev = statusN2NEnum(cm.clash.navisworks_status);
                                                            log.nStatusNew = statusN2NEnum((vim.Marker.Clash.NavisworksClashStatus)um.clash.navisworks_status);
                                                            log.rStatusPrev = log.rStatusNew = statusR2REnum(cm.Status);
                                                            log.LogWrite("SyncSecond2", cm);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Without reruns, returned clash data replaces the
                                                // marker's clash only when it differs.
                                                foreach (var um in updatedSmarkers)
                                                {
                                                    if (all_markersMap.TryGetValue(um.clash.guid, out var cm))
                                                    {
                                                        var smClash = new vim.Marker.Clash(um.clash);
                                                        if (!vim.Marker.Clash.IsEquals(cm.clash, smClash, true))
                                                        {
                                                            cm.clash = smClash;
                                                            vim.Marker.api.Change(cm, vim.SMarkerOperation.Src.ClashImport, true, false);
                                                        }

                                                        var log = new LogSync();

                                                        log.nAssPrev = smClash.assigned;
                                                        log.rAssPrev = cm.Assigned;

                                                        log.nStatusPrev = statusN2NEnum(smClash.navisworks_status);
                                                        log.rStatusPrev = statusR2REnum(cm.Status);

                                                        log.LogUpdateWrite("SyncUpdate", cm);
                                                    }
                                                }
                                            }
                                        }

                                        // Success is reported before the UI is re-enabled.
                                        answer();
                                        amazon.lib.Log.Write($"");
                                        tclashes_get_begin_end(false);
                                    });
                                    // The inner callback finishes the work, so the outer one stops
                                    // here.
                                    return;
                                }
                                else
                                {
                                    answer();
                                }
                            }
                        }
                    }
                    // Reached when the request failed, the reply was empty, or there was nothing
                    // to write back. A failure does not call answer.
                    amazon.lib.Log.Write($"");
                    tclashes_get_begin_end(false);
                });
            }
        }

        /// <summary>
        /// Call once after construction. It stores the client, project, options, previous options,
        /// presets and answer callback, and hooks the close callback. It then clears the list, sets
        /// the option controls with their handlers suppressed, clamps the box scale into 100–400,
        /// and starts the first preview.
        /// </summary>
        public void Init(DorviLin.AppCadMirrorClient appCad, ralveto.Project project, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesOptions prevSyncClashesOptions, vim.SyncClashesPresets syncClashesPresets, Action<bool> answer)
        {
            tclashes_answer = answer;
            tclashes_appCad = appCad;
            this.project = project;
            this.syncClashesOptions = syncClashesOptions;
            this.prevSyncClashesOptions = prevSyncClashesOptions;
            this.syncClashesPresets = syncClashesPresets;

            OnWindowClosed += tclashes_WindowClosed;

            tclashes_reset();

            tclashes_matching_ignore = true;
            // The matching combo boxes are set while their handlers are suppressed, so this does
            // not clear the list.
            tclashes_matching.SelectedIndex = syncClashesOptions.AndvacedSearchClashGroups ? 0 : 1;
            tclashes_matching_tests.SelectedIndex = syncClashesOptions.MatchTestsByGUIDorName == true ? 1 : 0;
			this.syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;
            tclashes_matching_ignore = false;

            tclashes_update_preview_ignore = true;
            tclashes_update_preview.SelectedIndex = syncClashesOptions?.UpdateClashPreview ?? 0;
            tclashes_update_preview_ignore = false;

            tclashes_box_height_as_level_ignore = true;
            tclashes_box_height_as_level.IsChecked = true;
            tclashes_box_height_as_level.IsChecked = syncClashesOptions.ClashBoxHeightAsLevel;
            tclashes_box_height_as_level_ignore = false;

            // Slider changes from here on are written to the options. If setting the value below
            // changes it, the clamped scale is written back and shown in the size label.
            Tclashes_box_slider_ignore = false;
            {
                var curIsOk = false;
                if (syncClashesOptions != null)
                {
                    int sc = syncClashesOptions.ClashBoxScale;
                    // Clamp example: 50 becomes 100, 500 becomes 400, and 250 stays 250.
                    if (sc < 100)
                    {
                        sc = 100;
                    }
                    if (sc > 400)
                    {
                        sc = 400;
                    }
                    tclashes_box_slider.Value = (double)sc;
                    curIsOk = true;
                }
                if (!curIsOk)
                {
                    tclashes_box_slider.Value = 400;
                }
            }

            // The first preview fetch. Its result is merged with the currently loaded markers.
            tclashes_Refresh_Click(null, null);

            {
                sing0.updateProperties();
            }
        }

        /// <summary>
        /// A normal close. OnClosed then calls tclashes_WindowClosed, which answers false if no
        /// answer was given yet.
        /// </summary>
        private void tclashes_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private Action<bool> tclashes_answer;
        private bool tclashes_box_height_as_level_ignore;
        private bool Tclashes_box_slider_ignore;

        /// <summary>
        /// Answers false once, unless the export answer already fired and cleared the callback.
        /// </summary>
        private void tclashes_WindowClosed()
        {
            if (tclashes_answer != null)
            {
                // firest WindowClosed need unsubscribe
                OnWindowClosed -= tclashes_WindowClosed;
                var a = tclashes_answer;
                tclashes_answer = null;
                a(false);
            }
        }
        /// <summary>
        /// Stores the group matching mode and clears the rows before refreshing. tclashes_merge
        /// then has no earlier rows to carry links and check states from.
        /// </summary>
        private void tclashes_matching_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }

            syncClashesOptions.AndvacedSearchClashGroups = tclashes_matching.SelectedIndex == 0;

            uiclashes.Clear();

            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// Also updates the preset key mode, keeping KeyAsGuid the inverse of matching by GUID or
        /// name.
        /// </summary>
        private void tclashes_matching_tests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }

            syncClashesOptions.MatchTestsByGUIDorName = tclashes_matching_tests.SelectedIndex == 1;

			this.syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;

            uiclashes.Clear();

            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// The preview combo index is stored as is. isUpdateSnapshot reads the combo directly.
        /// </summary>
        private void tclashes_update_preview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_update_preview_ignore)
            {
                return;
            }

            syncClashesOptions.UpdateClashPreview = tclashes_update_preview.SelectedIndex;

            uiclashes.Clear();

            tclashes_Refresh_Click(null, null);
        }

        private void tclashes_box_height_as_level_Checked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            syncClashesOptions.ClashBoxHeightAsLevel = true;
        }

        private void tclashes_box_height_as_level_Unchecked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            syncClashesOptions.ClashBoxHeightAsLevel = false;
        }

        private void Tclashes_box_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Tclashes_box_slider_ignore)
            {
                return;
            }

            // The scale is truncated to an int, for example 250.7 becomes 250.
            int v = (int)e.NewValue;
            string s = $"{v}";
            tclashs_box_size.Content = s;

            syncClashesOptions.ClashBoxScale = v;
        }

        #region SyncClashesHelper
        /// <summary>
        /// Requests a preview from the client. On success it rebuilds the property lists and rows
        /// and merges the new rows with the current rows and the loaded markers, so links and check
        /// states carry over. The contents are replaced while the list is detached and reattached
        /// with the visibility filter. On failure the current rows stay.
        /// </summary>
        private void tclashes_Refresh_Click(object sender, RoutedEventArgs e)
        {
            Statistic.AddStat(Statistic.ActionType.clash_sync);

            tclashes_get_begin_end(true);

            App.ShareGUI.OpClashesGetPreview(tclashes_appCad, (res, testTolerance, smarkers) =>
            {
                if (App.THIS.clashesWindow != this) { return; }

                if (res)
                {
                    // Property counts restart before tclashes_make fills them from the new
                    // clashes.
                    tclashes_reset_props();
                    if (smarkers.Count > 0)
                    {
                        var new_uiclashes = tclashes_make(smarkers);
                        if (new_uiclashes.Count > 0)
                        {
                            // Runs before uiclashes is cleared, because the merge reads the old
                            // rows.
                            tclashes_merge(testTolerance, new_uiclashes);
                        }

                        // The list is detached while uiclashes is cleared and refilled, then
                        // reattached after the filters are recomputed.
                        lstUIClashes.ItemsSource = null;
                        uiclashes.Clear();
                        foreach (var nuic in new_uiclashes)
                        {
                            uiclashes.Add(nuic);
                        }
                    }
                    else
                    {
                        uiclashes.Clear();
                    }
                    tclashes_end_Refresh();
                    lstUIClashes.ItemsSource = uiclashes;
                    CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource).Filter = tclashes_VisibilityFilter;
                }
                tclashes_get_begin_end(false);
            });
        }

        /// <summary>
        /// Puts the list and filter panel into the busy state while a client call runs, and takes
        /// them out again when begin is false.
        /// </summary>
        private void tclashes_get_begin_end(bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowDisable(tclashess_page_filter_clashes_dis, begin);
        }

        /// <summary>
        /// Loads the small and original screenshot files into byte arrays and the marker's streams,
        /// deleting each file after reading. A read error, an empty file, an original above 64 ×
        /// 1024 × 1024 = 67,108,864 bytes, or a missing path removes the snapshot. Otherwise the
        /// file links are reset to an empty struct.
        /// </summary>
        private void tclashes_prepareSnapshot(vim.Marker m, out byte[] data_small, out byte[] data_original)
        {
            data_small = null;
            data_original = null;

            bool anyProblem = false;

            if (m.snapshot != null)
            {
                var link = m.snapshot.Links.Small;
                if (!string.IsNullOrEmpty(link))
                {
                    try
                    {
                        var a = System.IO.File.ReadAllBytes(link);
                        data_small = a;
                        m.snapshot.Data_small = new MemoryStream(a);
                        System.IO.File.Delete(link);
                        if (a.Length == 0)
                        {
                            amazon.lib.Log.Write($"tclashes_prepareSnapshot small: {link} Lenght == 0");
                            anyProblem = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        amazon.lib.Log.Write($"tclashes_prepareSnapshot small: {link} Exception: {ex.ToString()}");
                        anyProblem = true;
                    }
                }
                else
                {
                    amazon.lib.Log.Write($"tclashes_prepareSnapshot small: path == null");
                }

                link = m.snapshot.Links.Original;
                if (!string.IsNullOrEmpty(link))
                {
                    try
                    {
                        var a = System.IO.File.ReadAllBytes(link);
                        data_original = a;
                        m.snapshot.Data_original = new MemoryStream(a);
                        System.IO.File.Delete(link);
                        if (a.Length == 0)
                        {
                            amazon.lib.Log.Write($"tclashes_prepareSnapshot origin: {link} Lenght == 0");
                            anyProblem = true;
                        }

                        int maxSize = 64 * 1024 * 1024;
                        if (a.Length > maxSize)
                        {
                            amazon.lib.Log.Write($"tclashes_prepareSnapshot origin: {link} Lenght {a.Length} > {maxSize}");
                            anyProblem = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        amazon.lib.Log.Write($"tclashes_prepareSnapshot origin: {link} Exception: {ex.ToString()}");
                        anyProblem = true;
                    }
                }
                else
                {
                    amazon.lib.Log.Write($"tclashes_prepareSnapshot origin: path == null");
                }

                // A missing path leaves its array null, so it also removes the snapshot, even
                // though no problem flag was set.
                if (anyProblem || data_small == null || data_original == null)
                {
                    m.setSnapshot(null, DateTime.MinValue);
                }
                else
                {
                    m.snapshot.Links = new vim.Marker.Snapshot.LinksStruct();
                }
            }
        }

        /// <summary>
        /// Deletes both image files, ignoring errors, and removes the snapshot from the marker.
        /// </summary>
        private void tclashes_deleteSnapshotFiles(vim.Marker m)
        {
            if (m.snapshot != null)
            {
                var link = m.snapshot.Links.Small;
                if (!string.IsNullOrEmpty(link))
                {
                    try
                    {
                        System.IO.File.Delete(link);
                    }
                    catch
                    {
                    }
                }

                link = m.snapshot.Links.Original;
                if (!string.IsNullOrEmpty(link))
                {
                    try
                    {
                        System.IO.File.Delete(link);
                    }
                    catch
                    {
                    }
                }

                m.setSnapshot(null, DateTime.MinValue);
            }
        }
        #endregion

        #region SyncClashesMapping

        /// <summary>
        /// Maps the five clash statuses to mapping-table values. Any other value gives NUM, which
        /// callers treat as "skip".
        /// </summary>
        private vim.SyncClashesOptions.StatusNEnum statusN2NEnum(vim.Marker.Clash.NavisworksClashStatus navis)
        {
            var navisEnum = vim.SyncClashesOptions.StatusNEnum.NUM;
            switch (navis)
            {
                case vim.Marker.Clash.NavisworksClashStatus.NEW:
                    navisEnum = vim.SyncClashesOptions.StatusNEnum.NEW;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.ACTIVE:
                    navisEnum = vim.SyncClashesOptions.StatusNEnum.ACTIVE;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.REVIEWED:
                    navisEnum = vim.SyncClashesOptions.StatusNEnum.REVIEWED;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.APPROVED:
                    navisEnum = vim.SyncClashesOptions.StatusNEnum.APPROVED;
                    break;
                case vim.Marker.Clash.NavisworksClashStatus.RESOLVED:
                    navisEnum = vim.SyncClashesOptions.StatusNEnum.RESOLVED;
                    break;
            }

            return navisEnum;
        }

        /// <summary>
        /// NUM and any unlisted value fall back to NEW.
        /// </summary>
        private vim.Marker.Clash.NavisworksClashStatus statusNEnum2N(vim.SyncClashesOptions.StatusNEnum nenum)
        {
            var navis = vim.Marker.Clash.NavisworksClashStatus.NEW;
            switch (nenum)
            {
                case vim.SyncClashesOptions.StatusNEnum.NEW:
                    navis = vim.Marker.Clash.NavisworksClashStatus.NEW;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.ACTIVE:
                    navis = vim.Marker.Clash.NavisworksClashStatus.ACTIVE;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.APPROVED:
                    navis = vim.Marker.Clash.NavisworksClashStatus.APPROVED;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.REVIEWED:
                    navis = vim.Marker.Clash.NavisworksClashStatus.REVIEWED;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.RESOLVED:
                    navis = vim.Marker.Clash.NavisworksClashStatus.RESOLVED;
                    break;
            }

            return navis;
        }

        /// <summary>
        /// Issue statuses other than the four listed map to Ignore.
        /// </summary>
        private vim.SyncClashesOptions.StatusREnum statusR2REnum(vim.Marker.StatusEnum evvirel)
        {
            var evvirelEnum = vim.SyncClashesOptions.StatusREnum.Ignore;

            switch (evvirel)
            {
                case vim.Marker.StatusEnum.Open:
                    evvirelEnum = vim.SyncClashesOptions.StatusREnum.OPEN;
                    break;
                case vim.Marker.StatusEnum.InProgress:
                    evvirelEnum = vim.SyncClashesOptions.StatusREnum.IN_PROGRESS;
                    break;
                case vim.Marker.StatusEnum.Solved:
                    evvirelEnum = vim.SyncClashesOptions.StatusREnum.Solved;
                    break;
                case vim.Marker.StatusEnum.Closed:
                    evvirelEnum = vim.SyncClashesOptions.StatusREnum.CLOSED;
                    break;
            }

            return evvirelEnum;
        }

        /// <summary>
        /// Ignore, NUM and any unlisted value fall back to Open.
        /// </summary>
        private vim.Marker.StatusEnum statusREnum2R(vim.SyncClashesOptions.StatusREnum statusR)
        {
            var evvirelEnum = vim.Marker.StatusEnum.Open;

            switch (statusR)
            {
                case vim.SyncClashesOptions.StatusREnum.OPEN:
                    evvirelEnum = vim.Marker.StatusEnum.Open;
                    break;
                case vim.SyncClashesOptions.StatusREnum.IN_PROGRESS:
                    evvirelEnum = vim.Marker.StatusEnum.InProgress;
                    break;
                case vim.SyncClashesOptions.StatusREnum.Solved:
                    evvirelEnum = vim.Marker.StatusEnum.Solved;
                    break;
                case vim.SyncClashesOptions.StatusREnum.CLOSED:
                    evvirelEnum = vim.Marker.StatusEnum.Closed;
                    break;
            }

            return evvirelEnum;
        }

        /// <summary>
        /// Applies the mapping tables to an issue/clash status pair depending on which side
        /// changed. If neither changed, nothing happens. If only the issue side changed, the clash
        /// status becomes GetR2N; if only the clash side, the issue status becomes GetN2R. If both
        /// changed, a clash status of REVIEWED, APPROVED or RESOLVED wins. Otherwise an R2N
        /// proposal of REVIEWED or APPROVED is applied through a second GetR2N, and failing that
        /// the clash side wins.
        /// </summary>
        private void translateStatus(bool isEvvirelChanged, bool isNavisChanged, ref vim.SyncClashesOptions.StatusREnum evvirelStatus, ref vim.SyncClashesOptions.StatusNEnum navisStatus)
        {
            if (!isEvvirelChanged && !isNavisChanged)
            {
                return;
            }

            if (isEvvirelChanged)
            {
                if (!isNavisChanged)
                {
                    navisStatus = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                    return;
                }

                if (navisStatus == vim.SyncClashesOptions.StatusNEnum.REVIEWED ||
                    navisStatus == vim.SyncClashesOptions.StatusNEnum.APPROVED ||
                    navisStatus == vim.SyncClashesOptions.StatusNEnum.RESOLVED)
                {
                    evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                    return;
                }

                var proposedNavis = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                if (proposedNavis == vim.SyncClashesOptions.StatusNEnum.REVIEWED ||
                    proposedNavis == vim.SyncClashesOptions.StatusNEnum.APPROVED)
                {
                    navisStatus = syncClashesOptions.GetR2N(evvirelStatus, proposedNavis);
                    return;
                }

                evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                return;
            }

            // Only the clash side changed. For a new clash the issue status starts as Ignore, so
            // the result is GetN2R(Ignore, clash status).
            evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
        }

        #endregion

        #region Comments
        /// <summary>
        /// Compares text comments by exact text. addR gets clash-side comments whose text is
        /// missing on the marker, and addN gets marker text comments missing on the clash side,
        /// converted with create(). Both stay null when nothing is missing. Example: clash [a, b]
        /// and marker [b, c] give addR [a] and addN [c].
        /// </summary>
        private void commentsMerge(List<vim.SMarker.Comment> cN, List<vim.Marker.Comment> cR, out List<vim.SMarker.Comment> addN, out List<vim.SMarker.Comment> addR)
        {
            addN = null;
            addR = null;

            // Collect already added Comments
            var cDictN = new Dictionary<string, vim.SMarker.Comment>();
            var cDictR = new Dictionary<string, vim.Marker.TextComment>();
            if (cN != null)
            {
                foreach (var c in cN)
                {
                    if (!cDictN.ContainsKey(c.text))
                    {
                        cDictN.Add(c.text, c);
                    }
                }
            }
            if (cR != null)
            {
                foreach (var c in cR)
                {
                    if (c is vim.Marker.TextComment tc)
                    {
                        if (!cDictR.ContainsKey(tc.Text))
                        {
                            cDictR.Add(tc.Text, tc);
                        }
                    }
                }
            }

            // Missing in Evvirel
            if (cN != null)
            {
                // The loop runs over the full list rather than the dictionary, so a text repeated
                // on one side is added once per occurrence.
                foreach (var c in cN)
                {
                    if (!cDictR.ContainsKey(c.text))
                    {
                        if (addR == null)
                        {
                            addR = new List<vim.SMarker.Comment>();
                        }
                        addR.Add(c);
                    }
                }
            }
            // Missing in Navisworks
            if (cR != null)
            {
                foreach (var c in cR)
                {
                    // Comments on the marker that are not text comments are never sent to the
                    // clash side.
                    var text = c as vim.Marker.TextComment;
                    if (text != null)
                    {
                        if (!cDictN.ContainsKey(text.Text))
                        {
                            if (addN == null)
                            {
                                addN = new List<vim.SMarker.Comment>();
                            }
                            addN.Add(text.create());
                        }
                    }
                }
            }
        }

        #endregion

        #region SnapshotUpdate
        /// <summary>
        /// Screenshot rule from the preview combo. Index 0, and any unknown index, gives a new
        /// image only when the clash needs sync and the marker allows adding a markup. Index 1
        /// gives one whenever the marker allows it, 2 always, and 3 never.
        /// </summary>
        private bool isUpdateSnapshot(vim.Marker loaded, bool sync)
        {
            switch (tclashes_update_preview.SelectedIndex)
            {
                default:
                case 0:
                    if (sync)
                    {
                        return loaded.IsTryAddMarkupForUpdateClashes();
                    }
                    break;
                case 1:
                    return loaded.IsTryAddMarkupForUpdateClashes();
                case 2:
                    return true;
                case 3:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Deadline from a preset's offset, at 12:00 local time and converted to UTC. Units 0, or
        /// unknown units, add days to today; 1 adds weeks to this week's Monday; 2 adds months to
        /// the first of this month. The base date is today's UTC date. On a Sunday, 1 − 0 moves one
        /// day forward, so weeks count from the following Monday.
        /// </summary>
        private DateTime getPresetDeadline(vim.MarkerPreset mpreset)
        {
            // Deadline
            var dateOffset = mpreset.DeadlineOffset;
            var cur = DateTime.UtcNow;
            var hour = 12;
            var minute = 0;
            var second = 0;
            switch (dateOffset.units)
            {
                default:
                case 0:
                    // Day
                    cur = new DateTime(cur.Year, cur.Month, cur.Day, hour, minute, second, DateTimeKind.Local);
                    cur = cur.AddDays((int)dateOffset.value).ToUniversalTime();
                    break;
                case 1:
                    {
                        // Week
                        var c = cur.AddDays(1 - (int)cur.DayOfWeek);
                        c = new DateTime(c.Year, c.Month, c.Day, hour, minute, second, DateTimeKind.Local);
                        cur = c.AddDays(7 * (int)dateOffset.value).ToUniversalTime();
                    }
                    break;
                case 2:
                    {
                        // Month
                        var c = 1;
                        var c0 = new DateTime(cur.Year, cur.Month, c, hour, minute, second, DateTimeKind.Local);
                        cur = c0.AddMonths((int)dateOffset.value).ToUniversalTime();
                    }
                    break;
            }

            return cur;
        }


        /// <summary>
        /// Fills a new marker from its test's preset or the all-tests preset. An assignee preset
        /// sets the assignee if the marker has none and the email is on the team. A stamp preset
        /// copies assignee, priority, deadline and visibility from the stamp, or else its parent
        /// folder, and builds watchers and tags from both. An empty assignee finally becomes the
        /// signed-in user, who is also made a watcher.
        /// </summary>
        private void applyStampAssignee(vim.Marker m)
        {
            bool isEmptyAssignee = string.IsNullOrEmpty(m.Assigned);

            var p = syncClashesPresets.GetPreset(m.clash.test_guid, m.clash.Test);
            if (p == null)
            {
                p = syncClashesPresets.GetPreset(null, null);
            }

            if (p != null)
            {
                if (!string.IsNullOrEmpty(p.assign))
                {
                    if (isEmptyAssignee)
                    {
                        if (markersTeamUser(p.assign) != null)
                        {
                            m.Assigned = p.assign;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(p.preset_guid))
                {
                    if (Guid.TryParse(p.preset_guid, out var presetGuid))
                    {
                        var presetClash = vim.Marker.api.Presets.GetLoaded(presetGuid);
                        if (presetClash != null)
                        {
                            var presetParent = vim.Marker.api.Presets.GetLoaded(presetClash.ParentGUID);

                            // The assignee from the stamp or its parent is taken only when the
                            // marker had none and the email resolves to a team member.
                            if (isEmptyAssignee)
                            {
                                if (presetClash.IsExist(vim.Marker.Field.Assigned))
                                {
                                    if (markersTeamUser(presetClash.Assigned) != null)
                                    {
                                        m.Assigned = presetClash.Assigned;
                                    }
                                }
                                else if (presetParent?.IsExist(vim.Marker.Field.Assigned) == true)
                                {
                                    if (markersTeamUser(presetParent.Assigned) != null)
                                    {
                                        m.Assigned = presetParent.Assigned;
                                    }
                                }
                            }

                            // Priority
                            if (presetClash.IsExist(vim.Marker.Field.Priority))
                            {
                                m.Priority = presetClash.Priority;
                            }
                            else if (presetParent?.IsExist(vim.Marker.Field.Priority) == true)
                            {
                                m.Priority = presetParent.Priority;
                            }

                            // Deadline
                            if (presetClash.IsExist(vim.Marker.Field.Deadline) && presetClash.DeadlineOffset != null)
                            {
                                m.Deadline = getPresetDeadline(presetClash);
                            }
                            else if (presetParent?.IsExist(vim.Marker.Field.Deadline) == true)
                            {
                                if (presetParent?.DeadlineOffset != null)
                                {
                                    m.Deadline = getPresetDeadline(presetParent);
                                }
                            }

                            // Visibility
                            if (presetClash.IsExist(vim.Marker.Field.Visibility))
                            {
                                m.Visibility = presetClash.Visibility;
                            }
                            else if (presetParent?.IsExist(vim.Marker.Field.Visibility) == true)
                            {
                                m.Visibility = presetParent.Visibility;
                            }

                            // Watchers and tags are the deduplicated union of stamp values then
                            // parent values. For the single-valued fields above, the stamp hides
                            // the parent.
                            var tagsTotal = new List<string>();
                            var tagsDuplicateCheck = new HashSet<string>();

                            // Watchers
                            if (presetClash.IsExist(vim.Marker.Field.Watchers) && presetClash.Watchers != null)
                            {
                                foreach (var w in presetClash.Watchers)
                                {
                                    if (!tagsDuplicateCheck.Contains(w))
                                    {
                                        // Watchers are kept only if they resolve to a team member.
                                        if (markersTeamUser(w) != null)
                                        {
                                            tagsTotal.Add(w);
                                            tagsDuplicateCheck.Add(w);
                                        }
                                    }
                                }
                            }
                            if (presetParent?.IsExist(vim.Marker.Field.Watchers) == true)
                            {
                                if (presetParent?.Watchers != null)
                                {
                                    foreach (var w in presetParent.Watchers)
                                    {
                                        if (!tagsDuplicateCheck.Contains(w))
                                        {
                                            if (markersTeamUser(w) != null)
                                            {
                                                tagsTotal.Add(w);
                                                tagsDuplicateCheck.Add(w);
                                            }
                                        }
                                    }
                                }
                            }
                            // Existing watchers and tags are replaced only when the union is not
                            // empty.
                            if (tagsTotal.Count > 0)
                            {
                                m.Watchers = new List<string>(tagsTotal);
                            }

                            // Tags

                            tagsTotal.Clear();
                            tagsDuplicateCheck.Clear();

                            if (presetClash.IsExist(vim.Marker.Field.Tags) && presetClash.Tags != null)
                            {
                                foreach (var t in presetClash.Tags)
                                {
                                    if (!tagsDuplicateCheck.Contains(t))
                                    {
                                        tagsTotal.Add(t);
                                        tagsDuplicateCheck.Add(t);
                                    }
                                }
                            }
                            if (presetParent?.IsExist(vim.Marker.Field.Tags) == true)
                            {
                                if (presetParent?.Tags != null)
                                {
                                    foreach (var t in presetParent.Tags)
                                    {
                                        if (!tagsDuplicateCheck.Contains(t))
                                        {
                                            tagsTotal.Add(t);
                                            tagsDuplicateCheck.Add(t);
                                        }
                                    }
                                }
                            }
                            if (tagsTotal.Count > 0)
                            {
                                m.Tags = new List<string>(tagsTotal);
                            }
                        }
                    }
                }
            }
            // The signed-in user is the assignee of last resort and always ends up among the
            // watchers.
            if (string.IsNullOrEmpty(m.Assigned))
            {
                m.Assigned = vim.UserInfo.CurrentUserEMail;
            }
            if (m.Watchers == null)
            {
                m.Watchers = new List<string>() { m.Assigned };
            }
            else
            {
                if (!m.Watchers.Contains(m.Assigned))
                {
                    m.Watchers.Add(m.Assigned);
                }
            }
        }

        /// <summary>
        /// Builds a snapshot markup comment from the raw image bytes, flagged as clash-sync. Its
        /// length is the original image's size, or 0 when that image is missing. The snapshot
        /// filename and sub-markup type are taken from the marker when it has a snapshot.
        /// </summary>
        private vim.Marker.MarkupsComment newMarkup(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            string snap_filename = string.Empty;
            int sub_markups_type = 0;
            if (m.snapshot != null)
            {
                snap_filename = m.snapshot.Filename;
                sub_markups_type = m.snapshot.sub_markups_type;
            }

            long length = 0;
            System.IO.MemoryStream original = null;
            System.IO.MemoryStream small = null;
            if (data_original != null)
            {
                length = data_original.Length;
                original = new System.IO.MemoryStream(data_original);
            }
            if (data_small != null)
            {
                small = new System.IO.MemoryStream(data_small);
            }

            var mime = vim.Marker.BaseAttachmentComment.Mime[1];
            var markup_comment = new vim.Marker.MarkupsComment(vim.UserInfo.CurrentUserEMail, new List<vim.Marker.Markup>(), mime, length, "snapshot",
                original, small, snap_filename, sub_markups_type);
            markup_comment.SetIsClashSync();

            return markup_comment;
        }

        /// <summary>
        /// Creates the marker and its screenshot markup in one Add call.
        /// </summary>
        private void addMarker(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            var markup_comment = newMarkup(m, data_small, data_original);

            vim.Marker.api.Add(m, markup_comment, vim.SMarkerOperation.Src.ClashImport);
        }

        /// <summary>
        /// Adds the screenshot markup as a comment to an existing marker.
        /// </summary>
        private void addMarkup(vim.Marker m, byte[] data_small, byte[] data_original)
        {
            var comments = new List<vim.Marker.Comment>(1);
            comments.Add(newMarkup(m, data_small, data_original));

            vim.Marker.api.AddComments(m, comments, vim.SMarkerOperation.Src.ClashImport, true);
        }

        /// <summary>
        /// Decides whether a linked clash needs syncing: its clash data differ, the status mapping
        /// (with the previous-options rule) would move either side, or the screenshot rule, applied
        /// as if no clash sync were needed, wants an image.
        /// </summary>
        private void new_uiclash_has_to_sync(UIClash new_uiclash, vim.Marker pair)
        {
            new_uiclash.IsRequiredSync = !vim.Marker.Clash.IsEquals(new_uiclash.m.clash, pair.clash, true);
            if (!new_uiclash.IsRequiredSync)
            {
                var new_clash = new_uiclash.m.clash;
                var nstatus = statusN2NEnum(new_clash.navisworks_status);
                if (nstatus != vim.SyncClashesOptions.StatusNEnum.NUM)
                {
                    var nStatusChanged = pair.clash.navisworks_status != new_clash.navisworks_status;
                    var rStatusChanged = pair.IsFieldChangedAfterSyncClashes(vim.Marker.Field.Status);

                    var rsOld = statusR2REnum(pair.Status);
                    if (prevSyncClashesOptions != null && !nStatusChanged && !rStatusChanged)
                    {
                        nStatusChanged = prevSyncClashesOptions.GetN2R(rsOld, nstatus) != syncClashesOptions.GetN2R(rsOld, nstatus);
                        rStatusChanged = prevSyncClashesOptions.GetR2N(rsOld, nstatus) != syncClashesOptions.GetR2N(rsOld, nstatus);
                    }
                    var newNStatus = nstatus;
                    var newRStatus = rsOld;
                    translateStatus(rStatusChanged, nStatusChanged, ref newRStatus, ref newNStatus);
                    if (newRStatus != vim.SyncClashesOptions.StatusREnum.Ignore && newRStatus != rsOld ||
                        newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM && newNStatus != nstatus)
                    {
                        new_uiclash.IsRequiredSync = true;
                    }
                }
            }

            if (!new_uiclash.IsRequiredSync)
            {
                new_uiclash.IsRequiredSync = isUpdateSnapshot(pair, false);
            }
        }

        /// <summary>
        /// Links a row to a marker in both directions: the row stores the marker GUID and the
        /// marker's data holds the row. A non-null data marks the marker as taken for later
        /// matching passes.
        /// </summary>
        private void new_uiclash_linked(UIClash new_uiclash, vim.Marker pair)
        {
            new_uiclash.loadedGUID = pair.GUID;
            pair.data = new_uiclash;

            new_uiclash_has_to_sync(new_uiclash, pair);
        }

        /// <summary>
        /// One new test and the GUIDs of the old tests whose markers may match its clashes.
        /// </summary>
        class MatchTests
        {
            public vim.ClashTest new_test;
            public HashSet<string> old = new HashSet<string>();
        }

        /// <summary>
        /// Links new rows to loaded markers and carries UI state over. Stage 1: rows whose clash
        /// GUID was in the old list inherit link and check, and tests inherit expand and check.
        /// Stage 2: rows link to an untaken marker with the same clash GUID. Stage 3, in group
        /// matching mode: remaining clashes are scored against untaken markers of matching tests.
        /// Stage 4: unlinked clashes that would map to Ignore, or have no mapped status, are
        /// disabled.
        /// </summary>
        private void tclashes_merge(List<vim.ClashTest> tests, List<UIClash> new_uiclashes)
        {
            var all_markersMap = new Dictionary<string, vim.Marker>();
            List<vim.Marker> all_markers;
            vim.Marker.api.GetAllLoaded(out all_markers);
            {
                foreach (var m in all_markers)
                {
                    // Clears data on every loaded marker, so during this merge a non-null data
                    // means "already linked".
                    m.data = null;
                    if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid) && !all_markersMap.ContainsKey(m.clash.guid))
                    {
                        all_markersMap.Add(m.clash.guid, m);
                    }
                }

                var lDict = new Dictionary<string, UIClash>();
                var tDict = new Dictionary<string, UIClash>();
                foreach (var uic in uiclashes)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        if (!lDict.ContainsKey(uic.m.clash.guid))
                        {
                            lDict.Add(uic.m.clash.guid, uic);
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        if (!tDict.ContainsKey(uic.guid))
                        {
                            tDict.Add(uic.guid, uic);
                        }
                    }
                }

                int allMarkersCount = all_markers.Count;

                int newCount = new_uiclashes.Count;

                for (var i = 1; i < newCount; i++)
                {
                    var new_uiclash = new_uiclashes[i];
                    if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        var new_clash = new_uiclash.m.clash;

                        if (lDict.TryGetValue(new_clash.guid, out var old_uiclash))
                        {
                            new_uiclash.loadedGUID = old_uiclash.loadedGUID;
                            new_uiclash.IsChecked = old_uiclash.IsChecked;

                            if (new_uiclash.loadedGUID != Guid.Empty)
                            {
                                var pair = vim.Marker.api.GetLoaded(new_uiclash.loadedGUID);
                                if (pair != null)
                                {
                                    pair.data = new_uiclash;

                                    // IsRequiredSync
                                    new_uiclash.IsRequiredSync = !string.Equals(new_uiclash.m.Assigned, pair.Assigned);
                                    if (!new_uiclash.IsRequiredSync)
                                    {
                                        new_uiclash_has_to_sync(new_uiclash, pair);
                                    }
                                }
                            }
                        }
                    }
                    else if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        UIClash old_uiclash = null;
                        if (tDict.TryGetValue(new_uiclash.guid, out old_uiclash))
                        {
                            new_uiclash.IsExpanded = old_uiclash.IsExpanded;
                            new_uiclash.IsChecked = old_uiclash.IsChecked;
                        }
                    }
                }

                for (var i = 1; i < newCount; i++)
                {
                    var new_uiclash = new_uiclashes[i];
                    if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        var new_clash = new_uiclash.m.clash;

                        // Look to all
                        if (all_markersMap.TryGetValue(new_clash.guid, out var allMatch))
                        {
                            if (allMatch.data == null)
                            {
                                new_uiclash_linked(new_uiclash, allMatch);
                            }
                        }
                    }
                }

                if (tclashes_matching.SelectedIndex == 0)
                {
                    // old_names maps each old test GUID to a MatchTests holding that GUID.
                    // new_names maps a test name to every old test GUID seen under that name. Only
                    // untaken markers with sub-clash items count.
                    var old_names = new Dictionary<string, MatchTests>();
                    var new_names = new Dictionary<string, MatchTests>();
                    for (var i = 0; i < allMarkersCount; i++)
                    {
                        var all_marker = all_markers[i];

                        if (all_marker.clash != null && all_marker.data == null && all_marker.clash.Items.Count > 0)
                        {
                            if (!old_names.ContainsKey(all_marker.clash.test_guid))
                            {
                                var to = new MatchTests();
                                to.old.Add(all_marker.clash.test_guid);
                                old_names.Add(all_marker.clash.test_guid, to);
                            }

                            if (new_names.TryGetValue(all_marker.clash.Test, out var tn))
                            {
                                if (!tn.old.Contains(all_marker.clash.test_guid))
                                {
                                    tn.old.Add(all_marker.clash.test_guid);
                                }
                            }
                            else
                            {
                                var tnNew = new MatchTests();
                                tnNew.old.Add(all_marker.clash.test_guid);
                                new_names.Add(all_marker.clash.Test, tnNew);
                            }
                        }
                    }

                    var pairedList = new List<MatchTests>(tests.Count);
                    var matchByName = tclashes_matching_tests.SelectedIndex == 1;
                    // A new test pairs with the old test of the same GUID first. Failing that, and
                    // only when matching by name, it pairs with every old test sharing its name.
                    foreach (var t in tests)
                    {
                        if (old_names.TryGetValue(t.guid, out var pp))
                        {
                            pp.new_test = t;
                            pairedList.Add(pp);
                        }
                        else
                        {
                            if (matchByName && new_names.TryGetValue(t.name, out var pn))
                            {
                                pn.new_test = t;
                                pairedList.Add(pn);
                            }
                        }
                    }

                    // Each matched test is scored in turn on the UI thread. Linking reads UI
                    // controls, and tests can share candidate issues through new_uiclash_linked.
                    Task[] tasks = new Task[pairedList.Count];
                    for (int p = 0; p < pairedList.Count; ++p)
                    {
                        tasks[p] = new Task((oTT) =>
                        {
                            var tt = oTT as MatchTests;

                            int oldCount = 0;
                            int rejectedCount = 0;

                            // newList holds indices of this test's unlinked clashes with items.
                            // oldList holds indices of untaken markers with items from the paired
                            // old tests.
                            var newList = new List<int>();
                            var oldList = new List<int>();

                            for (var i = 1; i < newCount; i++)
                            {
                                var new_uiclash = new_uiclashes[i];
                                if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                                {
                                    var new_clash = new_uiclash.m.clash;

                                    if (string.Equals(new_clash.test_guid, tt.new_test.guid))
                                    {
                                        if (new_uiclash.loadedGUID == Guid.Empty)
                                        {
                                            if (new_clash.Items.Count > 0)
                                            {
                                                newList.Add(i);
                                            }
                                        }
                                    }
                                }
                            }

                            for (var i = 0; i < allMarkersCount; i++)
                            {
                                var all_marker = all_markers[i];

                                if (all_marker.clash != null && all_marker.data == null && tt.old.Contains(all_marker.clash.test_guid))
                                {
                                    if (all_marker.clash.Items.Count > 0)
                                    {
                                        oldList.Add(i);
                                    }
                                }
                            }

                            if (newList.Count > 0 && oldList.Count > 0)
                            {
                                // The shorter list becomes the matrix rows, so GetMaxIndexes finds
                                // at most one partner for each of them. swapped records the
                                // transposition so indices can be mapped back.
                                List<int> firstList = newList;
                                List<int> secondList = oldList;
                                var swapped = false;
                                if (firstList.Count > secondList.Count)
                                {
                                    var tem = secondList;
                                    secondList = firstList;
                                    firstList = tem;
                                    swapped = true;
                                }

                                // paired marks old markers where more than half the sub-clashes
                                // share item GUIDs with a new clash. The rest of that new clash's
                                // row is skipped, and later clashes leave the marker's cell at 0.
                                var paired = new bool[oldList.Count];
                                var correspondanceMatrix = new float[firstList.Count, secondList.Count];
                                for (var rowIndex = 0; rowIndex < newList.Count; ++rowIndex)
                                {
                                    var new_clash_firstGroup = new_uiclashes[newList[rowIndex]].m;
                                    var new_clash_firstGroup_clash = new_clash_firstGroup.clash;

                                    for (var columnIndex = 0; columnIndex < oldList.Count; columnIndex++)
                                    {
                                        if (!paired[columnIndex])
                                        {
                                            var moreThenHalfClahesAreTheSame = false;
                                            var all_clash_secondGroup = all_markers[oldList[columnIndex]];
                                            var corespondValue = GetGroupsRelationValue(new_clash_firstGroup, all_clash_secondGroup, out moreThenHalfClahesAreTheSame);

                                            if (!swapped)
                                            {
                                                correspondanceMatrix[rowIndex, columnIndex] = corespondValue;
                                            }
                                            else
                                            {
                                                correspondanceMatrix[columnIndex, rowIndex] = corespondValue;
                                            }

                                            if (moreThenHalfClahesAreTheSame)
                                            {
                                                paired[columnIndex] = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                amazon.lib.Log.Write("correspondence matrix for test " + tt.new_test.name + " " + firstList.Count.ToString() + "x" + secondList.Count.ToString() + ", swapped: " + swapped.ToString());
                                // Best pairs come out in descending score, and only scores above
                                // pairThresholdValue are linked. For example, 0.25 links and 0.2
                                // is rejected.
                                foreach (var v in GetMaxIndexes(correspondanceMatrix, 0, Single.MaxValue))
                                {
                                    var correspondValue = v.value;
                                    var new_uiclash = new_uiclashes[newList[!swapped ? v.aIndex : v.bIndex]];
                                    var all_marker = all_markers[oldList[!swapped ? v.bIndex : v.aIndex]];
                                    if (correspondValue > pairThresholdValue)
                                    {
                                        ++oldCount;

                                        new_uiclash_linked(new_uiclash, all_marker);
                                    }
                                    else
                                    {
                                        ++rejectedCount;
                                    }
                                }
                                amazon.lib.Log.Write("pairs for test " + tt.new_test.name + " found: " + oldCount + " rejected: " + rejectedCount);
                            }

                        }, pairedList[p]);
                        tasks[p].RunSynchronously();
                    }

                    Task.WaitAll(tasks);
                }

                // Stage 4. isValid_status also stays true for NUM, so a clash with an unmapped
                // status is disabled as well.
                for (var i = 1; i < newCount; i++)
                {
                    var new_uiclash = new_uiclashes[i];
                    if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash && new_uiclash.loadedGUID == Guid.Empty)
                    {
                        bool isValid_status = true;

                        var new_clash = new_uiclash.m.clash;
                        var newNStatus = statusN2NEnum(new_clash.navisworks_status);
                        if (newNStatus != vim.SyncClashesOptions.StatusNEnum.NUM)
                        {
                            var testTolerance_evvirelStatus = vim.SyncClashesOptions.StatusREnum.Ignore;
                            translateStatus(false, true, ref testTolerance_evvirelStatus, ref newNStatus);
                            if (testTolerance_evvirelStatus != vim.SyncClashesOptions.StatusREnum.Ignore)
                            {
                                isValid_status = false;
                            }
                        }

                        if (isValid_status)
                        {
                            new_uiclash.IsDisabledByStatus = true;
                            new_uiclash.IsChecked = false;
                        }
                    }
                }
            }

            // Keeps the All row's expansion across refreshes. A first load starts expanded.
            if (uiclashes.Count > 0)
            {
                new_uiclashes[0].IsExpanded = uiclashes[0].IsExpanded;
            }
            else
            {
                new_uiclashes[0].IsExpanded = true;
            }
        }

        /// <summary>
        /// Scores how alike two clash groups are by their sub-clashes. The smaller group becomes
        /// the rows, and each row stops at its first full GUID match. The best one-to-one pairs are
        /// summed and divided by min(count) + √|difference|, and 0.1 is added for equal non-empty
        /// group names. Example: 2 and 3 items with pair scores 1 and 0.8 give 1.8 / (2 + 1) = 0.6.
        /// </summary>
        private float GetGroupsRelationValue(vim.Marker aMrk/*New*/, vim.Marker bMrk/*Current*/, out bool moreThenHalfClahesAreTheSame)
        {
            int guidCorrespondance = 0;
            // to prepare "sub-clashes" (collision pairs) collections
            if (aMrk.clash.Items.Count > bMrk.clash.Items.Count)
            {
                var tem = bMrk;
                bMrk = aMrk;
                aMrk = tem;
            }
            var aClash = aMrk.clash;
            var bClash = bMrk.clash;
            var subClashes_1 = aClash.Items;
            var subClashes_2 = bClash.Items;

            var correspondingVals = new float[subClashes_1.Count, subClashes_2.Count];
            // fill the corresponding values
            for (var rowIndex = 0; rowIndex < subClashes_1.Count; rowIndex++)
            {
                for (var columnIndex = 0; columnIndex < subClashes_2.Count; columnIndex++)
                {
                    var corresponding = GetSubClashRelationValue(aMrk, rowIndex, bMrk, columnIndex);
                    correspondingVals[rowIndex, columnIndex] = corresponding;
                    if (corresponding == fullGuidCorrespondance)
                    {
                        guidCorrespondance++;
                        break;
                    }
                }
            }
            // to search the best pairs

            float sum = 0;
            foreach (var pp in GetMaxIndexes(correspondingVals, 0, fullGuidCorrespondance))
            {
                sum += pp.value;
            }

            // A zero sum skips the division, so unrelated groups score 0, plus the group-name
            // bonus if it applies.
            if (sum != 0)
            {
                sum /= Math.Min(aClash.Items.Count, bClash.Items.Count) + (float)(Math.Sqrt(Math.Abs(bClash.Items.Count-aClash.Items.Count)));
            }

            if (!string.IsNullOrEmpty(aClash.Group) && string.Equals(aClash.Group, bClash.Group))
            {
                sum += addForSameGroupNames;
            }

            int maxCoupleCounts = Math.Max(aClash.Items.Count, bClash.Items.Count);
            // Integer division: with a larger count of 3 the bar is 1, so 2 GUID matches qualify.
            moreThenHalfClahesAreTheSame = guidCorrespondance > (maxCoupleCounts / 2);
            return sum;
        }

        /// <summary>
        /// Scores one sub-clash pair. Equal non-empty item GUIDs score 1. Otherwise the two
        /// authoring-tool ids of each side are compared in either order: both equal gives 0.8, any
        /// one equal gives 0.4, none gives 0. A null first id from GetClashIds gives 0.
        /// </summary>
        private float GetSubClashRelationValue(vim.Marker aMrk/*New*/, int aIndx, vim.Marker bMrk/*Current*/, int bIndx)
        {
            var aItem = aMrk.clash.Items[aIndx];
            var bItem = bMrk.clash.Items[bIndx];

            if (!string.IsNullOrEmpty(aItem.Guid) && !string.IsNullOrEmpty(bItem.Guid) && aItem.Guid == bItem.Guid)
            {
                return fullGuidCorrespondance;
            }
            else
            {
                var aClashId0 = string.Empty;
                var aClashId1 = string.Empty;
                GetClashIds(aMrk, aIndx, out aClashId0, out aClashId1);
                var bClashId0 = string.Empty;
                var bClashId1 = string.Empty;
                GetClashIds(bMrk, bIndx, out bClashId0, out bClashId1);
                if (aClashId0 != null && bClashId0 != null)
                {
                    if (aClashId0 == bClashId0 && aClashId1 == bClashId1 || aClashId0 == bClashId1 && aClashId1 == bClashId0)
                    {
                        return correspoindanceByTwoItems;
                    }
                    else if (aClashId0 == bClashId0 || aClashId0 == bClashId1 || aClashId1 == bClashId0 || aClashId1 == bClashId1)
                    {
                        return correspoindanceByOneItem;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Clash records of version 1 or later carry the ids on each item. Older records take them
        /// from the marker's selections in pairs, item i reading selections 2i and 2i+1, so item 1
        /// reads 2 and 3. Too few selections give null ids and log a message once.
        /// </summary>
        private void GetClashIds(vim.Marker aMrk, int aIndx, out string id0, out string id1)
        {
            if ((int)aMrk.clash.version >= 1)
            {
                var aItem = aMrk.clash.Items[aIndx];

                id0 = aItem.AuthoringToolId0;
                id1 = aItem.AuthoringToolId1;
            }
            else
            {
                int j = 2 * aIndx;
                if (aMrk.Selections != null && j + 1 < aMrk.Selections.Count)
                {
                    id0 = aMrk.Selections[j].AuthoringToolId;
                    id1 = aMrk.Selections[j + 1].AuthoringToolId;
                    return;
                }
                if (!encouteredUnexpectedError)
                {
                    encouteredUnexpectedError = true;
                    amazon.lib.Log.Write("Exception GetClashIds: Selections is wrong, setting ids to null");
                }

                id0 = null;
                id1 = null;
            }
        }

        /// <summary>
        /// A chosen matrix cell: its score with row aIndex and column bIndex. GetMaxIndexes
        /// rewrites bIndex and value when the column is taken by a better pair.
        /// </summary>
        private class ValueWithIndex
        {
            public float value;
            public int aIndex;
            public int bIndex;

            public ValueWithIndex(float value, int aIndex, int bIndex)
            {
                this.value = value;
                this.aIndex = aIndex;
                this.bIndex = bIndex;
            }
        }

        /// <summary>
        /// Greedy one-to-one assignment over a score matrix, yielding pairs in descending score as
        /// a lazy iterator. Each row proposes its best free column scoring above minValue, and a
        /// row scan stops at a score reaching cutOutValue. When the top proposal's column is
        /// already taken, proposals on taken columns are recomputed or dropped. Example: rows [0.9,
        /// 0.8] and [0.85, 0.1] yield (0, 0, 0.9) and then (1, 1, 0.1).
        /// </summary>
        private IEnumerable<ValueWithIndex> GetMaxIndexes(float[,] AxB, float minValue = 0, float cutOutValue = float.MaxValue)
        {
            var rowLength = AxB.GetLength(0);
            var maxValues = new List<ValueWithIndex>(rowLength);
            var columnCount = AxB.GetLength(1);
            bool[] bHasPair = new bool[columnCount];

            Func<int, int> GetIndexOfMaxValueInRow = ((int aIndx) =>
            {
                int indexInrow = -1;
                // Starts at minValue, so only strictly greater scores count. −1 means no free
                // column is left.
                float maxValInRow = minValue;
                for (int j = columnCount, j2 = 0; j2 < j; ++j2)
                {
                    if (!bHasPair[j2])
                    {
                        var val = AxB[aIndx, j2];
                        if (val > maxValInRow)
                        {
                            maxValInRow = val;
                            indexInrow = j2;
                        }

                        if (val >= cutOutValue)
                        {
                            break;
                        }
                    }
                }

                return indexInrow;
            });

            for (int i = rowLength, i2 = 0; i2 < i; ++i2)
            {
                var indexInrow = GetIndexOfMaxValueInRow(i2);
                if (indexInrow >= 0)
                {
                    maxValues.Add(new ValueWithIndex(AxB[i2, indexInrow], i2, indexInrow));
                }
            }

            Comparison<ValueWithIndex> cmp = (x, y) =>
            {
                return x.value.CompareTo(y.value);
            };

            // Sorted ascending, so the best proposal is always taken from the end of the list.
            maxValues.Sort(cmp);

            var correspondance = 0f;
            while (maxValues.Count > 0)
            {
                var lastIndex = maxValues.Count - 1;
                var max = maxValues[lastIndex];

                if (bHasPair[max.bIndex])
                {
                    for (var i = maxValues.Count - 1; i >= 0; i--)
                    {
                        var val = maxValues[i];
                        if (bHasPair[val.bIndex])
                        {
                            val.bIndex = GetIndexOfMaxValueInRow(val.aIndex);
                            if (val.bIndex < 0)
                            {
                                maxValues.RemoveAt(i);
                            }
                            else
                            {
                                val.value = AxB[val.aIndex, val.bIndex];
                            }
                        }
                    }
                    // Re-sorting after the recomputation keeps the best valid proposal at the end.
                    maxValues.Sort(cmp);
                }
                else
                {
                    correspondance += max.value;

                    bHasPair[max.bIndex] = true;
                    maxValues.RemoveAt(lastIndex);

                    yield return max;
                }
            }
        }

        #endregion

        private void tclashes_AutoAssign_Click(object sender, RoutedEventArgs e)
        {
        }

    }
}
