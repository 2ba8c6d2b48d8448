/*
 * Describes one right level: its descriptor, an editable name, how many users and projects it
 * touches, and one bool per permission. Each of the 39 settable permission flags has a read-only
 * twin with the same name plus the is_enable_ prefix, so adding a permission means adding both a
 * get/set flag and its is_enable_ getter. The interface derives from IChangeable.
 */
using ralveto;

namespace project.settings
{
    /// <summary>
    /// Permissions are separate bool properties rather than a collection, so an implementation
    /// provides all 39 setters and 39 getters, and any new permission changes every implementer.
    /// </summary>
    public interface IRightLevel : IChangeable
    {
        /// <summary>
        /// Header is the level's IRightLevelDescriptor, which carries its Id, Name, ModifieredName
        /// and IsAssignable.
        /// </summary>
        IRightLevelDescriptor Header { get; }
        /// <summary>
        /// Settable here while Header itself is read-only; the descriptor has a settable
        /// ModifieredName of its own.
        /// </summary>
        string HeaderModifieredName  { get; set; }
        /// <summary>
        /// Both counts are read-only; nothing in this interface sets them.
        /// </summary>
        int    NumberOfAssignedUsers { get; }
        int    NumberOfAffectedProjects { get; }
        /// <summary>
        /// Read-only flags; the level offers no setter for either.
        /// </summary>
        bool IsOnlyNameChanged { get; }
        bool IsLinkedToWeb     { get; }

        // License props
        bool edit_3d                               { get; set; }
        bool append_3d                             { get; set; }
        bool edit_2d                               { get; set; }
        bool append_2d                             { get; set; }
        bool add_edit_viewpoints                  { get; set; }
        bool add_edit_videotracks                  { get; set; }
        /// <summary>
        /// Issue permissions run from here through delete_issue; each is its own flag, and nothing
        /// in this interface ties one to another.
        /// </summary>
        bool view_public_issues                    { get; set; }
        bool create_issue                          { get; set; }
        bool comment_issue                         { get; set; }
        bool edit_issue_status                     { get; set; }
        bool close_issue                           { get; set; }
        bool edit_issue_title                      { get; set; }
        bool edit_issue_priority                   { get; set; }
        bool edit_issue_deadline                   { get; set; }
        bool edit_issue_assignee                   { get; set; }
        bool edit_issue_reporter                   { get; set; }
        bool edit_issue_watchers                   { get; set; }
        bool edit_issue_visibility                 { get; set; }
        bool tag_issue                             { get; set; }
        bool create_new_tags                       { get; set; }
        bool rename_and_remove_tags                { get; set; }
        bool edit_issue_markup                     { get; set; }
        bool delete_issue                          { get; set; }
        /// <summary>
        /// Project, export, property-set and appearance permissions follow, ending with four
        /// clash-test flags.
        /// </summary>
        bool manage_project_rights                 { get; set; }
        bool revert_project_to_older_revision      { get; set; }
        bool edit_issue_filter_preset              { get; set; }
        bool export_sheets_to_pdf                  { get; set; }
        bool export_project_to_exe                 { get; set; }
        bool manage_issue_preset                   { get; set; }
        bool export_to_ifc                         { get; set; }
        bool manage_favorite_property_set          { get; set; }
        bool manage_search_set                     { get; set; }
        bool manage_object_properties              { get; set; }
        bool assign_object_properties              { get; set; }
        bool manage_appearance_templates           { get; set; }
        bool allow_clash_sync                      { get; set; }
        bool clash_test_admin                      { get; set; }
        bool create_clash_test                     { get; set; }
        bool view_public_clash_test                { get; set; }

        // Read onlies
        bool is_enable_edit_3d                               { get; }
        /// <summary>
        /// Same order as the settable flags above, one getter for each.
        /// </summary>
        bool is_enable_append_3d                             { get; }
        bool is_enable_edit_2d                               { get; }
        bool is_enable_append_2d                             { get; }
        bool is_enable_add_edit_viewpoints                  { get; }
        bool is_enable_add_edit_videotracks                  { get; }
        bool is_enable_view_public_issues                    { get; }
        bool is_enable_create_issue                          { get; }
        bool is_enable_comment_issue                         { get; }
        bool is_enable_edit_issue_status                     { get; }
        bool is_enable_close_issue                           { get; }
        bool is_enable_edit_issue_title                      { get; }
        bool is_enable_edit_issue_priority                   { get; }
        bool is_enable_edit_issue_deadline                   { get; }
        bool is_enable_edit_issue_assignee                   { get; }
        bool is_enable_edit_issue_reporter                   { get; }
        bool is_enable_edit_issue_watchers                   { get; }
        bool is_enable_edit_issue_visibility                 { get; }
        bool is_enable_tag_issue                             { get; }
        bool is_enable_create_new_tags                       { get; }
        bool is_enable_rename_and_remove_tags                { get; }
        bool is_enable_edit_issue_markup                     { get; }
        bool is_enable_delete_issue                          { get; }
        bool is_enable_manage_project_rights                 { get; }
        bool is_enable_revert_project_to_older_revision      { get; }
        bool is_enable_edit_issue_filter_preset              { get; }
        bool is_enable_export_sheets_to_pdf                  { get; }
        bool is_enable_export_project_to_exe                 { get; }
        bool is_enable_manage_issue_preset                   { get; }
        bool is_enable_export_to_ifc                         { get; }
        bool is_enable_manage_favorite_property_set          { get; }
        bool is_enable_manage_search_set                     { get; }
        bool is_enable_manage_object_properties              { get; }
        bool is_enable_assign_object_properties              { get; }
        bool is_enable_manage_appearance_templates           { get; }
        bool is_enable_allow_clash_sync                      { get; }
        bool is_enable_clash_test_admin                      { get; }
        bool is_enable_create_clash_test                     { get; }
        bool is_enable_view_public_clash_test                { get; }
    }
}
