/*
 * Keeps the fly-mode and collisions-present flags, mirroring fly mode into the camera and into a
 * collision detector that is on only when not flying. Init must run once to sync the detector and
 * subscribe. After that, closing a scene or changing navigation mode forces fly mode back on, and
 * loading a scene recomputes whether collisions exist.
 */
using System;
using aux;
using ralveto;

/// <summary>
/// Class for holding all the logic regrading account fly and collisions bool behaviour on the
/// evvirel side.
/// </summary>
public class FlyAndCollisions
{
    private bool _flyMode = true;
    private bool _areCollisionsPresent;
    private CollisionsDetector collisionsDetector = new CollisionsDetector();

    public void Init()
    {
        collisionsDetector.Enabled = !FlyMode;
        SceneLoader.Instance.SceneClosed += () => { FlyMode = true; };
        SceneLoader.Instance.SceneLoaded += OnSceneLoaded;

        SettingsServiceBase.Instance.CurrentSettings.NavigationModeChanged += HandleNavigationModeChanged;
    }

    private AdvancedCameraShared Camera => aux.Singleton<AdvancedCameraShared>.Instance;

    #region Fly
    public bool FlyMode
    {
        get => _flyMode;
        // Acts only on a real change, so repeated assignments do not toggle the camera or raise
        // FlyModeChanged.
        set
        {
            if (_flyMode != value)
            {
                _flyMode = value;
                Camera.ToggleFly(value);
                collisionsDetector.Enabled = !value;
                FlyModeChanged?.Invoke(value);
            }
        }
    }
    public event Action<bool> FlyModeChanged;

    private void HandleNavigationModeChanged(settings.NavigationModeEnum from, settings.NavigationModeEnum to)
    {
        FlyMode = true;
    }
    #endregion

    #region Collisions
    /// <summary>
    /// After Init the detector is enabled exactly when FlyMode is false.
    /// </summary>
    public bool CollisionsExistAndEnabled => collisionsDetector.Enabled && AreCollisionsPresent;

    public bool AreCollisionsPresent
    {
        get => _areCollisionsPresent;
        private set
        {
            if (_areCollisionsPresent != value)
            {
                _areCollisionsPresent = value;
                AreCollisionsPresentChanged?.Invoke(_areCollisionsPresent);
            }
        }
    }
    public event Action<bool> AreCollisionsPresentChanged;

    private void OnSceneLoaded()
    {
        var loadedProject = LoadedProject.Instance;

        // Cases: no SceneBuilder gives true; a SceneBuilder with no LoadedProject gives false;
        // both present gives true.
        AreCollisionsPresent = SceneBuilder.Instance == null;
        if (loadedProject == null || SceneBuilder.Instance == null)
            return;

        AreCollisionsPresent = true;
    }
    #endregion
}
