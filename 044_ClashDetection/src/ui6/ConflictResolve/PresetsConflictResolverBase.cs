using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using Debug = UnityEngine.Debug;

namespace ui6.ConflictResolve
{
    /// <summary>
    /// Base for walking a list of preset clashes one dialog at a time; subclasses supply the dialog
    /// data and the merged preset.
    /// </summary>
    public abstract class PresetsConflictResolverBase
    {
        protected ImporterLogic.RegisterPresetStrategy RegisterPresetStrategy;
        protected IReadOnlyList<MarkerPreset> AllPresets;

        private StampsConflictResolveWindow conflictWindow => aux.Singleton<OldGUIResolveWindow>.Instance;

        /// <summary>
        /// Guards against a second run overlapping the first, since both would share AllPresets and
        /// the one dialog window.
        /// </summary>
        private bool hasActiveProcess;

        public PresetsConflictResolverBase(ImporterLogic.RegisterPresetStrategy registerPresetStrategy)
        {
            RegisterPresetStrategy = registerPresetStrategy;
        }

        public async Task<ResolveResult> TryResolveConflicts(List<StampPresetConflict> conflicts, IReadOnlyList<MarkerPreset> allPresets, CancellationToken cancellationToken)
        {
            // A second call while one is running returns a failed result with null Results instead
            // of queueing.
            if (hasActiveProcess)
            {
                Debug.LogError("The conflict resolution process has already been launched earlier");
                return new ResolveResult(false, null);
            }

            AllPresets = allPresets;
            hasActiveProcess = true;
            // If the await throws or is cancelled, the flag is never cleared and every later call
            // is refused.
            var processResult = await ResolveConflictProcess(conflicts, cancellationToken);

            hasActiveProcess = false;
            return processResult;

        }

        protected abstract StampsPresetConflictData GetConflictData(StampPresetConflict conflict);
        protected abstract MarkerPreset ResolveConflictInternal(StampPresetConflict conflict);

        /// <summary>
        /// Returns IsCompleted false as soon as one conflict gets a result other than Resolved or
        /// Skipped; presets handled before that stay in the dictionary.
        /// </summary>
        private async Task<ResolveResult> ResolveConflictProcess(List<StampPresetConflict> conflicts, CancellationToken cancellationToken)
        {
            var anyResult = false;
            ConflictResolveResult anyResultValue = ConflictResolveResult.Canceled;
            var hasError = false;
            // Every enum value gets an empty list up front, so callers can index any result
            // without a key check.
            Dictionary<ConflictResolveResult, List<MarkerPreset>> resolvedConflicts = new();

            foreach (ConflictResolveResult resolveResult in System.Enum.GetValues(typeof(ConflictResolveResult)))
            {
                resolvedConflicts.Add(resolveResult, new List<MarkerPreset>());
            }

            for (var i = 0; i < conflicts.Count; i++)
            {
                var conflict = conflicts[i];
                // Once the user ticks "apply to all", later conflicts reuse the last answer
                // without showing the dialog.
                if (!anyResult)
                {
                    var conflictData = GetConflictData(conflict);
                    // Conflicts still waiting after this one, e.g. 5 conflicts at index 1 leaves
                    // 3.
                    int conflictsCountAfter = conflicts.Count - (1 + i);
                    // ApplyToAllText is used as a format string with the remaining count as
                    // argument 0.
                    conflictData.ApplyToAllText = string.Format(conflictData.ApplyToAllText, conflictsCountAfter);
                    // The toggle only appears when at least two conflicts remain after this one.
                    conflictData.ShowApplyToAllToggle = conflictsCountAfter > 1;
                    var dialogResult = await conflictWindow.ResolveConflict(conflictData, cancellationToken);
                    anyResult = dialogResult.UseForAllConflict;
                    anyResultValue = dialogResult.Result;
                }

                if (!TryConflictResolving(conflict, anyResultValue, resolvedConflicts))
                {
                    hasError = true;
                    break;
                }
            }

            return new ResolveResult(!hasError, resolvedConflicts);
        }

        private bool TryConflictResolving(StampPresetConflict conflict, ConflictResolveResult result, Dictionary<ConflictResolveResult, List<MarkerPreset>> resolvedCollection)
        {
            switch (result)
            {
                case ConflictResolveResult.Rename:
                    var resolvedPreset = ResolveConflictInternal(conflict);
                    // A null from the subclass counts as skipped, so the original preset is still
                    // reported.
                    if (resolvedPreset != null)
                    {
                        resolvedCollection[ConflictResolveResult.Rename].Add(resolvedPreset);
                        RegisterPresetStrategy.RegisterPreset(resolvedPreset);
                    }
                    else
                    {
                        resolvedCollection[ConflictResolveResult.Skip].Add(conflict.ConflictedPreset);
                    }
                    break;
                case ConflictResolveResult.Skip:
                    resolvedCollection[ConflictResolveResult.Skip].Add(conflict.ConflictedPreset);
                    break;
            }

            // Any other result, such as Canceled, adds nothing and stops the loop.
            return result is ConflictResolveResult.Rename or ConflictResolveResult.Skip;
        }
    }

    public struct ResolveResult
    {
        public bool IsCompleted { get; }
        public Dictionary<ConflictResolveResult, List<MarkerPreset>> Results { get; }

        public ResolveResult(bool isCompleted, Dictionary<ConflictResolveResult, List<MarkerPreset>> results)
        {
            IsCompleted = isCompleted;
            Results = results;
        }
    }

    public struct ResolveWindowResult
    {
        public ConflictResolveResult Result { get; }
        public bool UseForAllConflict { get; }

        public ResolveWindowResult(ConflictResolveResult result, bool useForAllConflict)
        {
            Result = result;
            UseForAllConflict = useForAllConflict;
        }
    }
}
