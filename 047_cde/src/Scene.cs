/*
 * A scene-level MonoBehaviour that owns the viewpoints and database-scene managers. It forwards
 * frame updates and pause events to the SceneBuilder when one exists. Start creates both managers
 * and then subscribes them, along with this object, to the scene loader's events. OnDestroy undoes
 * those subscriptions. A loaded scene reinitialises the viewpoint hierarchy and reloads project
 * data, while a closed scene resets both managers. Screenshot requests run as a coroutine that
 * waits for the end of the frame.
 */
using System;
using System.Collections;
using aux;
using UnityEngine;
using documents;
using vim;
using Vector3 = UnityEngine.Vector3;
using visual.scene;

public class Scene : MonoBehaviour
{
    [NonSerialized] public static Scene vimRoot;
    /// <summary>
    /// Cached and shared by every screenshot coroutine, so each request yields the same instance
    /// instead of allocating one.
    /// </summary>
    private static readonly WaitForEndOfFrame WaitForEndOfFrame = new WaitForEndOfFrame();
    public int TickOfSceneRenewal { get; private set; }

    public ViewpointsManager ViewpointsManager { get; private set; }
    public DBScenesManager DBScenesManager { get; private set; }

    public EnvironmentDef.LightingType LightingType { get; set; }

    public Vector3? navigatePivot { get; set; } = null;
    public bool navigatePivotSetByUser { get; set; } = false;

    protected static T singleton<T>() where T : MonoBehaviour
    {
        return Singleton<T>.Instance;
    }

    /// <summary>
    /// The managers must be created before Subscribe, which calls Subscribe on each of them.
    /// </summary>
    protected void Start ()
    {
        ViewpointsManager = new ViewpointsManager();
        this.DBScenesManager = new DBScenesManager();
        Subscribe();
	}

    private void Update()
    {
        //Update SceneBuilder
        SceneBuilder.Instance?.Update();
    }

    private void OnApplicationPause(bool paused)
    {
        SceneBuilder.Instance?.OnApplicationPause(paused);
    }

    protected void OnDestroy()
    {
        Unsubscribe();
    }

    void Subscribe()
    {
        SceneLoader.Instance.SceneLoaded += OnSceneWasLoaded;
        SceneLoader.Instance.SceneClosed += Reset;
        ViewpointsManager.Subscribe();
        this.DBScenesManager.Subscribe();
    }

    public void ResetEvents()
    {
        ViewpointsManager.ResetEvents();
        this.DBScenesManager.ResetEvents();
    }

    void Unsubscribe()
    {
        // SceneLoader may already be gone during teardown, so its events are detached only when it
        // still exists.
        if (SceneLoader.Instance != null)
        {
            SceneLoader.Instance.SceneLoaded -= OnSceneWasLoaded;
            SceneLoader.Instance.SceneClosed -= Reset;
        }
        ViewpointsManager.Unsubscribe();
        this.DBScenesManager.Unsubscribe();
    }

    private void ClearScreenshot()
    {
        DisableScreenshot.Call();
    }

    public virtual void OnSceneWasLoaded()
    {
        ViewpointsManager.ReinitHierarhy();
        this.DBScenesManager.ReloadProjectData();
    }



    void Reset()
    {
        ViewpointsManager.Reset();
        this.DBScenesManager.Reset();
    }

    IEnumerator renderMakeScreenshot()
    {
        // Waits until the frame has finished rendering, then skips the capture in cave or VR
        // modes.
        yield return WaitForEndOfFrame;
        if (SceneBuilder.Instance != null)
        {
            if (RuntimePropertiesShared.Instance.CaveSystem.Value)
                yield break;
            if (VRManagerShared.Active)
                yield break;
            SceneBuilder.Instance.renderMakeScreenshot();
        }
    }

    public void renderScreenShotRequest()
    {
        StartCoroutine(renderMakeScreenshot());
    }

}
