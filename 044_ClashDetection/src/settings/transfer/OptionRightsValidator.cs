/*
 * Sorts the target projects of an Options instance into transferable, limited and restricted lists
 * for each transferable option type. The constructor builds one result holder per type, and
 * ValidateOptions empties and refills each holder in place using that type's right accessor.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace settings.transfer
{
    public class OptionRightsValidator
    {
        /// <summary>
        /// Holds exactly one reusable result per option type, 13 in all, and each validation
        /// overwrites the contents.
        /// </summary>
        public Dictionary<OptionType, OptionRightsValidationResult> results { get; private set; }

        public OptionRightsValidator()
        {
            // CreateResultHolder uses Dictionary.Add, so registering a type twice would throw
            // here.
            results = new Dictionary<OptionType, OptionRightsValidationResult>();
            CreateResultHolder(OptionType.Tags);
            CreateResultHolder(OptionType.ClashSyncSettings);
            CreateResultHolder(OptionType.Reports);
            CreateResultHolder(OptionType.SharedIssueFilters);
            CreateResultHolder(OptionType.StampTemplates);
            CreateResultHolder(OptionType.Dashboards);
            CreateResultHolder(OptionType.UsersAndPermissions);
            CreateResultHolder(OptionType.CustomObjectProperties);
            CreateResultHolder(OptionType.SharedSearchSets);
            CreateResultHolder(OptionType.SharedFavoriteProperties);
            CreateResultHolder(OptionType.Viewpoints);
            CreateResultHolder(OptionType.SharedAppearanceTemplates);
            CreateResultHolder(OptionType.IssueWorkflows);
        }

        public void ValidateOptions(Options currentOptions)
        {
            foreach (var kvp in results)
            {
                var result = kvp.Value;
                // Lists are cleared rather than replaced, so references to these result objects
                // stay valid across validations.
                ClearResultHolder(result);

                var accessor = result.type.GetRightAccessor();
                ValidateOption(accessor, currentOptions.sourceProject, currentOptions.targetProjects, result);
            }
        }

        private void ValidateOption(
            Func<TransferSettings.Responce, TransferSettings.Responce.Right> rightAccessor,
            ProjectWrapper sourceProject,
            List<ProjectWrapper> targetProjects,
            OptionRightsValidationResult result)
        {
            // Without a source project or an accessor for the type, every target is restricted;
            // with no targets at all nothing is added, and every list stays empty.
            if (sourceProject == null || targetProjects.Count == 0 || rightAccessor == null)
            {
                result.restrictedTargetProjects.AddRange(targetProjects);
                return;
            }

            foreach (var project in targetProjects)
            {
                // A target whose rights have not been loaded is treated as restricted, not
                // skipped.
                if (project.Rights == null)
                {
                    result.restrictedTargetProjects.Add(project);
                    continue;
                }

                var right = rightAccessor.Invoke(project.Rights);
                // DENY restricts the target and stops before the limited and transferable checks.
                if (right == TransferSettings.Responce.Right.DENY)
                {
                    result.restrictedTargetProjects.Add(project);
                    continue;
                }

                // Only-public and only-yours rights mark a target as limited while still
                // transferable; any other non-DENY right is transferable without a limit. For
                // targets A (ALLOW), B (ALLOW_ONLY_YOURS) and C (DENY): transferable A,B; limited B;
                // restricted C.
                if (right == TransferSettings.Responce.Right.ALLOW_ONLY_PUBLIC || right == TransferSettings.Responce.Right.ALLOW_ONLY_YOURS)
                    result.limitedTargetProjects.Add(project);

                result.transferableTargetProjects.Add(project);
            }
        }

        private void CreateResultHolder(OptionType type)
        {
            results.Add(type, new OptionRightsValidationResult(type));
        }

        private void ClearResultHolder(OptionRightsValidationResult result)
        {
            result.transferableTargetProjects.Clear();
            result.restrictedTargetProjects.Clear();
            result.limitedTargetProjects.Clear();
        }
    }
}
