/*
 * Test activity: it throws and catches its own exception, so its log always ends as Failed with
 * the exception message.
 */
using System;
using System.Collections;

namespace LightWeightSaga
{
    public class LoginActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            WorkLog = new WorkLog(this, WorkResult.Failed);
            try
            {
                throw new Exception("My test exception!");
            }
            catch(Exception exception)
            {
                WorkLog.ErrorMessage = exception.Message;
            }

            // A single yield keeps the method a coroutine that finishes after one step.
            yield return null;
        }
    }
}
