/// <summary>
/// A test that the test runner can start and finish asynchronously.
/// </summary>
public interface ITest
{
    /// <summary>Returns <c>true</c> if the test is running.</summary>
    bool IsRunning { get; }

    /// <summary>Runs the test.</summary>
    /// <param name="onFinish"><para>Method will be called when test execution is finished.</para></param>
    void Run(System.Action<TestResult> onFinish);
}

/// <summary>
/// Result handed to the Run callback.
/// </summary>
public enum TestResult
{
    OK,
    FAIL
}
