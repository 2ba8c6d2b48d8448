/*
 * Base class for tests written as Unity coroutines. Run refuses to start while a run is active.
 * Otherwise it creates a GameObject with DummyCoroutineHolder to host the coroutine, which runs
 * the subclass's InnerRun. CallFinish reports only the first result per run: it destroys the
 * holder, logs the result, clears IsRunning and invokes the callback. When InnerRun ends without
 * reporting, the routine reports OK. The protected properties give subclasses shortcuts to UI
 * singletons and settings, and OpenSheetWithTimer opens a sheet and fails the test on timeout.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

public abstract class TestBase : ITest
{
    private Action<TestResult> onFinish;
    private GameObject coroutineGameObject;
    private DummyCoroutineHolder dummycoroutineMonobeh;
    private bool calledResult = false;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// A second Run during an active run reports FAIL only to the new callback. The running test
    /// keeps its own callback.
    /// </summary>
    public void Run(Action<TestResult> onFinish)
    {
        if (IsRunning == true)
        {
            Debug.LogError("test already running " + GetThisClassName);
            if (onFinish != null)
            {
                onFinish(TestResult.FAIL);
            }
            return;
        }

        this.onFinish = onFinish;
        IsRunning = true;

        // Reset for the new run so that CallFinish will fire again.
        calledResult = false;
        StartRunCoroutine();
    }

    protected abstract IEnumerator InnerRun();

    private void StartRunCoroutine()
    {
        // The holder is reused if it still exists. CallFinish destroys it, so a run after a
        // finished one creates a new holder.
        if (coroutineGameObject == null)
        {
            coroutineGameObject = new GameObject(GetThisClassName + " coroutineHolder");
            dummycoroutineMonobeh = coroutineGameObject.AddComponent<DummyCoroutineHolder>();
        }
        dummycoroutineMonobeh.StartCoroutine(RunRoutine());
    }

    private IEnumerator RunRoutine()
    {
        // Yielding the nested enumerator makes Unity run InnerRun to completion before the OK
        // check below.
        yield return InnerRun();
        if (!calledResult)
        {
            CallFinish(TestResult.OK);
        }
    }

    private string GetThisClassName
    {
        get
        {
            return this.GetType().ToString();
        }
    }

    /// <summary>
    /// Destroying the holder GameObject also stops its coroutines. IsRunning is cleared before the
    /// callback, so the callback can start a new run.
    /// </summary>
    protected void CallFinish(TestResult res)
    {
        if (calledResult)
            return;
        calledResult = true;

        if (coroutineGameObject != null)
        {
            UnityEngine.Object.Destroy(coroutineGameObject);
            coroutineGameObject = null;
            dummycoroutineMonobeh = null;
        }

        if (res == TestResult.OK)
        {
            Debug.Log(GetThisClassName + " OK");
        }
        else
        {
            Debug.LogError(GetThisClassName + " " + res);
        }

        IsRunning = false;

        if (onFinish != null)
        {
            onFinish(res);
        }
    }

    /// <summary>
    /// Waits up to 5 seconds of summed frame time for the sheet-loaded callback. At 60 fps that is
    /// about 300 frames. On timeout it reports FAIL; the enclosing InnerRun continues unless the
    /// caller checks.
    /// </summary>
    protected IEnumerator OpenSheetWithTimer(string uuid, vim.Marker marker, Vector2 pos, SheetOpenData.Mode mode = SheetOpenData.Mode.NORMAL)
    {
        bool sheetOpened = false;
        var data = new SheetOpenData(uuid, mode);
        data.focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(pos);
        data.whenSheetLoadedArg = () => sheetOpened = true;
        LSingleton<SheetFullscreenLogic>.Instance.Open(data);

        float timeLeft = 5f;
        while (!sheetOpened && timeLeft > 0)
        {
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        if (!sheetOpened)
        {
            CallFinish(TestResult.FAIL);
        }
    }

    protected ISheetViewTest sheetViewTest => Singleton<SheetFullViewScreen>.Instance;
    protected SheetFullViewScreen sheetView => Singleton<SheetFullViewScreen>.Instance;
    protected ISheetLogicTest sheetLogicTest => sheetLogic as ISheetLogicTest;
    protected SheetFullscreenLogic sheetLogic => LSingleton<SheetFullscreenLogic>.Instance;
    protected IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    protected Markers2 markers2 => Singleton<Markers2>.Instance;
    protected GUIMarkersList6 markersList => IssueTrackerScreen.markersList;

    protected settings.ApplicationOptions settings => SettingsService.Instance.CurrentSettings;
}
