/*
 * Static adapter that moves search sets between the Marker search-set API and the app, loading,
 * adding, changing and deleting MarkerSearchSet lists and logging failures through Unity.
 * BuildConditionList loads the data of every set on the scene operations queue and wraps each
 * loaded set in a SetCondition. It then joins these with AND into one condition and reports
 * cancellation and per-set load errors through a callback. ApplyVisualOperation and its isolate
 * variant wrap a search Condition in a SmartSelection and hand the resulting visual operation to
 * the platform appearance profiler. When an isolation is already active, the user is first asked
 * how to merge with it.
 */
using amazon.lib;
using aux;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;
using ralveto.Utility;
using vim;
using static vim.MarkerAPI;

namespace SSet
{
    /// <summary>
    /// Adapter between SearchSets and data model of the app
    /// </summary>
    public static class DataBridge
    {
        #region helper method to get access to sceal

        /// <summary>
        /// Shortcut to the same Marker.api.SearchSets object that other methods here also reach
        /// directly.
        /// </summary>
        public static SearchSetsAPI searchSetAPI => Marker.api.SearchSets;

        #endregion // helper method to get access to sceal

        #region Sets

        /// <summary>
        /// Shared scratch list for LoadSearchSets; the API's out parameter assigns it, and it is
        /// cleared once its contents are copied out.
        /// </summary>
        private static List<MarkerSearchSet> setBuffer = new List<MarkerSearchSet>();

        /// <summary>
        /// Replaces the contents of the caller's list with all search sets the API has loaded; a
        /// null list is ignored and nothing is fetched.
        /// </summary>
        public static void LoadSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null)
            {
                list.Clear();
                Marker.api.SearchSets.GetAllLoaded(out setBuffer);
                list.AddRange(setBuffer);
                setBuffer.Clear();
            }
        }

        /// <summary>
        /// The callback gets the API's IsOk before any error is logged. It gets false, with no API
        /// call made, when sets is null or empty.
        /// </summary>
        public static void UpdateSearchSets(List<MarkerSearchSet> sets, Action<bool> callback = null)
        {
            if (sets != null && sets.Count > 0)
            {
                ResultInfo set_ret = Marker.api.SearchSets.Change(sets);
                callback?.Invoke(set_ret.IsOk);
                if (!set_ret.IsOk)
                {
                    UnityEngine.Debug.LogError(string.Format("Can't change searchSet. Error: {0}", set_ret));
                }
            }
            else
                callback?.Invoke(false);
        }

        /// <summary>
        /// Returns the ResultInfo to the caller instead of logging it; null or empty input yields
        /// ERROR_BAD_ARGS without touching the API.
        /// </summary>
        public static ResultInfo UpdateSearchSets(List<MarkerSearchSet> sets)
        {
            if (sets != null && sets.Count > 0)
                return Marker.api.SearchSets.Change(sets);
            else
                return new ResultInfo(amazon.lib.Result.ERROR_BAD_ARGS, "List of sets null or empty");
        }

        /// <summary>
        /// Adds sets through the API, logs on failure and returns the API's result; null or empty
        /// input yields ERROR_BAD_ARGS.
        /// </summary>
        public static ResultInfo AddSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null && list.Count > 0)
            {
                ResultInfo set_ret = Marker.api.SearchSets.Add(list);
                if (!set_ret.IsOk)
                    UnityEngine.Debug.LogError(string.Format("Can't add searchSet. Error: {0}", set_ret));

                return set_ret;
            }
            return new ResultInfo(amazon.lib.Result.ERROR_BAD_ARGS, "List of sets null or empty");
        }

        /// <summary>
        /// Null or empty input is silently ignored, and a failed delete is only logged, so the
        /// caller learns nothing of the outcome.
        /// </summary>
        public static void RemoveSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null && list.Count > 0)
            {
                ResultInfo set_ret = Marker.api.SearchSets.Delete(list);
                if (!set_ret.IsOk)
                    UnityEngine.Debug.LogError(string.Format("Can't remove searchSet. Error: {0}", set_ret));
            }
        }

        /// <summary>
        /// DONE_WITH_ERRORS means a condition was built from the sets that loaded while at least
        /// one other set failed.
        /// </summary>
        public enum BuildListResult
        {
            DONE,
            EMPTY_LIST,
            DONE_WITH_ERRORS,
            CANCELED_BY_USER,
        }

        /// <summary>
        /// Converts each set with HelperV5.Convert instead of loading its data, then joins the
        /// conditions; it only ever reports EMPTY_LIST or DONE.
        /// </summary>
        public static void BuildConditionListWitoutLoadSets
        (
            ralveto.Project.Props5.Search.Set.ResolutionEnum filter,
            List<MarkerSearchSet> list,
            Action<BuildListResult, SetCondition> callback)
        {
            // With no sets, the tree selection is cleared inside a
            // CollectChangedVisualState(false) scope and the callback gets EMPTY_LIST with a null
            // condition; a null TreeModel skips the unselect.
            if (list.Count == 0)
            {
                using (new CollectChangedVisualState(false))
                    SceneBuilder.Instance.TreeModel?.UnSelectedAll();
                callback?.Invoke(BuildListResult.EMPTY_LIST, null);

                return;
            }

            List<SetCondition> conditions = new List<SetCondition>();
            foreach (MarkerSearchSet mss in list)
            {
                SetCondition cond = HelperV5.Convert(mss);

                conditions.Add(cond);
            }

            SetCondition result = GetSetConditionFromSetConditions(conditions, filter);
            callback?.Invoke(BuildListResult.DONE, result);
        }

        /// <summary>
        /// This is async void, so the caller cannot await it; the callback is the only way results
        /// come back, and it runs after the queued operation completes.
        /// </summary>
        public static async void BuildConditionList
        (
            ralveto.Project.Props5.Search.Set.ResolutionEnum filter,
            List<MarkerSearchSet> list,
            Action<BuildListResult, SetCondition, List<string>> callback)
        {
            if (list.Count == 0)
            {
                using (new CollectChangedVisualState(false))
                    SceneBuilder.Instance.TreeModel?.UnSelectedAll();
                callback?.Invoke(BuildListResult.EMPTY_LIST, null, null);

                return;
            }

            // The load runs as a queued scene operation, and the queue's cancellation token is
            // passed to the loader. BuildConditionResult.From is handed to the queue as its
            // Exception-to-result mapping.
            var result = await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
            $"Build SetCondition from searchSets",
            async cancel => await LoadAllSetsAndBuildSetCondition(list, cancel, filter),
            BuildConditionResult.From);

            if (result.IsCanceled)
            {
                callback?.Invoke(BuildListResult.CANCELED_BY_USER, null, null);
                return;
            }
            // Example: with three sets and one failed load, the errors list holds one entry. The
            // callback then gets DONE_WITH_ERRORS with the AND of the two loaded sets; a null
            // errors list counts as zero.
            BuildListResult fullResult = (result.Errors?.Count ?? 0) == 0 ?
                BuildListResult.DONE :
                BuildListResult.DONE_WITH_ERRORS;
            callback?.Invoke(fullResult, result.Condition, result.Errors);
        }

        /// <summary>
        /// The constructor always starts with an empty, non-null Errors list.
        /// </summary>
        public struct BuildConditionResult
        {
            public bool IsCanceled;
            public SetCondition Condition;
            public List<string> Errors;

            public BuildConditionResult(SetCondition cond, bool canceled)
            {
                Condition = cond;
                IsCanceled = canceled;
                Errors = new List<string>();
            }

            /// <summary>
            /// A non-null exception becomes a result holding only its message, with a null
            /// condition and IsCanceled false; a null exception is read as cancellation.
            /// </summary>
            public static BuildConditionResult From(Exception e)
            {
                BuildConditionResult result = new BuildConditionResult()
                {
                    Errors = new List<string>()
                };
                if (e is not null)
                    result.Errors.Add(e.Message);
                else
                    result.IsCanceled = true;

                return result;
            }
        }

        /// <summary>
        /// Successes are wrapped as SetCondition with the set's SetRef, and failures become caption
        /// strings, so one bad set does not stop the rest.
        /// </summary>
        public static async Task<BuildConditionResult> LoadAllSetsAndBuildSetCondition(
            List<MarkerSearchSet> list,
            CancellationToken token,
            ralveto.Project.Props5.Search.Set.ResolutionEnum filter)
        {
            List<SetCondition> conditions = new List<SetCondition>();
            List<string> errors = new List<string>();
            foreach (MarkerSearchSet mss in list)
            {
                // Cancellation is checked before each load as well as passed into it; once it is
                // requested, no further sets are started.
                if (token.IsCancellationRequested)
                    break;

                var result = await searchSetAPI.GetSetAsync(mss, token, true);
                if (result.result.IsOk)
                {
                    SetRef setRef = Marker.api.SearchSets.GetSetRef(mss);
                    SetCondition condition = new SetCondition(setRef, result.set);
                    conditions.Add(condition);
                }
                else
                {
                    string error = HelperV5.GetSearchSetLoadErrorCaption(mss, result.result);
                    errors.Add(error);
                }
            }
            // A cancelled run drops both the built conditions and the collected errors, returning
            // IsCanceled with a null condition and an empty error list.
            if (token.IsCancellationRequested)
                return new BuildConditionResult(null, true);

            SetCondition ret = GetSetConditionFromSetConditions(conditions, filter);
            BuildConditionResult result1 = new BuildConditionResult(ret, false)
            {
                Errors = errors
            };
            return result1;
        }

        /// <summary>
        /// A single condition is returned as is; otherwise the conditions are chained as tokens for
        /// HelperV5. Example: A, B, C become A AND B AND C, because AND is inserted only before
        /// each condition after the first.
        /// </summary>
        public static SetCondition GetSetConditionFromSetConditions(
            List<SetCondition> list,
            ralveto.Project.Props5.Search.Set.ResolutionEnum filter)
        {
            if (list.Count == 1)
                return list[0];
            else
            {
                List<Token> tokens = new List<Token>();

                list.ForEach(c =>
                {
                    if (tokens.Count > 0)
                        tokens.Add(new Token(TokenEnum.AND));
                    tokens.Add(new Token(TokenEnum.Condition, c));
                });

                return HelperV5.GetSetConditionFromTokens(tokens, false, filter);
            }
        }

        /// <summary>
        /// Wraps the condition in a Selected-mode SmartSelection and applies it while keeping the
        /// current selection.
        /// </summary>
        public static void ApplyVisualOperation(ralveto.Project.Props5.Search.Condition condition,
            VisualOpData data)
        {
            var cond = ConditionOnSmartSelection(condition);
            ApplySmartSelection(cond, data, true);
        }

        /// <summary>
        /// When the scene-state check reports an isolate operation, the active isolation arrives
        /// through the out parameter and is merged; otherwise the operation applies directly.
        /// </summary>
        public static async void ApplyVisualOperationWithIsolateDialog(ralveto.Project.Props5.Search.Condition condition,
            VisualOpData data)
        {
            if (IsolateHelper.IsIsolateOperationWithSceneStateCheck(data, out VisualOperation activeIsolation))
                await ApplyIsolateOperation(condition, data, activeIsolation);
            else
                ApplyVisualOperation(condition, data);
        }

        static async Task ApplyIsolateOperation(ralveto.Project.Props5.Search.Condition condition, VisualOpData data, VisualOperation activeIsolation)
        {
            HelperV5.MergeVOPSStrategyEnum mergeStrategy;
            // Unhide skips the dialog and always combines, and its operation type below is taken
            // from the active isolation rather than Unhide itself.
            if (data.op == VisualOperationEnum.Unhide)
                mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Combine;
            else
            {
                // Intersect and Combine fall through to the merge, and Override applies the new
                // operation alone without merging; any other result does nothing.
                var result = await ShowIsolateSelectOptionsDialogStrategy.ShowDialogAndSendStatistic(IsolateDialogProvider.GetSearchSetPreset());
                switch (result)
                {
                    case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Intersect:
                        mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Intersect;
                        break;
                    case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Combine:
                        mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Combine;
                        break;
                    case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Override:
                        ApplyVisualOperation(condition, data);
                        return;
                    default:
                        return;
                }
            }
            var smartSelection = ConditionOnSmartSelection(condition);
            var dataOp = data.op == VisualOperationEnum.Unhide ? activeIsolation.Op : data.op;
            var isolation = VisualOperation.UnsafeCreate(dataOp, smartSelection, data.color);
            // Both operations are merged by the chosen strategy under the project-or-app
            // cancellation token, and the single merged operation is applied keeping the current
            // selection.
            var combinedOperation = await HelperV5.CombineIsolateOperations(new List<VisualOperation> { activeIsolation, isolation }, mergeStrategy, ProjectHelperShared.ProjectOrAppCancellationToken);
            SingletonShared<IPlatformSpecific>.Instance.AppearanceProfiler_AddVisualOperations_WithBlockerUI(ListUtil.ToSingleItemList(combinedOperation), true);
        }

        /// <summary>
        /// Builds one visual operation from the selection and data and hands it to the platform
        /// appearance profiler with blocking UI.
        /// </summary>
        public static void ApplySmartSelection(SmartSelection smartSelection, VisualOpData data, bool preserveCurrentSelection)
        {
            var visualOperations = new List<VisualOperation>() { VisualOperation.SafeCreate(smartSelection, data) };
            SingletonShared<IPlatformSpecific>.Instance.AppearanceProfiler_AddVisualOperations_WithBlockerUI(visualOperations, preserveCurrentSelection);
        }

        static SmartSelection ConditionOnSmartSelection(ralveto.Project.Props5.Search.Condition condition) => new SmartSelection(ralveto.Project.Props5.Search.SmartSelectionCondition.ModeEnum.Selected, new List<ralveto.Project.Props5.Search.Condition> { condition });

        #endregion Search Sets

        #region loading

        /// <summary>
        /// Returns null both when no loaded MarkerSearchSet matches the SetRef and when loading its
        /// data fails, so callers cannot tell these cases apart.
        /// </summary>
        public static async Task<Set> LoadSetBySetRefAsync(SetRef setRef, CancellationToken cancel)
        {
            MarkerSearchSet mss = searchSetAPI.GetLoaded(setRef, true);
            if (mss == null)
                return null;
            var result = await searchSetAPI.GetSetAsync(mss, cancel, true);
            if (result.result.IsOk)
            {
                return result.set;
            }
            return null;
        }

        #endregion // loading
    }
}
