/*
 * Placeholder step: it ends at once and assigns no WorkLog.
 */
using System.Collections;
using UnityEngine;

namespace LightWeightSaga
{
    public class OpenProjectActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            yield break;
        }
    }
}
