/*
 * Passes MainThreadActions a delegate that advances the routine to its end in one call. The
 * yielded WaitForEndOfFrame objects are ignored, and each MoveNext continues at once.
 */
using System.Collections;
using UnityEngine;
using vim;

namespace async
{
	public sealed class ThreadProcessRuner : ProcessStateResolver
	{
		public ThreadProcessRuner(IEnumerableProcess process) : base(process)
		{
		}

		protected override void Run(IEnumerator routine)
		{
			MainThreadActions.Add(() =>
			{
				while (true == routine.MoveNext())
				{
				}
			});
		}

	}
}
