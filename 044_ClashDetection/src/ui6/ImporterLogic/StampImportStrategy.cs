/*
 * Imports the stamp presets that belong to categories just imported, or that have no category at
 * all. The filtered stamps are split by StampConflictFinder, the non-conflicting ones are
 * registered at once, and StampConflictResolver is then awaited for the rest. The resolver's
 * outcome is not returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ui6.ImporterLogic
{
    public class StampImportStrategy
    {
        /// <summary>
        /// Never assigned, so it keeps the default Guid value, and stamps whose ParentGUID equals
        /// it are treated as having no category.
        /// </summary>
        private static readonly Guid NoCategoryGuid;

        private readonly RegisterPresetStrategy registerPresetStrategy;
        private readonly StampConflictFinder conflictFinder;
        private readonly StampConflictResolver conflictResolver;

        public StampImportStrategy(
            RegisterPresetStrategy registerPresetStrategy,
            StampConflictFinder conflictFinder,
            StampConflictResolver conflictResolver)
        {
            this.registerPresetStrategy = registerPresetStrategy;
            this.conflictFinder = conflictFinder;
            this.conflictResolver = conflictResolver;
        }

        public async Task Import(
            IReadOnlyList<vim.MarkerPreset> importedCategoryPresets,
            IReadOnlyList<vim.MarkerPreset> stamps,
            IReadOnlyList<vim.MarkerPreset> allPresets,
            CancellationToken cancellationToken)
        {
            // The stamps list is filtered here; it is passed as the second argument, whose
            // parameter is named allPresets.
            var stampsFromImportedCategories = FindRequiringToImportStamps(importedCategoryPresets, stamps);
            var stampConflicts = conflictFinder.GetConflicts(stampsFromImportedCategories, out var nonConflictingStamps);
            registerPresetStrategy.RegisterPresets(nonConflictingStamps);

            await conflictResolver.TryResolveConflicts(stampConflicts, allPresets, cancellationToken);
        }

        private static List<vim.MarkerPreset> FindRequiringToImportStamps(
            IReadOnlyList<vim.MarkerPreset> importedCategoryPresets,
            IReadOnlyList<vim.MarkerPreset> allPresets)
        {
            // The capacity is sized to the input, which is the most the filter can keep, so the
            // list never has to grow.
            var allStamps = new List<vim.MarkerPreset>(allPresets.Count);

            // A hash set gives constant-time parent lookups, and duplicate category GUIDs collapse
            // into one entry.
            var importedCategoryGuids = importedCategoryPresets
                .Select(x => x.GUID)
                .ToHashSet();

            foreach (var stamp in allPresets)
            {
                var hasWithoutCategoryParent = NoCategoryGuid == stamp.ParentGUID;
                // For example, if categories A and B were imported, a stamp under B is kept, a
                // stamp under an unimported category C is dropped, and a stamp with the
                // no-category parent is always kept.
                if (hasWithoutCategoryParent || importedCategoryGuids.Contains(stamp.ParentGUID))
                {
                    allStamps.Add(stamp);
                }
            }

            return allStamps;
        }
    }
}
