/*
 * Drives an IEnumerableProcess. Run wraps process.Activate() in a routine and passes it to the
 * subclass's Run(IEnumerator), which decides how that routine executes. The wrapper waits for end
 * of frame after each step and holds while the process is Suspended. It stops early on Terminated
 * and finally promotes InProgress to Completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;

namespace async
{
	public abstract class ProcessStateResolver : IDisposable
	{
		private readonly IEnumerableProcess process;

		public ProcessStateResolver(IEnumerableProcess process)
		{
			this.process = process;
		}

		/// <summary>
		/// Disposing the resolver also disposes the process it drives.
		/// </summary>
		public virtual void Dispose()
		{
			if (null != this.process)
			{
				this.process.Dispose();
			}
		}

		public void Run()
		{
			var routine = GetRoutine(this.process);
			Run(routine);
		}

		protected abstract void Run(IEnumerator routine);

		private IEnumerator GetRoutine(IEnumerableProcess process)
		{
			// A process that is not ReadyToStart produces an empty routine, so running it twice
			// does nothing.
			if (null == process || ExecutionStateEnum.ReadyToStart != process.ExecutionState)
			{
				yield break;
			}

			var routine = process.Activate();
			while (null != routine && routine.MoveNext())
			{
				// When run as a coroutine, this wait makes the process advance at most one step
				// per frame.
				yield return new WaitForEndOfFrame();

				if (ExecutionStateEnum.Suspended == process.ExecutionState)
				{
					while (ExecutionStateEnum.Suspended == process.ExecutionState)
					{
						yield return new WaitForEndOfFrame();
					}
				}

				if (ExecutionStateEnum.Terminated == process.ExecutionState)
				{
					UnityEngine.Debug.LogFormat("_______ {0} ______\nhas been broken, state: {1}", process, process.ExecutionState);
					yield break;
				}
			}

			// A suspension raised during the last step also delays completion.
			while (ExecutionStateEnum.Suspended == process.ExecutionState)
			{
				yield return new WaitForEndOfFrame();
			}

			// Only InProgress is promoted; Terminated or other states set by the process are kept.
			if (ExecutionStateEnum.InProgress == process.ExecutionState)
			{
				process.ExecutionState = ExecutionStateEnum.Completed;
			}
		}
	}
}
