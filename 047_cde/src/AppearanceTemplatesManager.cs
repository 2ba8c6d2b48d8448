/*
 * AppearanceTemplatesManager tracks the project's home appearance set and the last applied set,
 * keeping them in step with the appearance-set API and with project switches, and raises events
 * whenever either field changes. Applying a set goes through SceneOperationsQueue: the set's
 * visual operations are fetched from SceneBuilder, optionally wrapped with extra operations, and
 * set on the scene. A separate path gathers the operations of several sets and adds them all in
 * one call. The extension methods compare a set against the manager's fields by reference.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using ralveto;

public class AppearanceTemplatesManager
{
    public static AppearanceTemplatesManager Instance => aux.LSingleton<AppearanceTemplatesManager>.Instance;

    public AppearSet HomeSet { get; private set; } = null;
    public AppearSet LastUsedSet { get; private set; } = null;
    private Guid HomeSetGUID => HomeSet?.GUID ?? Guid.Empty;
    private MarkerAPI.AppearSetsAPI api => Marker.api.AppearSets;

    public event Action<AppearSet> OnStartApplyingAppearSet;
    public event Action<AppearSet> OnFieldHomeSetChanged;
    public event Action<AppearSet> OnFieldLastUsedSetChanged;

    /// <summary>
    /// The home set is read from the API right away only if a project is already loaded; otherwise
    /// it waits for the project-change event. The home-change lambda ignores its argument and
    /// rereads the GUID via ReloadHomeSet.
    /// </summary>
    public AppearanceTemplatesManager()
    {
        LoadedProject.OnProjectWasChanged += LoadedProjectChangedHandler;
        if (LoadedProject.Instance != null)
            ReloadHomeSet();

        api.OnDeleted += API_DeletedHandler;
        api.OnHomeChanged += (guid) => ReloadHomeSet();
    }

    /// <summary>
    /// Compares references, so assigning the same set again raises no event.
    /// </summary>
    public void SetAppearSetAsLastUsed(AppearSet set)
    {
        if (LastUsedSet != set)
        {
            LastUsedSet = set;
            OnFieldLastUsedSetChanged?.Invoke(set);
        }
    }

    /// <summary>
    /// Callers that react to the API or to a project switch pass refreshAPI = false, so the value
    /// is not written back to the API it came from. Null is stored in the API as Guid.Empty.
    /// </summary>
    public void SetAppearSetAsHomeSet(AppearSet set, bool refreshAPI = true)
    {
        if (HomeSet != set)
        {
            HomeSet = set;

            // Refreshing guid into api.
            if (refreshAPI)
                api.SetHome(set?.GUID ?? Guid.Empty);

            // Refresh cache data and GUI.
            OnFieldHomeSetChanged?.Invoke(set);
        }
    }

    public void AddTemplatesOpsTo3D(List<AppearSet> sets)
    {
        if (SceneBuilder.Instance == null)
        {
            Debug.LogError("Can't get instance of scene builder");
            return;
        }

        SceneOperationsQueue.Instance.EnqueueThreadingOperation("Adding appearance template operation to 3d",
            token => AddAppearanceTemplatesOPsTo3DAsync(token, sets));
    }

    /// <summary>
    /// Sets are fetched in order and their operations concatenated. The first failure logs and
    /// aborts without adding anything, and a cancellation checked after each set also stops before
    /// any operations reach the scene.
    /// </summary>
    private async Task AddAppearanceTemplatesOPsTo3DAsync(CancellationToken cancelToken, List<AppearSet> sets)
    {
        var visualOps = new List<SceneBuilder.VisualOperation>();

        foreach (var set in sets)
        {
            var getOpsRes = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, set);
            if (!getOpsRes.resInfo.IsOk)
            {
                Debug.LogError("Can't get visual operations of " + set.Name + " set");
                return;
            }

            if (getOpsRes.visual_operations != null)
                visualOps.AddRange(getOpsRes.visual_operations);
            
            if (cancelToken.IsCancellationRequested)
                return;
        }

        var addToSceneRes = await HelperV5.AddVisualOperationsAsync(visualOps, true);
        if (addToSceneRes != SceneBuilder.TreeModelResult.Ok)
        {
            Debug.LogError("Can't add operation to 3d. Error : " + addToSceneRes);
            return;
        }
    }

    /// <summary>
    /// The result is only logged. Cancellation by the user is not treated as an error, and any
    /// other non-Ok result is logged.
    /// </summary>
    public async void ApplyAT_InBlokingUI(AppearSet appearanceSet, bool preserveCurrentSelection)
    {
        var res  = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Apply AT", (cancel) => ApplyAppearanceSet(appearanceSet, cancel, preserveCurrentSelection));

        if (res != SceneBuilder.TreeModelResult.Ok && res != SceneBuilder.TreeModelResult.UserCancel)
            Debug.LogError(string.Format("Can't ApplyLastUsedAppearance. Error: {0}", res));
    }

    public async Task<SceneBuilder.TreeModelResult> ApplyAppearanceSet(AppearSet appearSet, CancellationToken cancelToken, bool preserveCurrentSelection, HelperV5.ExtraVOPs extras = null)
    {
        // The start event fires and the set becomes last used before its operations are fetched,
        // so it stays last used even if fetching fails or is cancelled.
        OnStartApplyingAppearSet?.Invoke(appearSet);

        SetAppearSetAsLastUsed(appearSet);
       
        var getVisualOpsRes = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, appearSet);

        if (getVisualOpsRes.resInfo.IsOk && !cancelToken.IsCancellationRequested)
        {
            // Order is the extras' before operations, then the set's own, then the extras' after
            // operations, with any null part omitted from the list.
            var allVisualOps = HelperV5.CombineVisualOperationsIntoOneNotNullList(extras?.before, getVisualOpsRes.visual_operations, extras?.after);
            return await HelperV5.SetVisualOperationsAsync(false, cancelToken, allVisualOps, preserveCurrentSelection);
        }

        // Reached when fetching failed or the token was cancelled; cancellation takes precedence
        // and is reported as UserCancel.
        return cancelToken.IsCancellationRequested ? SceneBuilder.TreeModelResult.UserCancel : SceneBuilder.TreeModelResult.UnexpectedError;
    }

    private void LoadedProjectChangedHandler(Project from, Project to)
    {
        // Clean last used set, which might be from another project.
        if (to != null)
        {
            SetAppearSetAsLastUsed(null);
            ReloadHomeSet();
            return;
        }

        // No project is loaded, so both fields are cleared without writing an empty home GUID to
        // the API.
        SetAppearSetAsHomeSet(null, false);
        SetAppearSetAsLastUsed(null);
    }

    private void API_DeletedHandler(List<AppearSet> sets)
    {
        // Reset last used if it was deleted from cache.
        if (LastUsedSet != null && sets.Contains(LastUsedSet))
            SetAppearSetAsLastUsed(null);
    }

    /// <summary>
    /// Returns early when the GUID is unchanged, so no event fires. Guid.Empty clears the home set;
    /// any other GUID is resolved among the sets already loaded by the API.
    /// </summary>
    private void ReloadHomeSet()
    {
        Guid newSetGuid = api.GetHomeGuid();
        if (HomeSetGUID == newSetGuid)
            return;

        if (newSetGuid == Guid.Empty)
        {
            SetAppearSetAsHomeSet(null, false);
            return;
        }

        var newSet = Marker.api.AppearSets.GetLoaded(newSetGuid);
        SetAppearSetAsHomeSet(newSet, false);
    }
}

public static class AppearanceTemplatesExtension
{
    /// <summary>
    /// Accesses the singleton on every call and compares by reference, so only the exact instance
    /// the manager holds counts as home or last used.
    /// </summary>
    public static bool IsHomeSet(this AppearSet set) => AppearanceTemplatesManager.Instance.HomeSet == set;
    public static bool IsLastUsedSet(this AppearSet set) => AppearanceTemplatesManager.Instance.LastUsedSet == set;
}
