/*
 * MonoBehaviour wrapper that starts a test from the inspector. Ticking the run field makes Update
 * create a fresh test through CreateTest and run it. The test's IsRunning is mirrored into
 * isRunningView for display. Awake logs an error and throws, so the component cannot be left
 * active in a scene.
 */
using System;
using UnityEngine;

public abstract class TestMonoContainer : MonoBehaviour, ITest
{
    [SerializeField]
    private bool run; // button in inspector
    [SerializeField]
    private bool isRunningView;

    private ITest currentTest;

    public void Awake()
    {
        UnityEngine.Debug.LogError("Tests should not be left in scene");
        throw new System.ApplicationException();
    }

    protected abstract ITest CreateTest();

    /// <summary>
    /// Starting while a test is active only logs an error. The old test keeps running, but the
    /// container loses its reference to it.
    /// </summary>
    public void Run(Action<TestResult> onFinish)
    {
        if (currentTest != null)
        {
            UnityEngine.Debug.LogError("running new test while old one is not finished");
        }

        currentTest = CreateTest();
        currentTest.Run(onFinish);
    }

    public bool IsRunning => currentTest != null && currentTest.IsRunning;

    protected virtual void Update()
    {
        if (run)
        {
            run = false;
            Run(HandleTestFinished);
        }

        isRunningView = this.IsRunning;
    }

    /// <summary>
    /// Clears the reference only for runs started through the inspector. Runs started with another
    /// callback keep currentTest set.
    /// </summary>
    private void HandleTestFinished(TestResult res)
    {
        currentTest = null;
    }
}
