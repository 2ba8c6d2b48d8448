/*
 * Tracks whether a scene is not loaded, loading or loaded, and turns state changes into
 * SceneLoaded and SceneClosed events. State and IsLoaded read the shared instance.
 * CloseLoadedScene tears the scene down and sets the state back to NotLoaded, which raises
 * SceneClosed.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using aux;
using vim;

public sealed class SceneLoader
{
    public static SceneLoader Instance
    {
        get { return LSingleton<SceneLoader>.Instance; }
    }
    public static StateEnum State => Instance.SceneState;

    public static bool IsLoaded => State == StateEnum.Loaded;
        

    #region Events
    public event Action SceneLoaded;
    public event Action SceneClosed;
    public event Action SceneLinksMoved;
    public event Action SceneOpenChanged;
    public event Action OnZonesUpdated;

    void FireOnWasLoaded()
    {
        SceneLoaded?.Invoke();
    }

    void FireOnWasClosed()
    {
        SceneClosed?.Invoke();
    }

    public void FireOnSceneLinksMoved()
    {
        SceneLinksMoved?.Invoke();
    }

    /// <summary>
    /// Listeners run first, then the visual tab model reloads project data.
    /// </summary>
    public void FireOnSceneOpenChanged()
    {
        SceneOpenChanged?.Invoke();
        project.settings.VisualTabModelImpl.Instance.ReloadProjectData();
    }
    public void FireOnZonesUpdated()
    {
        OnZonesUpdated?.Invoke();
    }
    // A cancelled zones update is forgotten, so the next try runs it again (as the update's other copy, SceneBuilder.Phase7.cs, does on cancel).
    public void ResetZonesDebouce() => SceneBuilder.Instance?.ResetZonesError();
    #endregion

    private StateEnum _sceneState = StateEnum.NotLoaded;

    Material defaultSkybox; // to shave skybox

    public SceneLoader()
    {
        // The skybox in effect at construction is kept so that CloseLoadedScene can put it back.
        defaultSkybox = RenderSettings.skybox;
    }

    public void CloseLoadedScene()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.ResetEvents();
            // Events are reset before the root is destroyed; the static reference is cleared at
            // once since Unity defers Destroy to the end of the frame.
            GameObject.Destroy(Scene.vimRoot.gameObject);
            Scene.vimRoot = null;
        }
        RenderSettings.skybox = defaultSkybox;
        if (SceneBuilder.Handle != null) { SceneBuilder.Handle.Close(); }
        SceneState = StateEnum.NotLoaded;
    }


    public enum StateEnum
    {
        NotLoaded,
        Loading,
        Loaded
    }
    public StateEnum SceneState
    {
        get
        {
            return _sceneState;
        }
        set
        {
            // Assigning the current state again does nothing, so events fire only on a real
            // change; Loading fires neither event.
            if (_sceneState == value)
            {
                return;
            }
            Debug.LogFormat("scene state will changed: {0} => {1}", _sceneState, value);

            _sceneState = value;

            if (_sceneState == StateEnum.Loaded)
            {
                FireOnWasLoaded();
            }
            else if (_sceneState == StateEnum.NotLoaded)
            {
                FireOnWasClosed();
            }

        }
    }
}
