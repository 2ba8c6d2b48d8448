/*
 * Keeps an editable copy of one access role's permission flags next to the role last received from
 * the server (ed), and tracks whether the two differ. Each public flag setter writes only when its
 * matching is_enable_ value allows it, then runs checkChanged, which reapplies the dependency
 * rules in updateEnable and raises OnWasChanged. updateEnable forces dependent flags on and locks
 * them, and manage_project_rights forces and locks every flag. IsChanged compares the flags and
 * the header against ed, Revert copies ed back, and ApplyChanges sends the result of get() to the
 * server and, on success, adopts the returned role through set. The constructors also run
 * updateEnable, directly or through set, so the locks are computed before any setter is used.
 */
namespace project.settings
{
    using System;
    using async;
    using amazon.lib;
    using static amazon.lib.RevisionControl;

    /// <summary>
    /// The private flag fields are the working copy that callers edit; ed is the reference they are
    /// compared against and copied back from.
    /// </summary>
    public class RightLevel : settings.IRightLevel
    {
        #region fields
        /// <summary>
        /// Working values of the permissions, one per public property; they start false and are
        /// filled from ed.permissions by Revert, from another instance by the copy constructor, or
        /// forced on by updateEnable. Each has a same-named field in ed.permissions that isChanged
        /// and Revert pair it with.
        /// </summary>
        bool _edit_3d,
            _append_3d,
            _edit_2d,
            _append_2d,
            _add_edit_viewpoints,
            _add_edit_videotracks,
            _view_public_issues,
            _create_issue,
            _comment_issue,
            _edit_issue_status,
            _close_issue,
            _edit_issue_title,
            _edit_issue_priority,
            _edit_issue_deadline,
            _edit_issue_assignee,
            _edit_issue_reporter,
            _edit_issue_watchers,
            _edit_issue_visibility,
            _tag_issue,
            _create_new_tags,
            _rename_and_remove_tags,
            _edit_issue_markup,
            _delete_issue,
            _manage_project_rights,
            _revert_project_to_older_revision,
            _edit_issue_filter_preset,
            _export_sheets_to_pdf,
            _export_project_to_exe,
            _manage_issue_preset,
            _export_to_ifc,
            _manage_favorite_property_set,
            _manage_search_set,
            _manage_object_properties,
            _assign_object_properties,
            _manage_appearance_templates,
            _allow_clash_sync,
            _clash_test_admin,
            _create_clash_test,
            _view_public_clash_test;

        /// <summary>
        /// Taken from ProjectTeamManager.Instance with an as cast; ApplyChanges reads projectRights
        /// from it to decide whether a request may be sent and which License_id to send.
        /// </summary>
        LicenseManager licenseManager;
        /// <summary>
        /// Descriptor of the role's name and id; it tracks its own pending name change, which
        /// IsChanged, Revert and HeaderModifieredName rely on.
        /// </summary>
        RightLevelDescriptor header;
        /// <summary>
        /// Role as last received from the server; it is null for instances built by the
        /// parameterless or copy constructor, in which case IsChanged is false and ApplyChanges
        /// returns Ok without a request.
        /// </summary>
        EdAccessRole ed;
        #endregion fields

        #region properties
        /// <summary>
        /// Exposes the same descriptor object that IsChanged and Revert check, so a name edited
        /// through HeaderModifieredName is seen by both.
        /// </summary>
        public IRightLevelDescriptor Header => header;
        /// <summary>
        /// Editing the name goes through the descriptor and then checkChanged, so listeners are
        /// told even though no flag changed; a name edit with no flag edit is what
        /// IsOnlyNameChanged reports.
        /// </summary>
        public string HeaderModifieredName {
            get => Header.ModifieredName;
            set {
                Header.ModifieredName = value;
                checkChanged();
            }
        }

        /// <summary>
        /// Falls back to 0 when there is no server role or it carries no stats, for example for a
        /// role made by the parameterless constructor.
        /// </summary>
        public int NumberOfAssignedUsers => ed?.stats?.members ?? 0;
        public int NumberOfAffectedProjects => ed?.stats?.projects ?? 0;
        /// <summary>
        /// True once a non-null server role has been passed to set(EdAccessRole).
        /// </summary>
        public bool IsLinkedToWeb => ed != null;

        // 3d
        public bool edit_3d {
            get => _edit_3d;
            // Every flag setter follows this pattern: a write to a locked flag is dropped without
            // raising OnWasChanged, while an allowed write always runs checkChanged, even when the
            // value does not change. Setting edit_3d to true also makes updateEnable force
            // append_3d on and lock it.
            set {
                if(is_enable_edit_3d)
                {
                    _edit_3d = value;
                    checkChanged();
                }
            }
        }
        public bool append_3d {
            get => _append_3d;
            set {
                // Ignored while edit_3d is true, because updateEnable then keeps append_3d true
                // and locked.
                if(is_enable_append_3d)
                {
                    _append_3d = value;
                    checkChanged();
                }
            }
        }
        public bool edit_2d {
            get => _edit_2d;
            set {
                if(is_enable_edit_2d)
                {
                    _edit_2d = value;
                    checkChanged();
                }
            }
        }
        public bool append_2d {
            get => _append_2d;
            set {
                // Ignored while edit_2d is true, because updateEnable then keeps append_2d true
                // and locked.
                if(is_enable_append_2d)
                {
                    _append_2d = value;
                    checkChanged();
                }
            }
        }
        public bool add_edit_viewpoints {
            get => _add_edit_viewpoints;
            set {
                // No single-flag rule in updateEnable locks this one, so it is writable unless
                // manage_project_rights is true.
                if(is_enable_add_edit_viewpoints)
                {
                    _add_edit_viewpoints = value;
                    checkChanged();
                }
            }
        }
        public bool add_edit_videotracks {
            get => _add_edit_videotracks;
            set {
                if(is_enable_add_edit_videotracks)
                {
                    _add_edit_videotracks = value;
                    checkChanged();
                }
            }
        }

        // Issue
        public bool view_public_issues {
            get => _view_public_issues;
            set {
                if(is_enable_view_public_issues)
                {
                    _view_public_issues = value;
                    checkChanged();
                }
            }
        }
        public bool create_issue {
            get => _create_issue;
            set {
                // Ignored while allow_clash_sync is true, which keeps create_issue true and
                // locked.
                if(is_enable_create_issue)
                {
                    _create_issue = value;
                    checkChanged();
                }
            }
        }
        public bool comment_issue {
            get => _comment_issue;
            set {
                if(is_enable_comment_issue)
                {
                    _comment_issue = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_status {
            get => _edit_issue_status;
            set {
                // Ignored while close_issue is true, which keeps edit_issue_status true and
                // locked.
                if(is_enable_edit_issue_status)
                {
                    _edit_issue_status = value;
                    checkChanged();
                }
            }
        }
        public bool close_issue {
            get => _close_issue;
            set {
                if(is_enable_close_issue)
                {
                    _close_issue = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_title {
            get => _edit_issue_title;
            set {
                if(is_enable_edit_issue_title)
                {
                    _edit_issue_title = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_priority {
            get => _edit_issue_priority;
            set {
                if(is_enable_edit_issue_priority)
                {
                    _edit_issue_priority = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_deadline {
            get => _edit_issue_deadline;
            set {
                if(is_enable_edit_issue_deadline)
                {
                    _edit_issue_deadline = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_assignee {
            get => _edit_issue_assignee;
            set {
                if(is_enable_edit_issue_assignee)
                {
                    _edit_issue_assignee = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_reporter {
            get => _edit_issue_reporter;
            set {
                if(is_enable_edit_issue_reporter)
                {
                    _edit_issue_reporter = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_watchers {
            get => _edit_issue_watchers;
            set {
                if(is_enable_edit_issue_watchers)
                {
                    _edit_issue_watchers = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_visibility {
            get => _edit_issue_visibility;
            set {
                if(is_enable_edit_issue_visibility)
                {
                    _edit_issue_visibility = value;
                    checkChanged();
                }
            }
        }
        public bool tag_issue {
            get => _tag_issue;
            set {
                // Ignored while create_new_tags or rename_and_remove_tags is true; either keeps
                // tag_issue true and locked.
                if(is_enable_tag_issue)
                {
                    _tag_issue = value;
                    checkChanged();
                }
            }
        }
        public bool create_new_tags {
            get => _create_new_tags;
            set {
                // Ignored while rename_and_remove_tags is true, which keeps create_new_tags true
                // and locked.
                if (is_enable_create_new_tags)
                {
                    _create_new_tags = value;
                    checkChanged();
                }
            }
        }
        public bool rename_and_remove_tags {
            get => _rename_and_remove_tags;
            set {
                if(is_enable_rename_and_remove_tags)
                {
                    _rename_and_remove_tags = value;
                    checkChanged();
                }
            }
        }
        public bool edit_issue_markup {
            get => _edit_issue_markup;
            set {
                if(is_enable_edit_issue_markup)
                {
                    _edit_issue_markup = value;
                    checkChanged();
                }
            }
        }
        public bool delete_issue {
            get => _delete_issue;
            set {
                if(is_enable_delete_issue)
                {
                    _delete_issue = value;
                    checkChanged();
                }
            }
        }

        public bool manage_project_rights {
            get => _manage_project_rights;
            set {
                // Setting this to true makes updateEnable turn every flag on and lock all of them,
                // this one included, so the setter cannot clear it afterwards; only Revert or a
                // new server role through set can bring it back to false.
                if(is_enable_manage_project_rights)
                {
                    _manage_project_rights = value;
                    checkChanged();
                }
            }
        }

        public bool revert_project_to_older_revision {
            get => _revert_project_to_older_revision;
            set {
                if(is_enable_revert_project_to_older_revision)
                {
                    _revert_project_to_older_revision = value;
                    checkChanged();
                }
            }
        }

        public bool edit_issue_filter_preset
        {
            get => _edit_issue_filter_preset;
            set
            {
                if (is_enable_edit_issue_filter_preset)
                {
                    _edit_issue_filter_preset = value;
                    checkChanged();
                }
            }
        }

        public bool export_sheets_to_pdf
        {
            get => _export_sheets_to_pdf;
            set
            {
                if (is_enable_export_sheets_to_pdf)
                {
                    _export_sheets_to_pdf = value;
                    checkChanged();
                }
            }
        }

        public bool export_project_to_exe
        {
            get => _export_project_to_exe;
            set
            {
                if (is_enable_export_project_to_exe)
                {
                    _export_project_to_exe = value;
                    checkChanged();
                }
            }
        }

        public bool manage_issue_preset
        {
            get => _manage_issue_preset;
            set
            {
                if (is_enable_manage_issue_preset)
                {
                    _manage_issue_preset = value;
                    checkChanged();
                }
            }
        }

        public bool export_to_ifc
        {
            get => _export_to_ifc;
            set
            {
                if (is_enable_export_to_ifc)
                {
                    _export_to_ifc = value;
                    checkChanged();
                }
            }
        }

        public bool manage_favorite_property_set
        {
            get => _manage_favorite_property_set;
            set
            {
                if (is_enable_manage_favorite_property_set)
                {
                    _manage_favorite_property_set = value;
                    checkChanged();
                }
            }
        }

        public bool manage_search_set
        {
            get => _manage_search_set;
            set
            {
                if (is_enable_manage_search_set)
                {
                    _manage_search_set = value;
                    checkChanged();
                }
            }
        }

        public bool manage_object_properties
        {
            get => _manage_object_properties;
            set
            {
                if (is_enable_manage_object_properties)
                {
                    _manage_object_properties = value;
                    checkChanged();
                }
            }
        }

        public bool assign_object_properties
        {
            get => _assign_object_properties;
            set
            {
                // Ignored while manage_object_properties is true, which keeps this flag true and
                // locked.
                if (is_enable_assign_object_properties)
                {
                    _assign_object_properties = value;
                    checkChanged();
                }
            }
        }

        public bool manage_appearance_templates
        {
            get => _manage_appearance_templates;
            set
            {
                if (is_enable_manage_appearance_templates)
                {
                    _manage_appearance_templates = value;
                    checkChanged();
                }
            }
        }

        public bool allow_clash_sync
        {
            get => _allow_clash_sync;
            set
            {
                if (is_enable_allow_clash_sync)
                {
                    _allow_clash_sync = value;
                    checkChanged();
                }
            }
        }

        public bool clash_test_admin
        {
            get => _clash_test_admin;
            set
            {
                // Setting this to true forces create_clash_test and view_public_clash_test on and
                // locks both.
                if (is_enable_clash_test_admin)
                {
                    _clash_test_admin = value;
                    checkChanged();
                }
            }
        }

        public bool create_clash_test
        {
            get => _create_clash_test;
            set
            {
                if (is_enable_create_clash_test)
                {
                    _create_clash_test = value;
                    checkChanged();
                }
            }
        }

        public bool view_public_clash_test
        {
            get => _view_public_clash_test;
            set
            {
                if (is_enable_view_public_clash_test)
                {
                    _view_public_clash_test = value;
                    checkChanged();
                }
            }
        }
        #endregion

        // Enable
        #region properties
        // 3d
        public bool is_enable_edit_3d { get; private set; }
        /// <summary>
        /// The is_enable_ values are written only by updateEnable; they are public for callers to
        /// read, and the matching setter above refuses writes while one is false. As
        /// auto-properties they start false until updateEnable first runs.
        /// </summary>
        public bool is_enable_append_3d { get; private set; }
        public bool is_enable_edit_2d { get; private set; }
        public bool is_enable_append_2d { get; private set; }
        public bool is_enable_add_edit_viewpoints { get; private set; }
        public bool is_enable_add_edit_videotracks { get; private set; }

        // issue
        public bool is_enable_view_public_issues { get; private set; }
        public bool is_enable_create_issue { get; private set; }
        public bool is_enable_comment_issue { get; private set; }
        public bool is_enable_edit_issue_status { get; private set; }
        public bool is_enable_close_issue { get; private set; }
        public bool is_enable_edit_issue_title { get; private set; }
        public bool is_enable_edit_issue_priority { get; private set; }
        public bool is_enable_edit_issue_deadline { get; private set; }
        public bool is_enable_edit_issue_assignee { get; private set; }
        public bool is_enable_edit_issue_reporter { get; private set; }
        public bool is_enable_edit_issue_watchers { get; private set; }
        public bool is_enable_edit_issue_visibility { get; private set; }
        public bool is_enable_tag_issue { get; private set; }
        public bool is_enable_create_new_tags { get; private set; }
        public bool is_enable_rename_and_remove_tags { get; private set; }
        public bool is_enable_edit_issue_markup { get; private set; }
        public bool is_enable_delete_issue { get; private set; }
        public bool is_enable_manage_project_rights { get; private set; }
        public bool is_enable_revert_project_to_older_revision { get; private set; }
        public bool is_enable_edit_issue_filter_preset { get; private set; }
        public bool is_enable_export_sheets_to_pdf { get; private set; }
        public bool is_enable_export_project_to_exe { get; private set; }
        public bool is_enable_manage_issue_preset { get; private set; }
        public bool is_enable_export_to_ifc { get; private set; }
        public bool is_enable_manage_favorite_property_set { get; private set; }
        public bool is_enable_manage_search_set { get; private set; }
        public bool is_enable_manage_object_properties { get; private set; }
        public bool is_enable_assign_object_properties { get; private set; }
        public bool is_enable_manage_appearance_templates { get; private set; }
        public bool is_enable_allow_clash_sync { get; private set; }
        public bool is_enable_clash_test_admin { get; private set; }
        public bool is_enable_create_clash_test { get; private set; }
        public bool is_enable_view_public_clash_test { get; private set; }
        #endregion properties

        #region working with enable changes
        /// <summary>
        /// Recomputes which flags may be edited and forces the implied flags on. It starts by
        /// unlocking everything, so a lock lasts only as long as the flag that causes it: with
        /// edit_3d true, append_3d is set and locked, and after edit_3d is set false the next call
        /// unlocks append_3d but leaves it true until it is changed. It writes the backing fields
        /// directly, so it neither passes through the setters nor raises OnWasChanged; checkChanged
        /// and Revert raise that themselves.
        /// </summary>
        void updateEnable()
        {
            #region Setup is_enable region
            is_enable_create_clash_test = is_enable_view_public_clash_test =
            is_enable_clash_test_admin = is_enable_allow_clash_sync =
            is_enable_manage_appearance_templates = is_enable_assign_object_properties =
            is_enable_manage_object_properties = is_enable_manage_search_set =
            is_enable_manage_favorite_property_set = is_enable_export_to_ifc =
            is_enable_manage_issue_preset = is_enable_export_project_to_exe =
            is_enable_export_sheets_to_pdf = is_enable_edit_issue_filter_preset =
            is_enable_revert_project_to_older_revision = is_enable_manage_project_rights =
            is_enable_delete_issue = is_enable_edit_issue_markup =
            is_enable_rename_and_remove_tags = is_enable_create_new_tags =
            is_enable_tag_issue = is_enable_edit_issue_visibility =
            is_enable_edit_issue_watchers = is_enable_edit_issue_reporter =
            is_enable_edit_issue_assignee = is_enable_edit_issue_deadline =
            is_enable_edit_issue_priority = is_enable_edit_issue_title =
            is_enable_close_issue = is_enable_edit_issue_status =
            is_enable_comment_issue = is_enable_create_issue =
            is_enable_view_public_issues = is_enable_add_edit_videotracks =
            is_enable_add_edit_viewpoints = is_enable_append_2d =
            is_enable_edit_2d = is_enable_append_3d =
            is_enable_edit_3d = true;
            #endregion

            // manage_project_rights outranks every other rule: all working flags become true and
            // all is_enable_ values false, and the method returns before the single-flag rules
            // below run.
            if (_manage_project_rights)
            {
                _edit_3d =
                _append_3d =
                _edit_2d =
                _append_2d =
                _add_edit_viewpoints =
                _add_edit_videotracks =
                _view_public_issues =
                _create_issue =
                _comment_issue =
                _edit_issue_status =
                _close_issue =
                _edit_issue_title =
                _edit_issue_priority =
                _edit_issue_deadline =
                _edit_issue_assignee =
                _edit_issue_reporter =
                _edit_issue_watchers =
                _edit_issue_visibility =
                _tag_issue =
                _create_new_tags =
                _rename_and_remove_tags =
                _edit_issue_markup =
                _delete_issue =
                _manage_project_rights =
                _revert_project_to_older_revision =
                _edit_issue_filter_preset =
                _export_sheets_to_pdf =
                _export_project_to_exe =
                _manage_issue_preset =
                _export_to_ifc =
                _manage_favorite_property_set =
                _manage_search_set =
                _manage_object_properties =
                _assign_object_properties =
                _manage_appearance_templates =
                _allow_clash_sync =
                _clash_test_admin =
                _create_clash_test =
                _view_public_clash_test =
                true;

                // and disable it
                is_enable_create_clash_test = is_enable_view_public_clash_test =
                is_enable_clash_test_admin = is_enable_allow_clash_sync =
                is_enable_manage_appearance_templates = is_enable_assign_object_properties =
                is_enable_manage_object_properties = is_enable_manage_search_set =
                is_enable_manage_favorite_property_set = is_enable_export_to_ifc =
                is_enable_manage_issue_preset = is_enable_export_project_to_exe =
                is_enable_export_sheets_to_pdf = is_enable_edit_issue_filter_preset =
                is_enable_revert_project_to_older_revision = is_enable_manage_project_rights =
                is_enable_delete_issue = is_enable_edit_issue_markup =
                is_enable_rename_and_remove_tags = is_enable_create_new_tags =
                is_enable_tag_issue = is_enable_edit_issue_visibility =
                is_enable_edit_issue_watchers = is_enable_edit_issue_reporter =
                is_enable_edit_issue_assignee = is_enable_edit_issue_deadline =
                is_enable_edit_issue_priority = is_enable_edit_issue_title =
                is_enable_close_issue = is_enable_edit_issue_status =
                is_enable_comment_issue = is_enable_create_issue =
                is_enable_view_public_issues = is_enable_add_edit_videotracks =
                is_enable_add_edit_viewpoints = is_enable_append_2d =
                is_enable_edit_2d = is_enable_append_3d =
                is_enable_edit_3d = false;

                // The rules below only set flags true and lock them, which already holds for every
                // flag at this point.
                return;
            }

            // Each rule below sets the dependent flag true and locks it whenever the driving flag
            // is true; for example, edit_3d true gives append_3d true with is_enable_append_3d
            // false.
            if(_edit_3d)
            {
                _append_3d = true;
                is_enable_append_3d = false;
            }
            if(_edit_2d)
            {
                _append_2d = true;
                is_enable_append_2d = false;
            }

            if(_close_issue)
            {
                _edit_issue_status = true;
                is_enable_edit_issue_status = false;
            }

            // The two tag rules run in this order, but rename_and_remove_tags sets both
            // create_new_tags and tag_issue itself, so the result does not depend on the order:
            // with only rename_and_remove_tags true, all three end true and the two dependents
            // locked.
            if(_create_new_tags)
            {
                _tag_issue = true;
                is_enable_tag_issue = false;
            }
            if(_rename_and_remove_tags)
            {
                _create_new_tags = _tag_issue = true;
                is_enable_create_new_tags = is_enable_tag_issue = false;
            }

            if(_manage_object_properties)
            {
                _assign_object_properties = true;
                is_enable_assign_object_properties = false;
            }

            // This rule reaches from the clash group into the issue group: allow_clash_sync forces
            // create_issue on and locks it.
            if(_allow_clash_sync)
            {
                _create_issue = true;
                is_enable_create_issue = false;
            }

            // clash_test_admin forces both create_clash_test and view_public_clash_test, so one
            // flag locks two others.
            if(_clash_test_admin)
            {
                _create_clash_test = _view_public_clash_test = true;
                is_enable_create_clash_test = is_enable_view_public_clash_test = false;
            }

        }
        #endregion working with enable changes

        #region isChanged
        /// <summary>
        /// Compares each working flag with ed.permissions and returns at the first difference. It
        /// reads ed.permissions without null checks, so callers must ensure both are non-null, as
        /// IsChanged and IsOnlyNameChanged do. Every flag field has a line here; a new flag needs
        /// one too, along with lines in updateEnable, Revert, get and the copy constructor.
        /// </summary>
        bool isChanged
        {
            get
            {
                if (_edit_3d != ed.permissions.edit_3d) return true;
                if (_append_3d != ed.permissions.append_3d) return true;
                if (_edit_2d != ed.permissions.edit_2d) return true;
                if (_append_2d != ed.permissions.append_2d) return true;
                if (_add_edit_viewpoints != ed.permissions.add_edit_viewpoints) return true;
                if (_add_edit_videotracks != ed.permissions.add_edit_videotracks) return true;
                if (_view_public_issues != ed.permissions.view_public_issues) return true;
                if (_create_issue != ed.permissions.create_issue) return true;
                if (_comment_issue != ed.permissions.comment_issue) return true;
                if (_edit_issue_status != ed.permissions.edit_issue_status) return true;
                if (_close_issue != ed.permissions.close_issue) return true;
                if (_edit_issue_title != ed.permissions.edit_issue_title) return true;
                if (_edit_issue_priority != ed.permissions.edit_issue_priority) return true;
                if (_edit_issue_deadline != ed.permissions.edit_issue_deadline) return true;
                if (_edit_issue_assignee != ed.permissions.edit_issue_assignee) return true;
                if (_edit_issue_reporter != ed.permissions.edit_issue_reporter) return true;
                if (_edit_issue_watchers != ed.permissions.edit_issue_watchers) return true;
                if (_edit_issue_visibility != ed.permissions.edit_issue_visibility) return true;
                if (_tag_issue != ed.permissions.tag_issue) return true;
                if (_create_new_tags != ed.permissions.create_new_tags) return true;
                if (_rename_and_remove_tags != ed.permissions.rename_and_remove_tags) return true;
                if (_edit_issue_markup != ed.permissions.edit_issue_markup) return true;
                if (_delete_issue != ed.permissions.delete_issue) return true;
                if (_manage_project_rights != ed.permissions.manage_project_rights) return true;
                if (_revert_project_to_older_revision != ed.permissions.revert_project_to_older_revision) return true;
                if (_edit_issue_filter_preset != ed.permissions.edit_issue_filter_preset) return true;
                if (_export_sheets_to_pdf != ed.permissions.export_sheets_to_pdf) return true;
                if (_export_project_to_exe != ed.permissions.export_project_to_exe) return true;
                if (_manage_issue_preset != ed.permissions.manage_issue_preset) return true;
                if (_export_to_ifc != ed.permissions.export_to_ifc) return true;
                if (_manage_favorite_property_set != ed.permissions.manage_favorite_property_set) return true;
                if (_manage_search_set != ed.permissions.manage_search_set) return true;
                if (_manage_object_properties != ed.permissions.manage_object_properties) return true;
                if (_assign_object_properties != ed.permissions.assign_object_properties) return true;
                if (_manage_appearance_templates != ed.permissions.manage_appearance_templates) return true;
                if (_allow_clash_sync != ed.permissions.allow_clash_sync) return true;
                if (_clash_test_admin != ed.permissions.clash_test_admin) return true;
                if (_create_clash_test != ed.permissions.create_clash_test) return true;
                if (_view_public_clash_test != ed.permissions.view_public_clash_test) return true;
                return false;
            }
        }

        /// <summary>
        /// True when the descriptor has a pending change but no flag differs from the server role;
        /// false whenever header, ed or ed.permissions is missing.
        /// </summary>
        public bool IsOnlyNameChanged => header != null && ed != null && ed.permissions != null && (header.IsChanged && !isChanged);
        /// <summary>
        /// A header change or any flag difference counts. Without a header, a server role or its
        /// permissions there is nothing to compare, so false is returned, which makes ApplyChanges
        /// and Revert do nothing.
        /// </summary>
        public bool IsChanged
        {
            get 
            { 
                if(header == null) return false;
                if (ed == null) return false;
                if (ed.permissions == null) return false;

                // Checked before the flags so a name edit alone is enough and isChanged is not
                // evaluated.
                if(header.IsChanged) return true;

                return isChanged;
            }
        }
        #endregion isChanged

        #region IChanged implementation
        /// <summary>
        /// Raised after each accepted setter write, after HeaderModifieredName is set, and at the
        /// end of Revert.
        /// </summary>
        public event Action OnWasChanged;
        void onWasChanged() => OnWasChanged?.Invoke();

        /// <summary>
        /// updateEnable runs before listeners are notified, so they read flags and locks that
        /// already include the implied changes.
        /// </summary>
        void checkChanged()
        {
            updateEnable();
            onWasChanged();
        }
        #endregion IChanged implementation

        #region IRightLevel implementation
        /// <summary>
        /// Sends the working role to the server and returns a process that completes with the
        /// server's result. No request is made when nothing changed (immediate Ok) or when the
        /// project rights object is not the current instance or has License_id 0 (immediate
        /// NoAuthorise).
        /// </summary>
        public IAsyncProcess ApplyChanges()
        {
            if (!IsChanged) return new AsyncProcessRight().setResult(ResultInfo.Ok);

            if (!licenseManager.projectRights.IsCurrentInstance || licenseManager.projectRights.License_id == 0)
                return new AsyncProcessRight().setResult(new(Result.NoAuthorise));

            // The role is built as new objects before the request, so edits made while the request
            // is pending are not part of it.
            var new_role = get();

            var process = new AsyncProcessRight();
            // The callback can run after this method has returned; it re-checks IsCurrentInstance
            // and ignores the response when the project rights object is no longer the current
            // instance.
            Request_LicenseRoleEdit(licenseManager.projectRights.License_id, new_role, (amazon.lib.ResultInfo res, amazon.lib.RevisionControl.EdAccessRole _role) =>
            {
                if (!licenseManager.projectRights.IsCurrentInstance)
                    return;

                // On success the header is updated first and then set replaces ed with the
                // returned role; set compares the working flags with it and, if they differ,
                // copies the server values over them.
                if (res.IsOk)
                {
                    // update header of role
                    header.set(_role.header);

                    set(_role);
                    vim.Marker.api.PermissionUpdate();
                }

                // The result, success or failure, is handed to the process that the caller holds.
                process.setResult(res);
            });
            return process;
        }

        /// <summary>
        /// Discards pending edits by reverting the header and copying every flag back from
        /// ed.permissions, then reapplies the dependency rules and notifies listeners.
        /// </summary>
        public void Revert()
        {
            // Also covers a missing header, ed or ed.permissions, since IsChanged is false in
            // those cases and ed.permissions is read below.
            if (!IsChanged) return;

            header.Revert();

            _edit_3d = ed.permissions.edit_3d;
            _append_3d = ed.permissions.append_3d;
            _edit_2d = ed.permissions.edit_2d;
            _append_2d = ed.permissions.append_2d;
            _add_edit_viewpoints = ed.permissions.add_edit_viewpoints;
            _add_edit_videotracks = ed.permissions.add_edit_videotracks;
            _view_public_issues = ed.permissions.view_public_issues;
            _create_issue = ed.permissions.create_issue;
            _comment_issue = ed.permissions.comment_issue;
            _edit_issue_status = ed.permissions.edit_issue_status;
            _close_issue = ed.permissions.close_issue;
            _edit_issue_title = ed.permissions.edit_issue_title;
            _edit_issue_priority = ed.permissions.edit_issue_priority;
            _edit_issue_deadline = ed.permissions.edit_issue_deadline;
            _edit_issue_assignee = ed.permissions.edit_issue_assignee;
            _edit_issue_reporter = ed.permissions.edit_issue_reporter;
            _edit_issue_watchers = ed.permissions.edit_issue_watchers;
            _edit_issue_visibility = ed.permissions.edit_issue_visibility;
            _tag_issue = ed.permissions.tag_issue;
            _create_new_tags = ed.permissions.create_new_tags;
            _rename_and_remove_tags = ed.permissions.rename_and_remove_tags;
            _edit_issue_markup = ed.permissions.edit_issue_markup;
            _delete_issue = ed.permissions.delete_issue;
            _manage_project_rights = ed.permissions.manage_project_rights;
            _revert_project_to_older_revision = ed.permissions.revert_project_to_older_revision;
            _edit_issue_filter_preset = ed.permissions.edit_issue_filter_preset;
            _export_sheets_to_pdf = ed.permissions.export_sheets_to_pdf;
            _export_project_to_exe = ed.permissions.export_project_to_exe;
            _manage_issue_preset = ed.permissions.manage_issue_preset;
            _export_to_ifc = ed.permissions.export_to_ifc;
            _manage_favorite_property_set = ed.permissions.manage_favorite_property_set;
            _manage_search_set = ed.permissions.manage_search_set;
            _manage_object_properties = ed.permissions.manage_object_properties;
            _assign_object_properties = ed.permissions.assign_object_properties;
            _manage_appearance_templates = ed.permissions.manage_appearance_templates;
            _allow_clash_sync = ed.permissions.allow_clash_sync;
            _clash_test_admin = ed.permissions.clash_test_admin;
            _create_clash_test = ed.permissions.create_clash_test;
            _view_public_clash_test = ed.permissions.view_public_clash_test;

            // updateEnable runs on the copied values so the locks match the server role; it also
            // forces on any implied flag that the server role left false.
            updateEnable();
            onWasChanged();
        }

        /// <summary>
        /// Only replaces the descriptor; unlike set(EdAccessRole) it neither re-evaluates the flags
        /// nor raises OnWasChanged.
        /// </summary>
        public void set(RightLevelDescriptor header) => this.header = header;
        /// <summary>
        /// Adopts a server role: if the working copy then differs from it, Revert copies the server
        /// flags over and notifies listeners; otherwise only the locks are recomputed. Returns this
        /// so calls can be chained.
        /// </summary>
        public RightLevel set(EdAccessRole ed)
        {
            this.ed = ed;

            if (IsChanged) Revert();
            else updateEnable();

            return this;
        }

        /// <summary>
        /// Builds a new role from the descriptor's Id and edited name and from the current flag
        /// values, read through the public getters, which return the backing fields as they are.
        /// </summary>
        public EdAccessRole get()
        {
            var _role = new EdAccessRole(new(header.Id, header.ModifieredName));
            var _per = new EdAccessRole.Permissions()
            {
                edit_3d = edit_3d,
                append_3d = append_3d,
                edit_2d = edit_2d,
                append_2d = append_2d,
                add_edit_viewpoints = add_edit_viewpoints,
                add_edit_videotracks = add_edit_videotracks,
                view_public_issues = view_public_issues,
                create_issue = create_issue,
                comment_issue = comment_issue,
                edit_issue_status = edit_issue_status,
                close_issue = close_issue,
                edit_issue_title = edit_issue_title,
                edit_issue_priority = edit_issue_priority,
                edit_issue_deadline = edit_issue_deadline,
                edit_issue_assignee = edit_issue_assignee,
                edit_issue_reporter = edit_issue_reporter,
                edit_issue_watchers = edit_issue_watchers,
                edit_issue_visibility = edit_issue_visibility,
                tag_issue = tag_issue,
                create_new_tags = create_new_tags,
                rename_and_remove_tags = rename_and_remove_tags,
                edit_issue_markup = edit_issue_markup,
                delete_issue = delete_issue,
                manage_project_rights = manage_project_rights,
                revert_project_to_older_revision = revert_project_to_older_revision,
                edit_issue_filter_preset = edit_issue_filter_preset,
                export_sheets_to_pdf = export_sheets_to_pdf,
                export_project_to_exe = export_project_to_exe,
                manage_issue_preset = manage_issue_preset,
                export_to_ifc = export_to_ifc,
                manage_favorite_property_set = manage_favorite_property_set,
                manage_search_set = manage_search_set,
                manage_object_properties = manage_object_properties,
                assign_object_properties = assign_object_properties,
                manage_appearance_templates = manage_appearance_templates,
                allow_clash_sync = allow_clash_sync,
                clash_test_admin = clash_test_admin,
                create_clash_test = create_clash_test,
                view_public_clash_test = view_public_clash_test,
            };

            _role.set(_per);

            // Stats are attached only when a server role exists; its members and projects counts
            // are copied, or left at the Stats defaults when the server role has none.
            if(ed != null)
            {
                var _stats = new EdAccessRole.Stats();
                if (ed.stats != null)
                {
                    _stats.members = ed.stats.members;
                    _stats.projects = ed.stats.projects;
                }
                _role.set(_stats);
            }

            return _role;
        }
        #endregion IRightLevel implementation

        #region ctor
        /// <summary>
        /// The header must be set before the role, because set(EdAccessRole) checks IsChanged,
        /// which returns false without a header. With a role whose flags are all false and an
        /// unchanged header, only updateEnable runs; otherwise Revert loads the server flags.
        /// </summary>
        public RightLevel(RightLevelDescriptor header, EdAccessRole ed)
        {
            licenseManager = ProjectTeamManager.Instance.LicenseManager as LicenseManager;
            set(header);
            set(ed);
        }

        /// <summary>
        /// Copies the flags and shares the license manager, but takes a fresh descriptor and no
        /// server role, so the copy reports no changes, shows zero stats, and its ApplyChanges
        /// returns Ok without a request.
        /// </summary>
        public RightLevel(RightLevel other)
        {
            licenseManager = other.licenseManager;
            // The new descriptor is built from the other's Name only; ModifieredName is not
            // passed.
            header = new RightLevelDescriptor(other.Header.Name);

            _edit_3d = other._edit_3d;
            _append_3d = other._append_3d;
            _edit_2d = other._edit_2d;
            _append_2d = other._append_2d;
            _add_edit_viewpoints = other._add_edit_viewpoints;
            _add_edit_videotracks = other._add_edit_videotracks;
            _view_public_issues = other._view_public_issues;
            _create_issue = other._create_issue;
            _comment_issue = other._comment_issue;
            _edit_issue_status = other._edit_issue_status;
            _close_issue = other._close_issue;
            _edit_issue_title = other._edit_issue_title;
            _edit_issue_priority = other._edit_issue_priority;
            _edit_issue_deadline = other._edit_issue_deadline;
            _edit_issue_assignee = other._edit_issue_assignee;
            _edit_issue_reporter = other._edit_issue_reporter;
            _edit_issue_watchers = other._edit_issue_watchers;
            _edit_issue_visibility = other._edit_issue_visibility;
            _tag_issue = other._tag_issue;
            _create_new_tags = other._create_new_tags;
            _rename_and_remove_tags = other._rename_and_remove_tags;
            _edit_issue_markup = other._edit_issue_markup;
            _delete_issue = other._delete_issue;
            _manage_project_rights = other._manage_project_rights;
            _revert_project_to_older_revision = other._revert_project_to_older_revision;
            _edit_issue_filter_preset = other._edit_issue_filter_preset;
            _export_sheets_to_pdf = other._export_sheets_to_pdf;
            _export_project_to_exe = other._export_project_to_exe;
            _manage_issue_preset = other._manage_issue_preset;
            _export_to_ifc = other._export_to_ifc;
            _manage_favorite_property_set = other._manage_favorite_property_set;
            _manage_search_set = other._manage_search_set;
            _manage_object_properties = other._manage_object_properties;
            _assign_object_properties = other._assign_object_properties;
            _manage_appearance_templates = other._manage_appearance_templates;
            _allow_clash_sync = other._allow_clash_sync;
            _clash_test_admin = other._clash_test_admin;
            _create_clash_test = other._create_clash_test;
            _view_public_clash_test = other._view_public_clash_test;

            // Needed because the is_enable_ values are not copied and would otherwise stay false,
            // making every setter ignore writes.
            updateEnable();
        }

        /// <summary>
        /// Starts with all flags false, an empty name and no server role; updateEnable is needed
        /// here too, since without it every is_enable_ value would stay false and each setter would
        /// ignore writes.
        /// </summary>
        public RightLevel()
        {
            licenseManager = ProjectTeamManager.Instance.LicenseManager as LicenseManager;
            header = new RightLevelDescriptor(string.Empty);
            updateEnable();
        }
        #endregion ctor
    }
}
