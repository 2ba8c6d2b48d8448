/*
 * Imports category presets in two stages. CategoryConflictFinder splits the input into conflicting
 * and non-conflicting presets, and the non-conflicting ones are registered at once through
 * RegisterPresetStrategy. CategoriesConflictResolver is then awaited for the conflicts, and when
 * it completes, the presets it resolved by renaming are added to the returned list.
 * PresetsImportResult carries the completion flag and that list. RegisterPresetStrategy adds
 * presets to vim.Marker.api.Presets and, when the runtime create-tag flag is on, creates any new
 * tags each preset carries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ui6.ImporterLogic
{
    public class CategoryImportStrategy
    {
        private readonly RegisterPresetStrategy _registerPresetStrategy;
        private readonly CategoryConflictFinder _conflictFinder;
        private readonly CategoriesConflictResolver _conflictResolver;

        public CategoryImportStrategy(
            RegisterPresetStrategy registerPresetStrategy,
            CategoryConflictFinder conflictFinder,
            CategoriesConflictResolver conflictResolver)
        {
            _conflictResolver = conflictResolver;
            _conflictFinder = conflictFinder;
            _registerPresetStrategy = registerPresetStrategy;
        }

        public async Task<PresetsImportResult> Import(
            List<vim.MarkerPreset> categories,
            IReadOnlyList<vim.MarkerPreset> allPresets,
            CancellationToken cancellationToken)
        {
            // A null list or an already cancelled token gives a not-completed result with a new
            // empty list, and nothing is registered.
            if (categories == null || cancellationToken.IsCancellationRequested)
            {
                return new PresetsImportResult(false, new List<vim.MarkerPreset>());
            }

            // An empty input counts as completed, and the same empty list instance is returned.
            if (categories.Count == 0)
            {
                return new PresetsImportResult(true, categories);
            }

            var conflicts = _conflictFinder.GetConflicts(categories, out var nonConflictingPresets);

            // Registration happens before conflicts are resolved, so these presets stay registered
            // even if resolution is cancelled or does not complete.
            _registerPresetStrategy.RegisterPresets(nonConflictingPresets);

            var result = await _conflictResolver.TryResolveConflicts(conflicts, allPresets, cancellationToken);
            if (result.IsCompleted)
            {
                // Only the Rename bucket of the resolver's results is added, so presets resolved
                // in any other way are not in the returned list.
                var resolvedPresets = result.Results[ConflictResolve.ConflictResolveResult.Rename];
                nonConflictingPresets.AddRange(resolvedPresets);
            }

            // When resolution did not complete, the result is still built from the non-conflicting
            // presets that were already registered above.
            return new PresetsImportResult(result.IsCompleted, nonConflictingPresets);
        }
    }

    public struct PresetsImportResult
    {
        public bool IsCompleted { get; }

        public IReadOnlyList<vim.MarkerPreset> ImportedPresets { get; }

        public PresetsImportResult(bool isCompleted, IReadOnlyList<vim.MarkerPreset> importedPresets)
        {
            IsCompleted = isCompleted;
            ImportedPresets = importedPresets;
        }
    }

    public class RegisterPresetStrategy
    {
        public void RegisterPreset(vim.MarkerPreset preset)
        {
            RegisterPresets(new List<vim.MarkerPreset> { preset });
        }

        public void RegisterPresets(List<vim.MarkerPreset> presets)
        {
            // With an empty list, neither the presets API nor tag creation is touched.
            if (presets.Count == 0)
            {
                return;
            }

            vim.Marker.api.Presets.Add(presets);
            TryAddTagsFromPresets(presets);
        }

        private void TryAddTagsFromPresets(List<vim.MarkerPreset> presets)
        {
            foreach (var preset in presets)
            {
                TryAddTagsFromPreset(preset);
            }
        }

        private void TryAddTagsFromPreset(vim.MarkerPreset preset)
        {
            // The flag is read again for each preset, so every preset in one batch follows the
            // value current at that moment.
            if (RuntimeProperties.Instance.IsCreateTagOperationEnabled.Value)
            {
                aux.Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(preset.tags);
            }
        }
    }
}
