/*
 * Connects the stored grid settings to the 3D grid renderer. A change to the show flag, the
 * display mode or the runtime disable flag, or a scene load or close, ends in RefreshGrids, which
 * pushes the computed visibility and mode into MapGrid3d. The user actions only write settings and
 * rely on those change handlers to redraw. Static helpers map modes to localized labels, and check
 * the levels model before handing its levels to a caller's callback.
 */
using aux;
using settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class GridsControllerBase
{

    /// <summary>
    /// Localization keys for the mode labels. The map below repeats these strings, and Hide is the
    /// key GetLocalisation falls back to.
    /// </summary>
    public const string Above = "Above";
    public const string Below = "Below";
    public const string AboveBelow = "Above and below";
    public const string Fixed = "Fixed to level";
    public const string Hide = "Hidden";
    
    protected settings.ApplicationOptionsBase csettings => 
        SettingsServiceBase.Instance.CurrentSettings;
    
    private static Dictionary<GridsIn3DMode, string> mode2locKey = new Dictionary<GridsIn3DMode, string>
    {
        {GridsIn3DMode.Above, "Above"},
        {GridsIn3DMode.Below, "Below"},
        {GridsIn3DMode.AboveBelow, "Above and below"},
        {GridsIn3DMode.Fixed, "Fixed to level"},
    };

    MapGrid3d grid3d => MapGrid3d.Instance;
    
    /// <summary>
    /// The immediate RefreshGrids applies the stored settings at construction; the handlers repeat
    /// it after every later change.
    /// </summary>
    public GridsControllerBase()
    {
        csettings.ShowGridsIn3D.OnChanged += _ =>
        {
            RefreshGrids();
        };
        csettings.GridsIn3DMode.OnChanged += _ =>
        {
            RefreshGrids();
        };
        RefreshGrids();
        SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
        SceneLoader.Instance.SceneClosed += OnSceneClosed;
        RuntimePropertiesShared.Instance.GridsRendererTemporarilyDisabled.OnChanged +=
            (val) => RefreshGrids();
    }

    void OnSceneLoaded()
    {
        // Removing before adding keeps a single SceneLinksMoved subscription when scenes are
        // loaded more than once.
        SceneLoader.Instance.SceneLinksMoved -= grid3d.UpdateModelOnNextFrame;
        SceneLoader.Instance.SceneLinksMoved += grid3d.UpdateModelOnNextFrame;

        Scene.vimRoot.DBScenesManager.OnWasChanged += grid3d.UpdateModelOnNextFrame;
        
        RefreshGrids();
    }
    
    void OnSceneClosed()
    {
        SceneLoader.Instance.SceneLinksMoved -= grid3d.UpdateModelOnNextFrame;
        RefreshGrids();
    }
    
    protected void RefreshGrids()
    {
        grid3d.ApplySettings(ShouldGridsBeVisible(), csettings.GridsIn3DMode.Value);
    }

    /// <summary>
    /// Grids show only when the user setting is on and the runtime disable flag is off. The method
    /// is virtual so subclasses can add conditions.
    /// </summary>
    protected virtual bool ShouldGridsBeVisible()
    {
       return  csettings.ShowGridsIn3D.Value && 
               !RuntimePropertiesShared.Instance.GridsRendererTemporarilyDisabled.Value;
    }

    public void UserSelectedLevel(SceneBuilder.LevelMem selectedItemLevel)
    {
        // The level is set before the settings so any refresh raised by their change handlers
        // already sees it in fixed mode.
        MapGrid3d.Instance.FixedLevel = selectedItemLevel;
        csettings.GridsIn3DMode.Value = GridsIn3DMode.Fixed;
        csettings.ShowGridsIn3D.Value = true;
        DisableScreenshot.Call();
    }
    
    /// <summary>
    /// Picking a mode also turns grids on, so choosing a mode while they are hidden makes them
    /// visible.
    /// </summary>
    public void UserSelectedOption(GridsIn3DMode selectedMode)
    {
        csettings.GridsIn3DMode.Value = selectedMode;
        csettings.ShowGridsIn3D.Value = true;
    }
    
    
    public void UserToggledGridsOff()
    {
        csettings.ShowGridsIn3D.Value = false;
    }
    
    public static string GetLocalisation(GridsIn3DMode? mode)
    {
        // A null mode, or one missing from the map, gets the Hidden label.
        if (mode != null && 
            mode2locKey.TryGetValue(mode.Value, out var locKey))
        {
            return aux.UserText.GetLocalizedString(locKey);
        }
        return aux.UserText.GetLocalizedString(Hide);
    }

    public static void ShowMsgIfNoLevelsOrAction(
        Action<ReadOnlyCollection<SceneBuilder.LevelMem>, int> act)
    {
        var linkIdNamed = project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed;
        var state = aux.ModelStateHelper.GetLevelsModelState(linkIdNamed);
        // Each levels state handled by a case ends with a message, and act is never called for it.
        switch (state)
        {
            case aux.ModelStateHelper.LevelsState.NO_CONFIG:
                MessageBoxPopup.Instance.ShowInformation(aux.UserText.ProjectLevelsAreNotConfigured);
                break;
            
            case aux.ModelStateHelper.LevelsState.MISSING:
                MessageBoxPopup.Instance.ShowWarning(
                    aux.ModelStateHelper.GetMsgMissingLevel(linkIdNamed));
                break;
            
            case aux.ModelStateHelper.LevelsState.EXISTS_NOT_LOADED:
                MessageBoxPopup.Instance.ShowInformation(
                    string.Format(UserText.LevelsModelUnloaded, linkIdNamed.Name ?? ""));
                break;
            
            default:
            {
                
                var ln = MapGrid3d.Instance.GetLevelsForGrids();
                var so = ln.levels; 
                var ind = ln.indOfFixed;
                
                // A null or empty level list shows a message instead. act receives the levels and
                // the index of the fixed level, and a null act is skipped.
                if(so?.Count > 0)
                {
                    act?.Invoke(so, ind);
                }
                else
                {
                    MessageBoxPopup.Instance.ShowInformation(
                        string.Format(UserText.NoLevelsInTheModelFormat, linkIdNamed.Name ?? ""));
                }
                break;
            }
        }
    }
}
