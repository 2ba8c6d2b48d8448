/*
 * Holds the user's transfer choices: a source project, a target list, a set of checked option
 * types and three conflict-handling flags. Selection goes through SetOption, which ties one option
 * to another, and the set keeps each type at most once.
 */
using System.Collections.Generic;
using System.Linq;

namespace settings.transfer
{
    public class Options
    {
        public ProjectWrapper sourceProject { get; private set; }
        public List<ProjectWrapper> targetProjects { get; private set; }
        /// <summary>
        /// As a set, repeated checks of one type are ignored, so CheckedOptionCount counts distinct
        /// types.
        /// </summary>
        private HashSet<OptionType> selectedOptionTypes;
        public int CheckedOptionCount => selectedOptionTypes.Count;
        public bool setNewUserRoleOnConflict = false;
        public bool removeNonExistingUser = false;
        /// <summary>
        /// Unlike the other two flags, replacing existing values in general conflicts starts
        /// enabled.
        /// </summary>
        public bool replaceExistingValuesInGeneralConflicts = true;
    
        public Options(bool defaultCheckValue)
        {
            selectedOptionTypes = new HashSet<OptionType>();
            targetProjects = new List<ProjectWrapper>();

            // When true, all 13 option types start checked.
            if (defaultCheckValue)
            {
                selectedOptionTypes.Add(OptionType.Tags);
                selectedOptionTypes.Add(OptionType.ClashSyncSettings);
                selectedOptionTypes.Add(OptionType.Reports);
                selectedOptionTypes.Add(OptionType.SharedIssueFilters);
                selectedOptionTypes.Add(OptionType.StampTemplates);
                selectedOptionTypes.Add(OptionType.Dashboards);
                selectedOptionTypes.Add(OptionType.UsersAndPermissions);
                selectedOptionTypes.Add(OptionType.CustomObjectProperties);
                selectedOptionTypes.Add(OptionType.SharedFavoriteProperties);
                selectedOptionTypes.Add(OptionType.SharedSearchSets);
                selectedOptionTypes.Add(OptionType.Viewpoints);
                selectedOptionTypes.Add(OptionType.SharedAppearanceTemplates);
                selectedOptionTypes.Add(OptionType.IssueWorkflows);
            }
        }

        public void SetTargetProjects(List<ProjectWrapper> projects)
        {
            // Null is replaced by an empty list, so targetProjects is never null and Count is
            // always safe to read.
            if (projects == null)
                projects = new List<ProjectWrapper>();
        
            // The caller's list is kept by reference, not copied.
            targetProjects = projects;
        }

        public void SetSourceProject(ProjectWrapper project)
        {
            sourceProject = project;
        }

        public void SetOption(OptionType type, bool value)
        {
            if (value)
            {
                selectedOptionTypes.Add(type);

                // Checking SharedAppearanceTemplates also checks SharedSearchSets, but unchecking
                // it later leaves SharedSearchSets checked.
                if (type == OptionType.SharedAppearanceTemplates)
                    selectedOptionTypes.Add(OptionType.SharedSearchSets);
            }
            else
            {
                selectedOptionTypes.Remove(type);
            }
        }

        public void DeselectAll()
        {
            selectedOptionTypes.Clear();
        }

        public bool IsChecked(OptionType type)
        {
            return selectedOptionTypes.Contains(type);
        }

        public bool AnyChecked() => selectedOptionTypes.Any();
    }
}
