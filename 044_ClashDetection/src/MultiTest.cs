/*
 * Runs a list of tests one after another inside the TestBase coroutine. Each test starts only
 * after the previous one has reported. If any result was not OK, the whole run reports FAIL;
 * otherwise the base routine reports OK.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class MultiTest : TestBase
{
    private List<ITest> tests;

    public MultiTest(List<ITest> tests)
    {
        this.tests = new List<ITest>(tests);
    }

    protected override IEnumerator InnerRun()
    {
        var anyFailed = false;
        for (int i = 0; i < tests.Count; i++)
        {
            bool testFinished = false;
            // The callback sets testFinished, which ends the wait loop below. If a test never
            // calls back, the loop keeps waiting.
            tests[i].Run(new Action<TestResult>((res)=> { anyFailed |= res != TestResult.OK; testFinished = true; }));
            while (!testFinished)
            {
                yield return null;
            }
        }
        if (anyFailed)
        {
            CallFinish(TestResult.FAIL);
            yield return null;
        }
    }
}
