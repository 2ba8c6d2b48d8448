/*
 * Keeps a sorted list of SelectionPreset wrappers around the link presets held by the Marker
 * LinkPresets API, along with the selected preset and whether it has unsaved changes. The list is
 * loaded lazily on first access, then kept in step by the API's add, change and delete events. It
 * is emptied when the project changes and rebuilt when the open scene changes. Create, update,
 * rename and remove calls go through the API, and the resulting events update the local list.
 * SceneAndSchedulerHelper separately turns head, transform and date data into HeadData and display
 * strings.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;
using ralveto;
using ralveto.Utility;
using amazon.lib;
using LinkPresetsAPI = vim.MarkerAPI.LinkPresetsAPI;

namespace ui.screens.SceneAndScheduler
{
    public class LoadUnloadModelsManager
    {
        /// <summary>
        /// Shared instance from LSingleton; the constructor subscribes it to API, project and scene
        /// events.
        /// </summary>
        public static LoadUnloadModelsManager Instance => LSingleton<LoadUnloadModelsManager>.Instance;

        /// <summary>
        /// Reading this triggers a full reload when the list is not yet loaded.
        /// </summary>
        public List<SelectionPreset> PresetsList
        {
            get
            {
                if (!isListLoaded)
                {
                    ReloadPresetsList();
                }
                return allPresets;
            }
        }
        private bool isListLoaded;
        EventedProperty<bool> hasPresetsOnProject = new EventedProperty<bool>();
        public IGetEventedProperty<bool> HasPresetsOnProject => hasPresetsOnProject;
        List<SelectionPreset> allPresets = new List<SelectionPreset>();
        public SelectionPreset SelectedPreset { get; private set; }

        private MarkerAPI.LinkPresetsAPI api => vim.Marker.api.LinkPresets;
        private LoadUnloadComponent loadUnloadComponent => LSingleton<LoadUnloadComponent>.Instance;
        private SceneBuilder.ISceneProps props => SceneProps.Instance;

        public event Action<SelectionPreset> OnPresetSelected;
        public event Action OnCurrentPresetChanged;

        public LoadUnloadModelsManager()
        {
            api.OnAdded += API_OnAddedPreset;
            api.OnChanged += API_OnChangedPreset;
            api.OnDeleted += API_OnDeletedPreset;
            LoadedProject.OnProjectWasChanged += ProjectChangedHandler;
            SceneLoader.Instance.SceneOpenChanged += ReloadPresetsList;
        }

        public void TryToLoadPresetsList()
        {
            if (isListLoaded)
                return;

            ReloadPresetsList();
        }

        /// <summary>
        /// Rebuilds the list from the API and reselects the previous preset by GUID, and the
        /// selection becomes null if that preset is gone. SelectPreset resets IsChanged, so the
        /// unsaved-changes flag is restored afterward.
        /// </summary>
        void ReloadPresetsList()
        {
            var previous = SelectedPreset;
            allPresets.Clear();
            var loadedPresets = api.GetAllLoaded();

            AddPresetsList(loadedPresets);
            isListLoaded = true;
            if (previous != null)
            {
                var current = allPresets.Find(p => p.vimLinkPreset.GUID == previous.vimLinkPreset.GUID);
                SelectPreset(current);
                if (current != null && previous.IsChanged)
                    SetIsSelectedPresetChanged(true);
            }
        }

        /// <summary>
        /// Clears the Cache of each LinkPreset and wraps it, then re-sorts the whole list by name
        /// with NaturalOrderComparer and updates the has-presets flag.
        /// </summary>
        void AddPresetsList(IReadOnlyList<LinkPreset> presets)
        {
            presets.ForEach(p =>
            {
                p.Cache = null;
                var preset = new SelectionPreset()
                {
                    Name = p.Name,
                    vimLinkPreset = p
                };
                allPresets.Add(preset);
            });

            allPresets.Sort((a, b) => NaturalOrderComparer.Instance.Compare(a.Name, b.Name));

            hasPresetsOnProject.Value = allPresets.Count > 0;
        }

        /// <summary>
        /// Selecting any preset, null included, clears its unsaved flag and notifies listeners.
        /// </summary>
        public void SelectPreset(SelectionPreset preset)
        {
            SelectedPreset = preset;
            SetIsSelectedPresetChanged(false);
            OnPresetSelected?.Invoke(preset);
        }

        /// <summary>
        /// GenerateNewName is given every current name so that a taken name is not reused. Selected
        /// heads are gathered before props build the preset. The new wrapper is found by GUID only
        /// if the OnAdded handler has already added it; otherwise the selection becomes null.
        /// </summary>
        public void CreateNewPreset(string Name)
        {
            var existingNames = new List<string>();
            allPresets.ForEach(p =>
            {
                existingNames.Add(p.Name);
            });
            Name = aux.DocumentHelperShared.GenerateNewName(Name, existingNames);
            loadUnloadComponent.FillSelectedHeadsCoreArray();
            var preset = props.LinkPreset_Create(Name);
            api.Add(new List<LinkPreset>() { preset });
            SelectPreset(allPresets.Find(p => p.vimLinkPreset.GUID == preset.GUID));
        }

        /// <summary>
        /// Requires a selected preset: it rewrites that preset's LinkPreset from the current
        /// selected heads, pushes the change through the API and clears the unsaved flag.
        /// </summary>
        public void UpdateCurrentPreset()
        {
            loadUnloadComponent.FillSelectedHeadsCoreArray();
            props.LinkPreset_Update(SelectedPreset.vimLinkPreset);
            api.Change(new List<LinkPreset>() { SelectedPreset.vimLinkPreset });
            SetIsSelectedPresetChanged(false);
        }

        /// <summary>
        /// Renames the underlying LinkPreset in place; the wrapper's Name follows only through the
        /// change handler, which ignores events until the list is loaded.
        /// </summary>
        public void RenameSelectedPreset(string name)
        {
            SelectedPreset.vimLinkPreset.Name = name;
            api.Change(new List<LinkPreset>() { SelectedPreset.vimLinkPreset });
        }

        /// <summary>
        /// Only asks the API to delete; deselection and removal from the list happen in the delete
        /// handler.
        /// </summary>
        public void RemoveCurrentPreset()
        {
            api.Delete(new List<LinkPreset>() { SelectedPreset.vimLinkPreset });
        }

        /// <summary>
        /// Does nothing without a selection; otherwise it sets the flag and raises
        /// OnCurrentPresetChanged even when the value is unchanged.
        /// </summary>
        public void SetIsSelectedPresetChanged(bool value)
        {
            if (SelectedPreset != null)
            {
                SelectedPreset.IsChanged = value;
                OnCurrentPresetChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns to the unloaded state, so the next PresetsList read or TryToLoadPresetsList call
        /// reloads the list.
        /// </summary>
        void Clear()
        {
            allPresets.Clear();
            SelectPreset(null);
            hasPresetsOnProject.Value = false;
            isListLoaded = false;
        }

        #region Handlers

        void API_OnAddedPreset(IReadOnlyList<LinkPreset> presets)
        {
            // Events that arrive before the first load are ignored, since that load reads every
            // preset from the API anyway.
            if (!isListLoaded)
                return;

            AddPresetsList(presets);
        }

        void API_OnChangedPreset(IReadOnlyList<LinkPreset> presets)
        {
            if (!isListLoaded)
                return;

            presets.ForEach(vimPreset =>
            {
                var selectionPreset = allPresets.Find(p => p.vimLinkPreset.GUID == vimPreset.GUID);
                if (selectionPreset != null)
                {
                    selectionPreset.Name = vimPreset.Name;
                    selectionPreset.vimLinkPreset = vimPreset;
                    // The selected preset is reselected to push the new settings to listeners only
                    // when it has no unsaved edits, so local changes are not overwritten.
                    if (selectionPreset == SelectedPreset && !selectionPreset.IsChanged)
                    {
                        // update presets settings
                        SelectPreset(selectionPreset);
                    }
                }
            });
        }

        void API_OnDeletedPreset(IReadOnlyList<LinkPreset> presets)
        {
            if (!isListLoaded)
                return;

            presets.ForEach(vimPreset =>
            {
                var selectionPreset = allPresets.Find(p => p.vimLinkPreset.GUID == vimPreset.GUID);
                if (selectionPreset != null)
                {
                    // Deselects before removal so that listeners never hold a selection that has
                    // left the list.
                    if (selectionPreset == SelectedPreset)
                        SelectPreset(null);

                    allPresets.Remove(selectionPreset);
                }
            });
            hasPresetsOnProject.Value = allPresets.Count > 0;
        }

        void ProjectChangedHandler(ralveto.Project from, ralveto.Project to)
        {
            Clear();
        }

        #endregion
    }

    public static class SceneAndSchedulerHelper
    {
        public enum WindowState
        {
            SceneAndScheduler,
            LoadUnloadLinksByUser,
            LoadUnloadLinksBefore3D,
        }

        /// <summary>
        /// Sync date and user are filled only for non-local projects; local projects keep a default
        /// DateTime and empty strings. Transform and triangulation status are passed empty, and the
        /// source file fields are written through out parameters afterward.
        /// </summary>
        public static HeadData SpawnData(SceneBuilder.ICadHeadsData cadHeadsData, string evvirelName, Project.Props5.EntityID entity, SceneBuilder.IHeads heads, string positioningStr, string unitTransformStr)
        {
            bool isLocalProject = LoadedProject.Instance.IsLocal;
            var cadOrigin = cadHeadsData.OriginEvvirelName(entity);
            var exportedDT = cadHeadsData.LastExported(entity);
            var exportedDateStr = GetDateTimeString(exportedDT);
            var exportedBy = MarkersHelperShared.GetUserName(cadHeadsData.LastExportedBy(entity));
            DateTime syncedDT = default;
            var syncedDateStr = string.Empty;
            var syncedBy = string.Empty;
            if (!isLocalProject)
            {
                (syncedDT, syncedBy) = heads.HeadLastSynced(entity);
                syncedDateStr = GetDateTimeString(syncedDT);
                syncedBy = MarkersHelperShared.GetUserName(syncedBy);
            }
            var transform = string.Empty;
            var fileSizeStr = aux.TypeHelperShared.size2string(cadHeadsData.HeadFilesSize(entity));
            var triangulationStatus = string.Empty;
            var headInView = new HeadData(
                evvirelName,
                cadOrigin,
                exportedDateStr,
                exportedBy,
                syncedDateStr,
                syncedBy,
                fileSizeStr,
                positioningStr,
                unitTransformStr,
                transform,
                triangulationStatus,
                entity)
            {
                ExportedDT = exportedDT,
                SyncedDT = syncedDT
            };
            var compute = SceneProps.Instance;
            compute.GetSourceFileInfo(entity, out headInView.CadID, out headInView.HostAppId, out headInView.SourceFilePath, out headInView.ExternalUuid);
            headInView.SetEvvirelExportVersion(cadHeadsData.ExportVersion(entity));
            headInView.SetEvvirelID(cadHeadsData.EvvirelID(entity));
            return headInView;
        }

        public static string UnitTransformPositioningToString(vim.UnitTransform unitTransform)
        {
            // type stays null when there are no positionings, so the localized lookup receives
            // null. A custom type returns its stored name regardless.
            RefNullable<vim.PositioningType> type = null;
            if (unitTransform.positionings?.Count > 0)
                type = new RefNullable<vim.PositioningType>(unitTransform.positioning_type);
            return unitTransform.positioning_type == vim.PositioningType.custom
                ? unitTransform.positioning_name
                : PositioningLocalization.GetPositioningLocalizedString(type);
        }

        public static string UnitTransformToString(vim.UnitTransform unitTransform)
        {
            var originSuffixStr = UnitsConverter.FormatLengthToString(unitTransform.Origin.x, false);
            var originPrefixStr = UnitsConverter.FormatLengthToString(unitTransform.Origin.y, false);
            var originPostfixStr = UnitsConverter.FormatLengthToString(unitTransform.Origin.z, false);
            var originSuffixMeasurementUnitStr = UnitsConverter.GetCurrentUnitsSuffix(ralveto.db.AttribBase.ValueType.Length);
            var rotationVectorAxisStr = UnitsConverter.FormatAngleToString(unitTransform.rotationAngle, true);
            var rotationVectorPrefixStr = unitTransform.rotationVector.x.ToString();
            var rotationVectorPostfixStr = unitTransform.rotationVector.y.ToString();
            var rotationVectorLastStr = unitTransform.rotationVector.z.ToString();

            // Format arguments in order: origin x, y and z as lengths, the length unit suffix, the
            // rotation angle, then rotation vector x, y and z via plain ToString.
            return string.Format(UserText.SceneAndSchedulerV5_TransformColumn_Pattern, originSuffixStr, originPrefixStr, originPostfixStr, originSuffixMeasurementUnitStr, rotationVectorAxisStr, rotationVectorPrefixStr, rotationVectorPostfixStr, rotationVectorLastStr);
        }

        static string GetDateTimeString(DateTime dt)
        {
            // Converted to local time before the NoLocalConvert formatter is called; ToLocalTime
            // leaves a Local value unchanged and treats an Unspecified value as UTC.
            dt = dt.ToLocalTime();
            return MarkersHelperShared.GetDateTimeStringNoLocalConvert(dt, true, false);
        }

        public static ResultInfo RenameEntity(Project.Props5.EntityID entity, string newName, SceneBuilder.IHeads heads)
        {
            return heads.HeadSetAliasEvvirelName(entity, newName);
        }
    }
}
