/*
 * Keeps an in-memory mirror of the marker presets as stamps and categories, and notifies listeners
 * when it changes. The constructor creates the catch-all no-category and subscribes to preset add,
 * change and delete events, workflow syncs and team changes. Folder presets become categories, and
 * node presets with an abbreviation become stamps filed under their parent folder or the
 * no-category. Every handler edits the shared stampsList and categoriesList, and the no-category
 * stays in categoriesList, moved last after each batch of categories.
 */
using aux;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using services;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using vim;

public partial class Stamps : IStampExistsChecker {
    public event System.Action OnChanged;
    public event System.Action OnRecentChanged;
    public List<StampType> GetStamps() {
        return stampsList;
    }
    /// <summary>
    /// Yields stamps grouped in category order, so stamps without a folder come last once the
    /// no-category has been moved to the end.
    /// </summary>
    public IEnumerable<StampType> GetStampsSortedByCategory() {
        return categoriesList.SelectMany(cat => cat.GetStamps);
    }
    public List<StampsCategory> GetCategories() {
        return categoriesList;
    }

    /// <summary>
    /// A flat list of every stamp, re-sorted by StampsHelperShared.SortStampsList after each batch
    /// is added.
    /// </summary>
    private List<StampType> stampsList = new List<StampType>();
    private List<StampsCategory> categoriesList = new List<StampsCategory>();

    private StampsCategory noCategory;
    public RecentStamps recentStamps = new RecentStamps();

    public Stamps() {
        CreateNoCategory();

        Marker.api.Presets.OnAdded += Presets_OnAdded;
        Marker.api.Presets.OnChanged += Presets_OnChanged;
        Marker.api.Presets.OnDeleted += Presets_OnDeleted;
        Marker.api.OnWorkflowSynced += WorkflowSyncedEventHandler;
        Singleton<AccountController>.Instance.TeamChanged += Accounts_OnTeamChanged;
    }

    public void Clear() {
        bool recentChanged;
        // Clear always raises OnRecentChanged, whereas Reload raises it only when removal actually
        // changed the recent list.
        Clear(out recentChanged);

        OnChanged?.Invoke();
        OnRecentChanged?.Invoke();
    }

    public void Reload(List<MarkerPreset> markerPresets) {
        bool recentChanged;
        Clear(out recentChanged);

        // Categories must be added before stamps, because each new stamp looks up its parent
        // folder by GUID. In the reverse order every stamp would land in the no-category.
        AddCategories(markerPresets);
        AddStamps(markerPresets);

        OnChanged?.Invoke();
        if (recentChanged && OnRecentChanged != null) {
            OnRecentChanged();
        }
    }

    public void MoveStampToCategory(StampType stamp, StampsCategory category) {
        if (stamp != null && category != null) {
            Guid guid;
            // A category whose TryGetGuid fails is written as Guid.Empty.
            if (!category.TryGetGuid(out guid)) {
                guid = Guid.Empty;
            }
            var p = stamp.vimStampData;
            // No local list is edited here. Only Presets_OnChanged updates stamp.category, when
            // the changed preset's parent no longer matches.
            if (p.ParentGUID != guid) {
                p.ParentGUID = guid;
                StampsHelperShared.ApplyPresetChanges(p);
            }
        }
    }

    public bool HasStampOrCategoryCreatedByUser() {
        if (stampsList.Count > 0) {
            return true;
        }
        return categoriesList.Exists(cat => !cat.IsNoCategory);
    }

    public static string GetUserNameForExport(string userEmail) {
        // Example: if the name lookup returns N for email e, the result is "N (e)". A null or
        // empty email gives an empty string.
        if(string.IsNullOrEmpty(userEmail)) return string.Empty;

        return GetUserNameFromEMail(userEmail)+" ("+userEmail+")";
    }

    public static string GetUserNameFromEMail(string email) {
        return Singleton<AccountController>.Instance.GetUserName(email);
    }

    #region privates
    private void Clear(out bool recentChanged) {
        LSingleton<CopiedStamps>.Instance.Clear();

        // A copy is passed because RemoveStamps removes each stamp from stampsList while iterating
        // its argument.
        RemoveStamps(new List<StampType>(this.stampsList), out recentChanged);
        RemoveAllCategoriesButNoCategory();
    }

    private void Presets_OnAdded(List<MarkerPreset> markerPresets) {
        AddCategories(markerPresets);
        AddStamps(markerPresets);

        OnChanged?.Invoke();
    }

    private void Presets_OnChanged(List<MarkerPreset> markerPresets) {
        for (int i = 0; i < markerPresets.Count; i++) {
            var preset = markerPresets[i];
            // Changes only refresh existing stamps. A changed node preset with no matching stamp
            // is not added here, since stamps are created only on add or reload.
            if (preset.Role == MarkerPreset.NodeRole.Node) {
                var stamp = GetStampByGuid(preset.GUID);
                if (stamp != null) {
                    var category = GetNotNullCategoryForStamp(preset);
                    // The stamp is re-filed when its ParentGUID now points at another folder, or
                    // at none, which maps to the no-category.
                    if (stamp.category != category) {
                        SetStampCategory(stamp, category);
                    }
                    stamp.HandleStampDataChange();
                }
            }
            else if (preset.Role == MarkerPreset.NodeRole.Folder) {
                GetCategoryByGuid(preset.GUID)?.HandleDataChange();
            }
        }
        OnChanged?.Invoke();
    }

    private void Presets_OnDeleted(List<MarkerPreset> markerPresets) {
        var toRemove = new List<StampType>();
        var toRemoveCategories = new List<StampsCategory>();
        for (int i = 0; i < markerPresets.Count; i++) {
            var preset = markerPresets[i];
            if (preset.Role == MarkerPreset.NodeRole.Node) {
                var stamp = GetStampByGuid(preset.GUID);
                if (stamp != null) {
                    toRemove.Add(stamp);
                }
            }
            else if (preset.Role == MarkerPreset.NodeRole.Folder) {
                var category = GetCategoryByGuid(preset.GUID);
                if (category != null) {
                    toRemoveCategories.Add(category);
                }
            }
        }
        // Stamps are removed before categories. RemoveCategory then moves any remaining stamps of
        // a deleted folder into the no-category instead of dropping them.
        bool recentChanged = false;
        RemoveStamps(toRemove, out recentChanged);
        foreach (var cat in toRemoveCategories) {
            RemoveCategory(cat, noCategory);
        }

        OnChanged?.Invoke();
        if (recentChanged && OnRecentChanged != null) {
            OnRecentChanged();
        }
    }

    private void Accounts_OnTeamChanged(List<ralveto.Project.TeamUser> teamUsers)
    {
        if (CheckPresetsBrokenStatusChanged() && OnChanged != null) { OnChanged(); }
    }

    public void HandleTagsChanged() {
        if (CheckPresetsBrokenStatusChanged())
        {
            OnChanged?.Invoke();
        }
    }

    /// <summary>
    /// Refreshes every stamp and category without stopping at the first difference, so all cached
    /// broken flags end up current. It returns true if any flag flipped.
    /// </summary>
    private bool CheckPresetsBrokenStatusChanged() {
        var presetsChanged = false;
        foreach (var stamp in stampsList) {
            var wasBroken = stamp.IsBroken;
            stamp.RefreshBrokenStatus();
            if (wasBroken != stamp.IsBroken) {
                presetsChanged = true;
            }
        }
        foreach (var category in categoriesList) {
            var wasBroken = category.IsBroken;
            category.RefreshBrokenStatus();
            if (wasBroken != category.IsBroken) {
                presetsChanged = true;
            }
        }
        return presetsChanged;
    }

    private StampsCategory GetNotNullCategoryForStamp(MarkerPreset stampPreset) {
        var category = GetCategoryByGuid(stampPreset.ParentGUID);
        if (category == null) {
            category = noCategory;
        }
        return category;
    }

    private void RemoveAllCategoriesButNoCategory() {
        // Iterates backwards because RemoveCategory removes entries from categoriesList during the
        // loop.
        for (int i = categoriesList.Count - 1; i >= 0; i--) {
            if (!categoriesList[i].IsNoCategory) {
                RemoveCategory(categoriesList[i], noCategory);
            }
        }
    }

    private void RemoveCategory(StampsCategory category, StampsCategory replacementCategoryForStamps) {
        // The stamps are copied first, because SetStampCategory removes each one from this
        // category's own list.
        foreach (var stamp in new List<StampType>(category.GetStamps)) {
            SetStampCategory(stamp, replacementCategoryForStamps);
        }
        categoriesList.Remove(category);
    }

    private void RemoveStamps(List<StampType> stamps, out bool recentChanged) {
        recentChanged = false;
        foreach (var stamp in stamps) {
            RemoveStamp(stamp, stamp.category);
            // The non-short-circuit | makes recentStamps.RemoveStamp run for every stamp, even
            // after an earlier one already reported a change.
            recentChanged = recentChanged | recentStamps.RemoveStamp(stamp);
        }
    }
    #endregion

    public bool IsExistsAbreviation(string abr) {
        return stampsList.Exists(st => st.ABR == abr);
    }

    public StampType GetStampByGuid(Guid guid) {
        return stampsList.Find(st => st.GUID == guid);
    }

    /// <summary>
    /// Compares against Guid.ToString(), the lowercase hyphenated form, so braced or uppercase
    /// strings never match.
    /// </summary>
    public StampType GetStampByGuid(string guid) {
        return stampsList.Find(st => st.GUID.ToString() == guid);
    }

    public StampsCategory GetCategoryByGuid(Guid guid) {
        return categoriesList.Find(ct => ct.IsSameGuid(guid));
    }

    /// <summary>
    /// A linear scan that returns the first stamp with an equal abbreviation, or null.
    /// </summary>
    public StampType GetStampByABR(string abr) {
        for (int i = 0; i < stampsList.Count; i++) {
            var stamp = stampsList[i];
            if (stamp.ABR == abr) {
                return stamp;
            }
        }
        return null;
    }
    #region category
    private void CreateNoCategory() {
        noCategory = new StampNoCategory(null);
        categoriesList.Add(noCategory);
    }

    private void AddCategories(List<MarkerPreset> markerPresets) {
        for (int i = 0; i < markerPresets.Count; i++) {
            var preset = markerPresets[i];
            if (preset.Role == MarkerPreset.NodeRole.Folder) {
                // A folder whose GUID is already present is logged and skipped, so the first
                // category is kept.
                if (GetCategoryByGuid(preset.GUID) == null) {
                    var category = new StampCategoryVim(preset);
                    categoriesList.Add(category);
                }
                else {
                    Debug.LogError("category with same ID already exists");
                }
            }
        }
        // Whatever position the sort gives the no-category, PutNoCategoryLast moves it back to the
        // end.
        StampsHelperShared.SortCategoryList(categoriesList);
        PutNoCategoryLast();
    }

    private void PutNoCategoryLast() {
        var index = categoriesList.FindIndex(cat => cat == noCategory);
        // Example: [none, A, B] has the no-category at index 0, so it is removed and appended,
        // giving [A, B, none].
        if (index >= 0 && index != categoriesList.Count - 1) {
            categoriesList.RemoveAt(index);
            categoriesList.Add(noCategory);
        }
    }

    private void SetStampCategory(StampType stamp, StampsCategory category) {
        RemoveStampFromCategory(stamp);
        category.AddStamp(stamp);
        stamp.ChangeCategory(category);
    }
    #endregion

    #region stamp
    private void AddStamps(List<MarkerPreset> markerPresets) {
        TypeHelperShared.EnsureCapacity(this.stampsList, markerPresets.Count);
        var affectedCategories = new HashSet<StampsCategory>(this.categoriesList.Count);
        for (int i = 0; i < markerPresets.Count; i++) {
            var presetInfo = markerPresets[i];
            // Node presets without an abbreviation are not treated as stamps and are skipped
            // without logging.
            if (presetInfo.Role == MarkerPreset.NodeRole.Node && !string.IsNullOrEmpty(presetInfo.StampAbbr)) {
                if (GetStampByGuid(presetInfo.GUID) == null) {
                    var category = GetNotNullCategoryForStamp(presetInfo);
                    var stamp = new StampType(presetInfo, category);
                    // Insertion is unsorted, and each affected category is sorted once after the
                    // loop instead of on every insert.
                    category.AddStamp(stamp, sort: false);
                    affectedCategories.Add(category);
                    this.stampsList.Add(stamp);
                }
                else {
                    Debug.LogError("stamp with same ID already exists");
                }
            }
        }
        foreach (var cat in affectedCategories) {
            cat.SortStamps();
        }
        StampsHelperShared.SortStampsList(this.stampsList);
    }

    private void RemoveStamp(StampType stamp, StampsCategory category) {
        RemoveStampFromCategory(stamp);
        this.stampsList.Remove(stamp);
    }

    private void RemoveStampFromCategory(StampType stamp) {
        stamp.category?.RemoveStamp(stamp);
    }
    #endregion

    private void WorkflowSyncedEventHandler() {
        if (categoriesList == null || categoriesList.Count == 0) {
            return;
        }

        var changed = false;

        foreach(var category in categoriesList) {
            if (category != null) {
                // The |= keeps calling every category's handler even after one reports a change,
                // and a single OnChanged is raised for all of them.
                changed |= category.WorkflowSycnedEventHandler();
            }
        }

        if (changed) {
            OnChanged?.Invoke();
        }
    }
}
