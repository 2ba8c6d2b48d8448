/*
 * Holds the map's observable state: three persisted toggles, the selected level and a DBMediator
 * that mirrors the scene database's linked models, levels and grids. The constructor loads the
 * toggles from PlayerPrefs, then hooks each one so a change is written back and OnWasChanged
 * fires. When a scene root exists it also subscribes UpdateModel to the scene manager's change
 * event, and it runs UpdateModel once. UpdateModel copies the current data, which resets
 * SelectedLevel to CurrentLevel whenever OrderedAppliedLevels raises OnChanged, and recomputes
 * CurrentLevel's offsets from the closest applied level.
 */
using System;
using System.Collections.Generic;

using aux;

using UnityEngine;

public sealed class DBMediator
{
    /// <summary>
    /// These properties hold null or Empty until UpdateModel first copies data from the scene
    /// manager.
    /// </summary>
    public readonly EventedProperty<IReadOnlyList<ralveto.Project.Props5.EntityIdNamed>> OrderedLinkedModels = new EventedProperty<IReadOnlyList<ralveto.Project.Props5.EntityIdNamed>>(null);
    public readonly EventedProperty<ralveto.Project.Props5.EntityIdNamed> AppliedLevelsModelDescriptor = new EventedProperty<ralveto.Project.Props5.EntityIdNamed>(ralveto.Project.Props5.EntityIdNamed.Empty);
    public readonly EventedProperty<List<ralveto.Project.Props5.EntityIdNamed>> AppliedGridModelDescriptors = new EventedProperty<List<ralveto.Project.Props5.EntityIdNamed>>(null);
    public readonly EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> OrderedAppliedLevels = new EventedProperty<IReadOnlyList<SceneBuilder.LevelMem>>();
    public readonly EventedProperty<IReadOnlyList<SceneBuilder.GridMem>> AppliedGrids = new EventedProperty<IReadOnlyList<SceneBuilder.GridMem>>();
}

public sealed class MapModel : IDisposable
{
    private const string gridEnabledSaveString = "MinimapGridEnabled";
    private const string roomsEnabledSaveString = "MinimapRoomsEnabled";
    private const string IsEyeOffsetEnabledKey = "Map.IsEyeOffsetEnabled";

    public readonly EventedProperty<bool> IsGridEnabled = new EventedProperty<bool>(true);
    public readonly EventedProperty<bool> AreRoomsEnabled = new EventedProperty<bool>(true);
    public readonly EventedProperty<bool> IsEyeOffsetEnabled = new EventedProperty<bool>(true);

    public readonly EventedProperty<vim.LevelDef> SelectedLevel = new EventedProperty<vim.LevelDef>(null);
    /// <summary>
    /// A single synthetic level whose offsets UpdateCurrentLevelData rewrites in place.
    /// </summary>
    public readonly vim.LevelDef CurrentLevel = new vim.LevelDef() { id = vim.LevelDef.CurrentLevelId, name = "Current" };

    public readonly DBMediator DBModel = new DBMediator();

    public MapModel()
    {
        // Assigned before the levels handler below is attached.
        SelectedLevel.Value = CurrentLevel;

        DBModel.OrderedAppliedLevels.OnChanged += (levels) =>
        {
            SelectedLevel.Value = CurrentLevel;
        };

        // Read before the change handlers are attached, so loading neither writes back nor raises
        // OnWasChanged; a missing key defaults to 1, meaning enabled.
        AreRoomsEnabled.Value = PlayerPrefs.GetInt(roomsEnabledSaveString, 1) == 1;
        IsGridEnabled.Value = PlayerPrefs.GetInt(gridEnabledSaveString, 1) == 1;
        IsEyeOffsetEnabled.Value = PlayerPrefs.GetInt(IsEyeOffsetEnabledKey, 1) == 1;

        IsGridEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(gridEnabledSaveString, value ? 1 : 0);

            FireOnWasChanged();
        };

        AreRoomsEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(roomsEnabledSaveString, value ? 1 : 0);

            FireOnWasChanged();
        };

        IsEyeOffsetEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(IsEyeOffsetEnabledKey, value ? 1 : 0);

            FireOnWasChanged();
        };

        Subscribe();

        UpdateModel();
    }

    public void Dispose()
    {
        UnSubscribe();

        IsGridEnabled.Dispose();
        AreRoomsEnabled.Dispose();
        IsEyeOffsetEnabled.Dispose();
        SelectedLevel.Dispose();
        // Clearing the event drops every outside subscriber once the model is disposed.
        OnWasChanged = null;
    }

    private void Subscribe()
    {
        // When there is no scene root at construction, nothing is subscribed and only the
        // constructor's UpdateModel call runs.
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged += UpdateModel;
        }
    }

    private void UnSubscribe()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged -= UpdateModel;
        }
    }

    private void UpdateModel()
    {
        DBModel.OrderedLinkedModels.Value = ProjectManager.Instance.OrderedLinkedModels;

        // With no scene root or manager, the descriptor becomes Empty and the lists become null.
        var dbManager = Scene.vimRoot != null &&  Scene.vimRoot.DBScenesManager != null ? Scene.vimRoot.DBScenesManager : null;

        DBModel.AppliedLevelsModelDescriptor.Value = dbManager?.LevelsLinkedModelDescriptor ?? ralveto.Project.Props5.EntityIdNamed.Empty;
        DBModel.AppliedGridModelDescriptors.Value = dbManager?.GridsLinkedModelDescriptors;
            
        DBModel.OrderedAppliedLevels.Value = dbManager?.OrderedAppliedLevels;
        DBModel.AppliedGrids.Value = dbManager?.AppliedGrids;
          
        UpdateCurrentLevelData();
    }

    private void UpdateCurrentLevelData()
    {
        var level = Scene3DHelperShared.FindClosestLevel(DBModel.OrderedAppliedLevels.Value, CurrentLevel.elevation);

        // When no closest level is found, both offsets fall back to 0.
        CurrentLevel.offsetToBase = level?.offsetToBase ?? 0;
        CurrentLevel.offsetToSurvey = level?.offsetToSurvey ?? 0;
    }

    public event Action OnWasChanged;
    private void FireOnWasChanged()
    {
        OnWasChanged?.Invoke();
    }
}
