/*
 * Runs async processes one at a time. QueueProcess makes the first process current directly and
 * queues later ones. Tick, called repeatedly by the owner, logs a completed current process and
 * swaps in the next queued one. Assigning CurrentProcess disposes the previous process and raises
 * OnCurrentProcessChanged. Reset disposes only the current process and clears the queue without
 * disposing the queued ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using vim;

namespace async
{
	/// <summary>
	/// Consists of sequence of awaiting processes and interface for accessing to current one
	/// </summary>
	public sealed class ProcessesQueue
	{
		/// <summary>
		/// This static buffer is shared by every instance and is used only to build Reset's log
		/// text.
		/// </summary>
		private static StringBuilder stringBuffer = new StringBuilder();


		IAsyncProcess _currentProcess;
		Queue<IAsyncProcess> processes = new Queue<IAsyncProcess>();
		private readonly bool doesLogProccesses;

		public ProcessesQueue(bool doesLogProccesses = true)
		{
			this.doesLogProccesses = doesLogProccesses;
		}

		public bool QueueProcess(IAsyncProcess process)
		{
			// Null or already completed processes are refused with false.
			if (null == process || process.IsCompleted)
			{
				return false;
			}

			// For example, queuing A into an empty queue makes A current, and queuing B while A
			// runs puts B in the queue with a count of 1.
			if (0 == this.processes.Count && null == this.CurrentProcess)
			{
				this.CurrentProcess = process;
			}
			else
			{
				this.processes.Enqueue(process);
				// This message is logged regardless of doesLogProccesses.
				Debug.LogFormat("+++++++++++++++ process was enqueue, number in queue: {0}:\nnew: {1}\ncurrent: {2}", this.processes.Count, process, CurrentProcess);
			}

			return true;
		}

		public event Action OnCurrentProcessChanged;

		/// <summary>
		/// Current process
		/// </summary>
		public IAsyncProcess CurrentProcess
		{
			get { return this._currentProcess; }
			private set
			{
				// Assigning the same reference again neither disposes it nor raises the event.
				if (this._currentProcess == value) return;

				// dispose current
				if (null != this._currentProcess)
				{
					this._currentProcess.Dispose();
				}

				this._currentProcess = value;

				if (null != this._currentProcess)
				{
					Debug.LogFormat("+++++++++++++++ process was activated :\n{0}", this._currentProcess);
				}

				if (null != this.OnCurrentProcessChanged)
				{
					this.OnCurrentProcessChanged();
				}
			}
		}

		public void Reset()
		{
			if (null == CurrentProcess) return;

			stringBuffer.Clear();
			stringBuffer.Append("____________ terminated processes:");
			stringBuffer.AppendFormat(" - cur: {0}", this.CurrentProcess);
			foreach (var process in this.processes)
				stringBuffer.AppendFormat(" - {0}", process);
			Debug.LogFormat(stringBuffer.ToString());

			// Setting null disposes the current process and raises the event; the queued processes
			// are then cleared without Dispose.
			this.CurrentProcess = null;
			this.processes.Clear();
		}

		public void Tick()
		{
			// trivial case - no any processes
			if (null == this.CurrentProcess && 0 == processes.Count)
			{
				return;
			}

			// finish previous process
			if (null != this.CurrentProcess && this.CurrentProcess.IsCompleted)
			{
				var message = string.Format(
					"____________________ process was finished\n{0} => result: '{1}', info: '{2}', object: '{3}'",
					this.CurrentProcess, this.CurrentProcess.Result, this.CurrentProcess.Details,
					this.CurrentProcess.ResultObject);

				// Failures are always logged as errors; doesLogProccesses only gates the log for a
				// successful result.
				if (CurrentProcess.Result.IsOk)
				{
					if (doesLogProccesses)
					{
						Debug.Log(message);
					}
				}
				else
				{
					Debug.LogError(message);
				}
			}

			// check if start next process
			if (null == this.CurrentProcess || this.CurrentProcess.IsCompleted)
			{
				// For example, if A has completed and B is queued, one Tick logs A, disposes it
				// through the setter and makes B current; with an empty queue, current becomes
				// null.
				this.CurrentProcess = processes.Count == 0 ? null : processes.Dequeue();
			}
		}
	}
}
