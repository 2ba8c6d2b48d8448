/*
 * Draws level grid lines in the 3D view with two SceneGrid3d layers, one for a level above and one
 * for a level below. ApplySettings sets visibility and mode, ApplyPivotPoint sets the pivot
 * height, and UpdateModelOnNextFrame flags a model reload. In each LateUpdate while visible, the
 * flagged reload runs first. Then the camera height, mode, pivot or fixed level choose the level
 * for each grid, and the grids refresh. SnapToGrids asks both layers for a snap and returns the
 * closer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using aux;
using settings;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;

public class MapGrid3d : MonoBehaviour
{
    public static MapGrid3d Instance => Singleton<MapGrid3d>.Instance;
    /// <summary>
    /// The label pool gets twice this size and the line pool gets exactly this size.
    /// </summary>
    const int defaultPoolSize = 10;

    private Transform gridContainerBelow;
    private Transform gridContainerAbove;
    private SceneGrid3d gridAbove;
    private SceneGrid3d gridBelow;
    
    [SerializeField] private Canvas canvas;
    [SerializeField] private Text labelPrefab;
    [SerializeField] private GameObject linePrefab;
    [SerializeField] public Grids3DSettings settings;
    
    [SerializeField] public bool CheckTiming;

    /// <summary>
    /// Used only in ByCameraAndPoint mode.
    /// </summary>
    private float pivotPointElevation { get; set; }
    /// <summary>
    /// Resolved again against each new level list by entity id and name, and becomes null if no
    /// level matches.
    /// </summary>
    public LevelMem FixedLevel { get; set; }
    private bool doesNeedModelUpdate;
    private GridsIn3DMode currentMode;
    private bool settingVisible = false;

    IReadOnlyList<LevelMem> levelModel;
    IReadOnlyList<GridMem> gridModel;

    private void Awake() {
        // Separate parent game objects to not persist scaling and position from RTM3DCamera
        gridContainerBelow = new GameObject("Grid container below").transform;
        gridContainerAbove = new GameObject("Grid container above").transform;

        ObjectPoolExtensions.CreatePool(labelPrefab, defaultPoolSize * 2);
        ObjectPoolExtensions.CreatePool(linePrefab, defaultPoolSize);
        labelPrefab.fontSize = settings.prefabFontSize;

        gridAbove = new SceneGrid3d(canvas, Color.red, labelPrefab, linePrefab, gridContainerAbove);
        gridBelow = new SceneGrid3d(canvas, Color.green, labelPrefab, linePrefab, gridContainerBelow);

        // settingVisible starts false, so both containers and the canvas start hidden until
        // ApplySettings.
        ToggleVisibility(settingVisible);
    }
    
    private void LateUpdate() {
        // The grids render only if the setting is on and 3D rendering is active; otherwise the
        // whole update is skipped for the frame.
        var visibleAbovePlusBelow = settingVisible && aux.UnityHelpersShared.IsRendering3D;
        gridAbove.IsRendering = visibleAbovePlusBelow;
        gridBelow.IsRendering = visibleAbovePlusBelow;
        
        if (!visibleAbovePlusBelow) return;
        
        // The model is reloaded before levels are chosen, so the choice uses the current level
        // list and fixed level.
        UpdateModel();
        UpdateLevelsVisibilityAndHeight();
        gridAbove.TryRefresh();
        gridBelow.TryRefresh();
    }

    private ApplicationOptionsBase csettings 
    { 
        get 
        { 
            return SettingsServiceBase.Instance.CurrentSettings; 
        } 
    }

    /// <summary>
    /// indOfFixed is -1 unless Fixed mode is active and grids are shown, and also when FixedLevel
    /// is not in the list. With no levels at all the result is (null, -1).
    /// </summary>
    public (ReadOnlyCollection<LevelMem> levels, int indOfFixed) GetLevelsForGrids() {
        var lvlReadonly = Scene.vimRoot?.DBScenesManager?.OrderedAppliedLevels;
        if (lvlReadonly?.Count > 0)
        {
            int indOfFixed = -1;

            if (csettings.GridsIn3DMode.Value == GridsIn3DMode.Fixed && csettings.ShowGridsIn3D.Value)
            {
                indOfFixed = lvlReadonly.IndexOf(FixedLevel); 
            }
            return (lvlReadonly, indOfFixed);
        }

        return (null, -1);
    }

    public void ApplySettings(bool IsVisible, GridsIn3DMode gridsMode) {
        settingVisible = IsVisible;
        currentMode = gridsMode;
        // Nothing becomes visible while no SceneBuilder exists, even if the setting is on.
        ToggleVisibility(settingVisible && SceneBuilder.Instance != null);
        DisableScreenshot.Call();
    }

    public void UpdateModelOnNextFrame() => doesNeedModelUpdate = true;

    public void ApplyPivotPoint(float pivot) { 
        pivotPointElevation = pivot; 
    }

    void UpdateModel() {
        if (! doesNeedModelUpdate) return;

        doesNeedModelUpdate = false;

        IReadOnlyList<LevelMem> newLevelModel = null;
        IReadOnlyList<GridMem> newGridModel = null;

        if (Scene.vimRoot != null && Scene.vimRoot.DBScenesManager != null)
        {
            newLevelModel = Scene.vimRoot.DBScenesManager.OrderedAppliedLevels;
            newGridModel = Scene.vimRoot.DBScenesManager.AppliedGrids; 
        }

        if (newLevelModel != null && FixedLevel != null) {
            FixedLevel = newLevelModel.FirstOrDefault(l => l.LinkEntityId.Equals(FixedLevel.LinkEntityId) && l.name == FixedLevel.name);
        }

        // This compares references: the same grid list only redraws lines, while a new or null
        // list clears both layers before adopting it.
        if (newGridModel != null &&  gridModel == newGridModel) {
            gridAbove?.UpdateLines();
            gridBelow?.UpdateLines();
        } else {
            gridAbove?.Clear();
            gridBelow?.Clear();
            gridModel = newGridModel;
        }
        
        levelModel = newLevelModel;
    }

    void ToggleVisibility(bool visible) {
        if (!visible) {
            gridAbove?.Clear();
            gridBelow?.Clear();
        }

        if (gridContainerAbove != null) {
            // Below mode hides the above container and Above mode hides the below container; the
            // other modes keep both on.
            gridContainerAbove.gameObject.SetActive(visible && currentMode != GridsIn3DMode.Below);
        }
        if (gridContainerBelow != null) {
            gridContainerBelow.gameObject.SetActive(visible && currentMode != GridsIn3DMode.Above);
        }
        canvas.enabled = visible;
    }

    /// <summary>
    /// Updates which levels are above and which below the camera, along with changing curent heights.
    /// </summary>
    private void UpdateLevelsVisibilityAndHeight() {
        float cameraHeight = aux.UnityHelpersShared.Camera3d.transform.position.y;

        LevelMem levelAbove = null;
        LevelMem levelBelow = null;

        if (levelModel != null) {
            // Chose which level is above and which below
            switch (currentMode) {
                
                // A fixed level at the exact camera height counts as below.
                case GridsIn3DMode.Fixed:
                    if (FixedLevel != null) {
                        if (FixedLevel.elevation > cameraHeight) {
                            levelAbove = FixedLevel;
                        }
                        else { // if below camera height or equal to it
                            levelBelow = FixedLevel;
                        }
                    }
                    break;

                case GridsIn3DMode.ByCameraAndPoint:
                    // With the camera above the pivot, only the below grid is used, at the nearest
                    // level under the pivot; otherwise only the above grid is used.
                    bool pivotBelowCamera = cameraHeight > pivotPointElevation;
                    levelAbove = pivotBelowCamera ? null : FindLevel(pivotPointElevation, below: false);
                    levelBelow = pivotBelowCamera ? FindLevel(pivotPointElevation, below: true) : null;
                    break;
                
                // Covers Above, Below and AboveBelow, each searching relative to the camera
                // height.
                default: // Levels relative to the camera
                    levelAbove = currentMode == GridsIn3DMode.Above || currentMode == GridsIn3DMode.AboveBelow ? FindLevel(cameraHeight, below: false) : null;
                    levelBelow = currentMode == GridsIn3DMode.Below || currentMode == GridsIn3DMode.AboveBelow ? FindLevel(cameraHeight, below: true) : null;
                    break;
            }
        }

        // When no level is found around the pivot, a single grid is drawn at the pivot height
        // itself.
        if (currentMode == GridsIn3DMode.ByCameraAndPoint && levelAbove == null && levelBelow == null)
        {
            gridAbove.Clear();
            gridBelow.SetHeight(pivotPointElevation);
            gridBelow.Show(gridModel);
        }
        else
        {
            // With no level found, or no level list at all, AboveBelow and Fixed draw one grid at
            // the camera height minus the CameraHeight setting. Above and Below modes instead fall
            // through and clear both grids.
            if (((currentMode == GridsIn3DMode.AboveBelow || currentMode == GridsIn3DMode.Fixed) &&
                 (levelAbove == null && levelBelow == null)))
            {
                gridAbove.Clear();
                gridBelow.SetHeight(cameraHeight - SettingsServiceBase.Instance.CurrentSettings.CameraHeight);
                gridBelow.Show(gridModel);
            }
            else
            {
                UpdateGridByLevel(gridAbove, levelAbove);
                UpdateGridByLevel(gridBelow, levelBelow);
            }
        }
    }

    /// <summary>
    /// Searching below returns the first level, in list order, lower than the elevation; searching
    /// above returns the last level higher than it. For elevations 10, 5, 0 in that order and a
    /// height of 3, below gives 0 and above gives 5. Equal elevations never match, and an empty
    /// list gives null.
    /// </summary>
    LevelMem FindLevel(float elevation, bool below)
    {
        LevelMem level = null;

        for (int i = 0; i < levelModel.Count; i++) {
            float currentLevelElevation = levelModel[i].elevation;
            if (below)
            {
                if (currentLevelElevation < elevation)
                {
                    level = levelModel[i];
                    break;
                }
            }
            else
            {
                if (currentLevelElevation > elevation)
                {
                    level = levelModel[i];
                    continue;
                }
            }
        }

        return level;
    }

    /// <summary>
    /// A null level clears the grid instead of placing it.
    /// </summary>
    void UpdateGridByLevel(SceneGrid3d grid, LevelDef levelData) {
        if (levelData != null) {
            grid.SetHeight(levelData.elevation);
            grid.Show(gridModel);
        } else {
            grid.Clear();
        }
    }

    public GridSnapData? SnapToGrids(Ray ray, Vector3? v1 = null, Vector3? v2 = null, Vector3? v3 = null) {
        TriangleVertices? t = default;
        // A triangle constraint is passed only when all three vertices are given; otherwise both
        // layers snap without one.
        if (v1 is { } pV1 && v2 is { } pV2 && v3 is { } pV3) {
            t = new TriangleVertices { v0 = pV1, v1 = pV2, v2 = pV3 };
        }

        float abover;
        float belowr;
        var above = gridAbove.SnapToGrids(ray, 0.01f, 0.008f, t, out abover);
        var below = gridBelow.SnapToGrids(ray, 0.01f, 0.008f, t, out belowr);
        // The layer with the smaller out value wins, and a tie goes to the above grid.
        if (abover <= belowr) {
            return above;
        }
        return below;
    }
}

public struct MinMax {
    public Vector3 min;
    public Vector3 max;
    public MinMax(Vector3 min, Vector3 max) { this.min = min; this.max = max; }
}
