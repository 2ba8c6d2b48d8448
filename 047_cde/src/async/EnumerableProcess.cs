/*
 * Serves as a base for processes whose work is an IEnumerable<float> kept in Process. Activate
 * hands out that sequence's enumerator once and moves ExecutionState from ReadyToStart to
 * InProgress. The Progress, Operation, Details and ExecutionState setters raise OnChanged only
 * when the value really changes. User decisions map Reject and Cancel to Terminated and every
 * other decision to InProgress. Dispose drops the sequence and marks a running process Completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using UnityEngine;

namespace async
{
	/// <summary>
	/// Base class for routine processes
	/// </summary>
	public abstract class EnumerableProcess : IEnumerableProcess
	{
		/// <summary>
		/// Starts at float.MinValue, which is below any real progress value.
		/// </summary>
		private float _progress = float.MinValue;
		private ExecutionStateEnum _executionState = ExecutionStateEnum.None;

		public EnumerableProcess()
		{
			this.Progress = float.MinValue;
			this.IsAbortable = false;
			this.Result = ResultInfo.Ok;
			// Moves the state from None to ReadyToStart; OnChanged fires here, but no subscriber
			// can exist yet.
			this.ExecutionState = ExecutionStateEnum.ReadyToStart;
		}

		public event Action OnChanged;
		
		protected void FireOnChanged()
		{
			if (null != this.OnChanged)
			{
				this.OnChanged();
			}
		}

		public float Progress
		{
			get { return this._progress; }
			set
			{
				// Mathf.Approximately suppresses events for tiny float differences, so near-equal
				// updates do not notify listeners.
				if (Mathf.Approximately(this._progress, value))
				{
					return;
				}
				this._progress = value;
				FireOnChanged();
			}
		}

		public IEnumerator Activate()
		{
			// Returns null when no sequence is set or the process is not ReadyToStart, so a second
			// Activate call returns null. ProcessStateResolver treats a null routine as having no
			// steps.
			if (null == this.Process || ExecutionStateEnum.ReadyToStart != this.ExecutionState)
			{
				return null;
			}

			this.ExecutionState = ExecutionStateEnum.InProgress;
			this.Result = ResultInfo.Ok;
			UnityEngine.Debug.LogFormat("+++++++++ {0} ++++++++++\nhas been run", this.Process);
			
			return GetRoutine();
		}

		public virtual void Dispose()
		{
			// Process is cleared before the log line, so the log prints an empty process.
			this.Process = null;

			if (ExecutionStateEnum.InProgress == this.ExecutionState)
			{
				this.ExecutionState = ExecutionStateEnum.Completed;
			}

			UnityEngine.Debug.LogFormat("********* {0} ********\nhas been finished, result: {1}, executionState: {2}", this.Process, this.Result, this.ExecutionState);
		}
		
		public virtual bool IsCompleted
		{
			// Depends on the declaration order of ExecutionStateEnum: Completed and every state
			// declared after it count as completed.
			get { return ExecutionStateEnum.Completed <= this.ExecutionState; }
		}

		public virtual ResultInfo Result { get; protected set; }

		public virtual object ResultObject
		{
			get { return null; }
		}

		public bool IsAbortable { get; protected set; }

		public string Operation
		{
			get { return this._operationName; }
			set
			{
				if (this._operationName == value)
				{
					return;
				}
				this._operationName = value;
				FireOnChanged();
			}
		}

		public string Details
		{
			get { return this._information; }
			set
			{
				if (this._information == value)
				{
					return;
				}
				this._information = value;
				FireOnChanged();
			}
		}

		protected IEnumerable<float> Process { get; set; }

		public ExecutionStateEnum ExecutionState
		{
			get { return this._executionState; }
			set
			{
				if (this._executionState == value)
				{
					return;
				}

				var prev = this._executionState;
				this._executionState = value;

				UnityEngine.Debug.LogFormat(
					string.Format("    '{0}' has changed state:\n{1} => {2}", this.Process, prev, this._executionState));

				FireOnChanged();
			}
		}

		private string _operationName;
		private string _information;

		public void Continue()
		{
			// Sets InProgress unconditionally, even from Terminated or Completed.
			this.ExecutionState = ExecutionStateEnum.InProgress;
		}

		public virtual void Terminate()
		{
			this.ExecutionState = ExecutionStateEnum.Terminated;
		}

		public void ProvideUserDecision(UserDecisionEnum decision)
		{
			ApplyUserDecision(decision);
		}

		protected virtual void ApplyUserDecision(UserDecisionEnum decision)
		{
			switch (decision)
			{
				case UserDecisionEnum.Reject:
				case UserDecisionEnum.Cancel:
					Terminate();
					break;
				default:
					Continue();
					break;
			}
		}

		#region Object overrided

		public override string ToString()
		{
			var retVal = base.ToString();
			retVal += string.Format(
				string.Format("\nProcess: {0}\nState: {1}\nResult: {2}", Process, ExecutionState, Result));
			return retVal;
		}

		#endregion

		protected virtual IEnumerator GetRoutine()
		{
			// The floats the sequence yields are not copied into Progress by this class;
			// subclasses must set Progress themselves.
			return this.Process.GetEnumerator();
		}
	}
}
