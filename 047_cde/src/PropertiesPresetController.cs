/*
 * Keeps an in-memory list of properties presets in step with the vim FavoriteAttribs API, and
 * tracks which preset is current. Writes go out through api.Add, Change and Delete. The list is
 * rebuilt or patched only in the API event handlers, which then raise this controller's OnAdd,
 * OnChanged, OnRemove or OnPresetsReloaded events. The shared DefaultPreset is added by
 * ReloadPresetsList and kept first by SortPresetList. When the user picks a preset, its GUID is
 * stored in the project's prefs, and it is restored after a reload, project change, sync or
 * reorder.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using ralveto.db;
using static vim.MarkerAPI;

public class PropertiesPresetController
{
    public enum eNewSetBasedOnCaption
    {
        NONE,
        SHARED,
        DEFAULT
    }

    /// <summary>
    /// Prefs key holding the 16 bytes from Guid.ToByteArray of the last preset the user selected.
    /// The key is deleted when the default preset is selected.
    /// </summary>
    private readonly string SaveKeySavedPreset = "PropertiesPreset_saved_preset";

    #region Public vars

    public static PropertiesPresetController Instance { get { return LSingleton<PropertiesPresetController>.Instance; } }

    public List<PropertiesPresetData> PresetList { get; } = new List<PropertiesPresetData>();
    /// <summary>
    /// Returns the last element in list order, which after sorting is the alphabetically last
    /// non-default preset. Returns null only while the list is empty.
    /// </summary>
    public PropertiesPresetData LastPreset { get { return PresetList.Count == 0 ? null : PresetList[PresetList.Count - 1]; } }
    /// <summary>
    /// Reads fall back to DefaultPreset whenever the field is null, so assigning null resets the
    /// selection to the default on the next read.
    /// </summary>
    public PropertiesPresetData CurrentPreset { get { return currentPreset ?? (currentPreset = DefaultPreset); } set { currentPreset = value; } }
    public PropertiesPresetData DefaultPreset { get { return PropertiesPresetData.DefaultPreset; } }
    #endregion

    private PropertiesPresetData currentPreset;
    /// <summary>
    /// Reusable list used only by SaveNewPreset. It is cleared before and after each use.
    /// </summary>
    private readonly List<vim.FavoriteAttrib> favAttribsBuffer = new List<vim.FavoriteAttrib>();
    /// <summary>
    /// Shared scratch list passed to OnAdd, OnRemove and some OnChanged calls. Most handlers clear
    /// it right after invoking, so a listener that keeps the list must copy it.
    /// </summary>
    private readonly List<PropertiesPresetData> presetsBuffer = new List<PropertiesPresetData>();

    private readonly FavoriteAttribsAPI api = vim.Marker.api.FavoriteAttribs;

    #region Events
    public event Action OnPresetsReloaded;
    public event Action<List<PropertiesPresetData>> OnAdd;
    public event Action<List<PropertiesPresetData>> OnRemove;
    public event Action<List<PropertiesPresetData>> OnChanged;
    public event Action OnCurrentPresetChanged;
    public event Action OnPresetSelected;
    #endregion

    /// <summary>
    /// Subscribes to API, project, scene and language events for the controller's lifetime. The
    /// first load happens here only if a project is already open; otherwise LoadedProject_OnChanged
    /// does it later.
    /// </summary>
    public PropertiesPresetController()
    {
        api.OnAdded += API_OnPresetsAdded;
        api.OnChanged += API_OnPresetsChanged;
        api.OnDeleted += API_OnPresetsDeleted;
        api.OnReordered += API_OnPresetsReordered;
        api.OnSynced += API_OnPresetsSynced;

        LoadedProject.OnProjectWasChanged += LoadedProject_OnChanged;
        SceneLoader.Instance.SceneLoaded += SceneLoaded_OnSceneLoaded;
        SettingsServiceBase.Instance.CurrentSettings.CurrentLanguage.OnChanged += (langId) =>
        {
            OnChangeLanguageHandler();
        };

        if (LoadedProject.Instance != null)
        {
            ReloadPresetsList();
            LoadLastUsedPreset();
        }
    }

    /// <summary>
    /// Renames the default preset to the current language's text. OnCurrentPresetChanged is raised
    /// only if the field, not the lazy property, already holds the default preset.
    /// </summary>
    private void OnChangeLanguageHandler()
    {
        DefaultPreset.Name = UserText.Default;

        if (currentPreset == DefaultPreset)
        {
            OnCurrentPresetChanged?.Invoke();
        }

        OnChanged?.Invoke(new List<PropertiesPresetData>() { DefaultPreset });
    }

    /// <summary>
    /// Builds the attribute list from the base preset's attributes followed by addAttribs, saves it
    /// through the API and selects it. The callback runs only if the new GUID is already in
    /// PresetList when SaveNewPreset returns, which depends on API_OnPresetsAdded having run by
    /// then.
    /// </summary>
    public void CreateNewPreset(string name, bool isShared, PropertiesPresetData basePreset = null, Action<PropertiesPresetData> onCreateCallback = null, List<Project.Props5.AttribValue> addAttribs = null)
    {
        List<vim.FavoriteAttrib.Attrib> attribs = new List<vim.FavoriteAttrib.Attrib>();

        if (basePreset != null && basePreset.attribs != null)
        {
            attribs.AddRange(basePreset.attribs);
        }

        if (addAttribs != null)
        {
            addAttribs.ForEach(a => attribs.Add(new vim.FavoriteAttrib.Attrib(a.Attrib)));
        }

        var preset = new PropertiesPresetData(name, attribs);
        preset.IsShared = isShared;
        SaveNewPreset(preset, true);

        // preset.GUID may have been replaced inside ToVimFavAttrib, so this looks up the GUID the
        // API actually received.
        if (PresetList.Exists(p => p.GUID == preset.GUID))
        {
            onCreateCallback?.Invoke(preset);
        }
    }


    /// <summary>
    /// Strips matching user attributes from every editable preset and sends only the presets that
    /// lost at least one attribute. If none changed, TryUpdatePresets gets an empty list and makes
    /// no API call.
    /// </summary>
    public void RemoveUserPropertiesFromPresets(List<UserAttrib> attList)
    {
        // A set, so a preset is queued once no matter how many attributes it lost.
        HashSet<PropertiesPresetData> nonDefaultPresets = new HashSet<PropertiesPresetData>();

        foreach (PropertiesPresetData presetData in PresetList)
        {
            if (presetData.CanBeEdited)
            {
                bool updated = presetData.attribs.RemoveAll((attrib) => attList.Any((att) => IsUserAttribMatch(attrib, att))) > 0;

                if (updated)
                {
                    nonDefaultPresets.Add(presetData);
                }
            }
        }

        TryUpdatePresets(new List<PropertiesPresetData>(nonDefaultPresets));
    }

    /// <summary>
    /// Matches on internal category and property name only, ignoring display names.
    /// </summary>
    static bool IsUserAttribMatch(vim.FavoriteAttrib.Attrib attrib, UserAttrib att)
    {
        return attrib.category_name == att.category_name && attrib.name == att.name;
    }

    /// <summary>
    /// Re-derives display names from the new user categories. Only presets whose names actually
    /// changed are cleared of IsDirty and pushed to the API. The current preset also raises
    /// OnCurrentPresetChanged.
    /// </summary>
    public void OnUserPropsRefreshed(List<Project.Props5.Search.PropertyCondition.NameType> userCategories)
    {
        presetsBuffer.Clear();
        foreach (PropertiesPresetData presetData in PresetList)
        {
            presetData.RefreshPropertiesNameAndCategories(userCategories);

            if (presetData.IsDirty)
            {
                presetData.IsDirty = false;

                presetsBuffer.Add(presetData);

                if (presetData.GUID == CurrentPreset.GUID)
                {
                    OnCurrentPresetChanged?.Invoke();
                }
            }
        }

        if (presetsBuffer.Count > 0)
        {
            TryUpdatePresets(presetsBuffer);
            presetsBuffer.Clear();
        }
    }

    public PropertiesPresetData GetCopyOfPreset(PropertiesPresetData target)
    {
        // The copy gets a new GUID from the constructor and is not sent to the API or added to
        // PresetList here.
        PropertiesPresetData copy = new PropertiesPresetData(target.Name + "(Copy)", new List<vim.FavoriteAttrib.Attrib>(target.attribs));
        return copy;
    }

    /// <summary>
    /// Rebuilds the whole list from the API's loaded presets, with DefaultPreset added before
    /// sorting. Callers follow it with LoadLastUsedPreset, because the old CurrentPreset object is
    /// no longer in the list.
    /// </summary>
    private void ReloadPresetsList()
    {
        api.GetAllLoaded(out List<vim.FavoriteAttrib> list);

        PresetList.Clear();
        PresetList.Add(DefaultPreset);

        foreach (vim.FavoriteAttrib vimFavAtt in list)
        {
            var data = new PropertiesPresetData(vimFavAtt);
            PresetList.Add(data);
        }

        SortPresetList();

        OnPresetsReloaded?.Invoke();
    }

    private void API_OnPresetsSynced()
    {
        ReloadPresetsList();
        LoadLastUsedPreset();
    }

    private void API_OnPresetsReordered()
    {
        ReloadPresetsList();
        LoadLastUsedPreset();
    }

    private void SortPresetList()
    {
        // The default preset sorts before everything else, and other presets order by
        // string.CompareTo on Name. For example, comparing default with "Alpha" gives -1, so
        // default stays first.
        PresetList.Sort((a, b) => a != DefaultPreset ? b != DefaultPreset ? a.Name.CompareTo(b.Name) : 1 : -1);
    }

    /// <summary>
    /// Removes local presets whose GUID appears in the deleted list. If the current one is deleted,
    /// the selection moves to the default, and since that counts as a user choice the prefs key is
    /// deleted.
    /// </summary>
    private void API_OnPresetsDeleted(List<vim.FavoriteAttrib> list)
    {
        presetsBuffer.Clear();
        for (int i = 0; i < PresetList.Count; i++)
        {
            if (list.Find(f => f.GUID == PresetList[i].GUID) != null)
            {
                if (PresetList[i].GUID == this.CurrentPreset.GUID)
                {
                    SelectPreset(DefaultPreset, true);
                }

                presetsBuffer.Add(PresetList[i]);
                // Stepping i back after RemoveAt keeps the loop from skipping the element that
                // slid into this index.
                PresetList.RemoveAt(i--);
            }
        }

        OnRemove?.Invoke(presetsBuffer);

        presetsBuffer.Clear();
    }

    /// <summary>
    /// Copies the API data into the matching local objects in place, so references held by
    /// listeners stay valid. GUIDs not in PresetList are ignored.
    /// </summary>
    private void API_OnPresetsChanged(List<vim.FavoriteAttrib> list)
    {
        presetsBuffer.Clear();
        foreach (var preset in list)
        {
            PropertiesPresetData savedPreset = PresetList.Find(f => f.GUID == preset.GUID);

            if (savedPreset != null)
            {
                presetsBuffer.Add(savedPreset);
                savedPreset.ApplyData(preset);

                if (savedPreset.GUID == this.CurrentPreset.GUID)
                {
                    CurrentPreset_Updated();
                }
            }
        }
        OnChanged?.Invoke(presetsBuffer);
    }

    /// <summary>
    /// Wraps each added API preset and appends it. OnAdd fires before sorting, so listeners see the
    /// new items at the end of PresetList.
    /// </summary>
    private void API_OnPresetsAdded(List<vim.FavoriteAttrib> obj)
    {
        presetsBuffer.Clear();
        foreach (vim.FavoriteAttrib favAtt in obj)
        {
            var pimpApp = new PropertiesPresetData(favAtt);
            PresetList.Add(pimpApp);
            presetsBuffer.Add(pimpApp);
        }
        OnAdd?.Invoke(presetsBuffer);

        presetsBuffer.Clear();

        SortPresetList();
    }

    /// <summary>
    /// Refills the default preset's attributes asynchronously after a scene loads. On success,
    /// listeners are told the default changed, and also that the current preset changed if the
    /// default is current.
    /// </summary>
    private void SceneLoaded_OnSceneLoaded()
    {
        PropertiesPresetData.TryBuildDefaultPreset((done) =>
        {
            if (done)
            {
                if (CurrentPreset == DefaultPreset)
                {
                    OnCurrentPresetChanged?.Invoke();
                }

                presetsBuffer.Clear();
                presetsBuffer.Add(DefaultPreset);

                OnChanged?.Invoke(presetsBuffer);
                presetsBuffer.Clear();
            }
            else
            {
                UnityEngine.Debug.LogError("Can't build default preset");
            }
        });
    }

    /// <summary>
    /// A switch to no project leaves the old list and selection untouched.
    /// </summary>
    private void LoadedProject_OnChanged(Project from, Project to)
    {
        if (to != null)
        {
            ReloadPresetsList();
            LoadLastUsedPreset();
        }
    }

    #region Save / Load preset working
    /// <summary>
    /// Selects the preset whose GUID is stored in the project's prefs, falling back to the default
    /// preset when nothing is stored or that GUID is no longer in PresetList. Selections here pass
    /// byUser false, so loading never rewrites the prefs. Does nothing without a loaded project.
    /// </summary>
    private void LoadLastUsedPreset()
    {
        if (LoadedProject.Instance is Project project)
        {
            byte[] defaultBytes = Guid.Empty.ToByteArray();
            byte[] loadedBytes = project.GetPrefsBytes(SaveKeySavedPreset, defaultBytes);

            //Return default if no data in project
            if (loadedBytes == defaultBytes)
            {
                SelectPreset(DefaultPreset, false);
                return;
            }

            // new Guid(byte[]) requires exactly 16 bytes, matching what
            // SaveCurrentPresetAsLastUsed writes.
            Guid savedPresetGUID = new Guid(loadedBytes);

            //Try select saved preset
            PropertiesPresetData loadedPreset = PresetList.Find(p => p.GUID.Equals(savedPresetGUID));

            //Return loaded
            if (loadedPreset != null)
            {
                SelectPreset(loadedPreset, false);
                return;
            }

            //Return default if no loaded was found
            SelectPreset(DefaultPreset, false);
        }
    }

    /// <summary>
    /// Skipped entirely while project change operations are disabled. Because the default preset is
    /// stored as a deleted key, the load then falls back to the default.
    /// </summary>
    private void SaveCurrentPresetAsLastUsed()
    {
        if (!LoadedProject.AllChangeOperationsDisabled())
        {
            PropertiesPresetData savePreset = CurrentPreset;
            Project project = LoadedProject.Instance;
            if (savePreset == null || savePreset == DefaultPreset)
            {
                project.DeletePrefsKey(SaveKeySavedPreset);
            }
            else
            {
                Guid guid = savePreset.GUID;
                byte[] bytes = guid.ToByteArray();
                project.SetPrefsBytes(SaveKeySavedPreset, bytes);
            }
        }
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Converts and adds all presets in one API call; on error it only logs. With selectNewPreset,
    /// the first preset in the input is looked up by its GUID after conversion and selected as a
    /// user choice.
    /// </summary>
    public void AddPresets(List<PropertiesPresetData> presets, bool selectNewPreset = false)
    {
        List<vim.FavoriteAttrib> favAttribs = new List<vim.FavoriteAttrib>();

        foreach (var preset in presets)
        {
            favAttribs.Add(preset.ToVimFavAttrib());
        }

        ResultInfo result = api.Add(favAttribs);
        if (!result.IsOk)
        {
            UnityEngine.Debug.LogError($"Error with adding new preset. {result}");
            return;
        }

        if (selectNewPreset)
        {
            PropertiesPresetData newPreset = PresetList.Find(p => p.GUID.Equals(presets[0].GUID));
            SelectPreset(newPreset, true);
        }
    }

    public void AddPropertyToCurrentPreset(List<Project.Props5.AttribValue> attribs)
    {
        AddPropertyToPreset(attribs, CurrentPreset);
    }

    /// <summary>
    /// Appends attribute values not already present by IsFavAttribEqualsToAttribBase. It only
    /// changes the local object and makes no API call, so the change stays local until
    /// TryUpdatePresets is called.
    /// </summary>
    public void AddPropertyToPreset(List<Project.Props5.AttribValue> attribs, PropertiesPresetData preset)
    {
        if (preset.attribs == null)
        {
            preset.attribs = new List<vim.FavoriteAttrib.Attrib>();
        }

        foreach (var att in attribs.Select(attValue => attValue.Attrib))
        {
            if (!preset.HasProp(att))
            {
                preset.attribs.Add(new vim.FavoriteAttrib.Attrib(att));
            }
        }
    }

    /// <summary>
    /// Pushes local edits to the API. API_OnPresetsChanged then applies them back and notifies
    /// listeners. An empty input makes no call, and failures are only logged.
    /// </summary>
    public void TryUpdatePresets(List<PropertiesPresetData> presets)
    {
        List<vim.FavoriteAttrib> favAttribs = new List<vim.FavoriteAttrib>();

        foreach (var preset in presets)
        {
            favAttribs.Add(preset.ToVimFavAttrib());
        }

        if (favAttribs.Count > 0)
        {
            ResultInfo result = api.Change(favAttribs);
            if (!result.IsOk)
            {
                UnityEngine.Debug.LogError($"Error with updating preset. {result}");
            }
        }
    }

    /// <summary>
    /// Deletes through the API. Local removal and reselection happen in API_OnPresetsDeleted.
    /// </summary>
    public void RemovePresets(List<PropertiesPresetData> presets)
    {
        List<vim.FavoriteAttrib> favAttribs = new List<vim.FavoriteAttrib>();

        foreach (var preset in presets)
        {
            favAttribs.Add(preset.ToVimFavAttrib());
        }

        if (favAttribs.Count > 0)
        {
            ResultInfo result = api.Delete(favAttribs);
            if (!result.IsOk)
            {
                UnityEngine.Debug.LogError($"Error with removing preset. {result}");
            }
        }
    }

    /// <summary>
    /// Sets the current preset and raises OnPresetSelected. Only user-driven selections are
    /// persisted to the project's prefs.
    /// </summary>
    public void SelectPreset(PropertiesPresetData preset, bool byUser)
    {
        CurrentPreset = preset;

        if (byUser)
        {
            SaveCurrentPresetAsLastUsed();
        }

        OnPresetSelected?.Invoke();
    }

    private void CurrentPreset_Updated()
    {
        OnCurrentPresetChanged?.Invoke();
    }

    /// <summary>
    /// Removes duplicate attributes from the caller's preset in place, then adds it through the
    /// API. Selection succeeds only if the add has already put the preset into PresetList.
    /// </summary>
    public void SaveNewPreset(PropertiesPresetData preset, bool selectIt = false)
    {
        favAttribsBuffer.Clear();

        RemoveAllDuplicatesFromPreset(preset);

        favAttribsBuffer.Add(preset.ToVimFavAttrib());
        AddFavAttribs(favAttribsBuffer);

        if (selectIt)
        {
            PropertiesPresetData newPreset = PresetList.Find(p => p.GUID == preset.GUID);
            if (newPreset != null)
            {
                SelectPreset(newPreset, true);
            }
        }

        favAttribsBuffer.Clear();
    }

    #region Helpers
    /// <summary>
    /// Scans from the end and keeps the first copy seen, which is the last occurrence. For example,
    /// [A, B, A2] where A2 equals A on all four names ends as [B, A2].
    /// </summary>
    public void RemoveAllDuplicatesFromPreset(PropertiesPresetData preset)
    {
        List<vim.FavoriteAttrib.Attrib> attribs = new List<vim.FavoriteAttrib.Attrib>();

        for (int i = preset.attribs.Count - 1; i >= 0; i--)
        {
            var current = preset.attribs[i];
            if (attribs.FindIndex(a => a.category_display_name == current.category_display_name &&
                                          a.category_name == current.category_name &&
                                          a.display_name == current.display_name &&
                                          a.name == current.name) != -1)
            {
                preset.attribs.RemoveAt(i);
                continue;
            }

            attribs.Add(current);
        }
    }

    public void AddFavAttribs(List<vim.FavoriteAttrib> list)
    {
        ResultInfo result = api.Add(list);
        if (!result.IsOk)
        {
            UnityEngine.Debug.LogError("Can't add that favAttribs");
        }
    }

    /// <summary>
    /// Does nothing for non-editable presets such as the default. Pass callUpdatePreset false to
    /// batch several removals before a single TryUpdatePresets.
    /// </summary>
    public void RemoveAttribFromCurrentPreset(AttribBase attr, bool callUpdatePreset)
    {
        if (CurrentPreset.CanBeEdited)
        {
            CurrentPreset.attribs.RemoveAll(a => IsFavAttribEqualsToAttribBase(a, attr));

            if (callUpdatePreset)
            {
                TryUpdatePresets(new List<PropertiesPresetData> { CurrentPreset });
            }
        }
    }

    /// <summary>
    /// User attributes are compared without display names, since RefreshPropertiesNameAndCategories
    /// rewrites those. Other attributes must match on all names and the value type.
    /// </summary>
    public static bool IsFavAttribEqualsToAttribBase(vim.FavoriteAttrib.Attrib favAtt, AttribBase att)
    {
        if (att is UserAttrib uatt)
        {
            return  favAtt.name == att.name &&
                    favAtt.category_name == att.category_name &&
                    favAtt.value_type == att.value_type;
        }
        else
        {
            return  favAtt.name == att.name &&
                    favAtt.display_name == att.display_name &&
                    favAtt.category_name == att.category_name &&
                    favAtt.category_display_name == att.category_display_name &&
                    favAtt.value_type == att.value_type;
        }
    }
    #endregion

    #endregion

    #region Other properties

    /// <summary>
    /// Requires a loaded, non-local project with the preset-share operation enabled.
    /// </summary>
    public bool HasRightsToChangeOrShareSharedPresets => LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.VIM_MARKER_PROPERTY_PRESET_SHARE, true) && !LoadedProject.Instance.IsLocal;

    /// <summary>
    /// Editable presets that are not shared can always be managed; shared ones also need share
    /// rights.
    /// </summary>
    public bool CanManageCurrentPreset => CurrentPreset.CanBeEdited && (!CurrentPreset.IsShared || HasRightsToChangeOrShareSharedPresets);

    public bool CanShareCurrentPreset => CurrentPreset.CanBeEdited && HasRightsToChangeOrShareSharedPresets;

    #endregion
}
