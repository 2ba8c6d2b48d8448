/*
 * Defines InterruptionViewParams, which holds up to three titled decisions with reactions and
 * hotkeys for an interruption window, and three IAsyncProcess implementations. BaseProcess starts
 * as NOT_DONE with Progress 0 and calls its finalizer on Dispose. vibAsyncProcess reads its
 * progress and details live from a ralveto.ProgressAsync until Finish stores a result.
 * SendStatisticActionProcess sends a string through RevisionControl.SendStats on a thread-pool
 * thread.
 */
using System;
using System.Threading;

using amazon.lib;

using UnityEngine;

namespace async
{
	public struct InterruptionViewParams
	{
		public IconTypeEnum iconType;

		public string WindowTitle;

		public string DecisionTitle1;
		public Action DecisionReaction1;
		public KeyCode DecisionHotkey1;

		public string DecisionTitle2;
		public Action DecisionReaction2;
		public KeyCode DecisionHotkey2;

		public string DecisionTitle3;
		public Action DecisionReaction3;
		public KeyCode DecisionHotkey3;

		public Action NativeBackAction;
		public bool CloseOnNativeBack;

		// a button's reaction hands its decision to the given action (TaskProgressMiddle's prompts)
		public void Decision1ActionOption_set(Action<UserDecisionEnum> action) => DecisionReaction1 = () => action(UserDecisionEnum.Option1);
		/// <summary>
		/// InterruptionViewParams is a struct, so these setters change only the instance they are
		/// called on; calling them on a copy leaves the original unchanged.
		/// </summary>
		public void Decision2ActionOption_set(Action<UserDecisionEnum> action) => DecisionReaction2 = () => action(UserDecisionEnum.Option2);
		public void Decision3ActionOption_set(Action<UserDecisionEnum> action) => DecisionReaction3 = () => action(UserDecisionEnum.Option3);

		/// <summary>
		/// Titles become string.Empty rather than null, hotkeys KeyCode.None, reactions null, and
		/// CloseOnNativeBack false.
		/// </summary>
		public void Reset()
		{
			this.iconType = IconTypeEnum.None;

			this.DecisionTitle1 = string.Empty;
			this.DecisionReaction1 = null;
			this.DecisionHotkey1 = KeyCode.None;

			this.DecisionTitle2 = string.Empty;
			this.DecisionReaction2 = null;
			this.DecisionHotkey2 = KeyCode.None;

			this.DecisionTitle3 = string.Empty;
			this.DecisionReaction3 = null;
			this.DecisionHotkey3 = KeyCode.None;

			this.NativeBackAction = null;
			this.CloseOnNativeBack = false;

			this.WindowTitle = string.Empty;
		}
	}

	public abstract class BaseProcess : IAsyncProcess
	{
		private Action<IAsyncProcess> finalizer;

		public BaseProcess(Action<IAsyncProcess> finalizer)
		{
			this.finalizer = finalizer;
			this.Progress = 0;
			// IsCompleted stays false until a subclass sets it, because only subclasses can write
			// these properties.
			this.Result = new ResultInfo(amazon.lib.Result.NOT_DONE, null);
			this.IsCompleted = false;
		}

		public virtual void Dispose()
		{
			// The finalizer runs on every Dispose whether or not the process completed, unlike
			// AsyncProcessWithFinisher, which checks for completion.
			if (null != this.finalizer)
			{
				this.finalizer(this);
			}
		}

		#region IAsyncProcess implementation

		public float Progress { get; protected set; }

		public string Operation { get; protected set; }

		public string Details { get; protected set; }

		public ResultInfo Result { get; protected set; }

		public bool IsCompleted { get; protected set; }
		public object ResultObject {  get; protected set; }

		#endregion
	}

	/// <summary>
	/// The base class for waiting a vib process with showing wait indicator
	/// </summary>
	public sealed class vibAsyncProcess : IAsyncProcess
	{
		/// <summary>
		/// Progress and Details are read from the ralveto interface on every access and are not
		/// cached.
		/// </summary>
		public float Progress { get { return Process.Get(); } }

		public string Operation { get; private set; }

		public string Details
		{
			get
			{
				string details;
				Process.Get(out details);
				return details;
			}
		}

		public ralveto.ProgressAsyncInterface Process { get; private set; }

		public vibAsyncProcess()
		{
			this.Result = new ResultInfo(amazon.lib.Result.NOT_DONE, null);
			this.IsCompleted = false;
			this.Process = new ralveto.ProgressAsync(null);
		}

		public ResultInfo Result { get; private set; }

		public object ResultObject { get { return null; } }

		public bool IsCompleted { get; private set; }

		/// <summary>
		/// Finish is the only way this process becomes completed; Dispose does nothing.
		/// </summary>
		public void Finish(ResultInfo result)
		{
			this.Result = result;
			this.IsCompleted = true;
		}

		public void Dispose()
		{
			// doing nothing
		}
	}

	/// <summary>
	/// Core methodics of sending stattistic has a lot of restrictions
	/// The only methods which a allowed is background call
	/// There is no place to put this function in binary & consolidated staticstic managment
	/// So such a process is useful
	/// <b>Hacky!</b>
	/// </summary>
	public sealed class SendStatisticActionProcess : IAsyncProcess
	{
		string data;

		public SendStatisticActionProcess(string _data)
		{
			data = _data;
			Progress = 0;
			IsCompleted = false;
		}

		#region IAsyncProcess implementation
		public float Progress { get; private set; }

		public string Operation { get; private set; }

		public string Details { get; private set; }

		public ResultInfo Result { get; private set; }

		public bool IsCompleted { get; private set; }

		public object ResultObject { get; private set; }

		/// <summary>
		/// Runs synchronously. An exception is logged and turned into a NOT_DONE result carrying
		/// the exception. Progress is set to 1 and IsCompleted to true in either case, and the
		/// method returns the res field of the stored ResultInfo.
		/// </summary>
		public Result Action(int timeoutMs = 0)
		{
			try
			{
				this.Progress = 0;

				var op = RevisionControl.SendStats(data, timeoutMs);
				this.Result = op;
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				this.Result = new ResultInfo(amazon.lib.Result.NOT_DONE, null, ex);
			}

			// END background operation
			this.Progress = 1;

			// Set last, after Result and Progress have been written.
			IsCompleted = true;

			return this.Result.res;
		}

		public void Activate()
		{
			// Returns at once and runs Action on a pool thread with the default timeoutMs of 0.
			// The returned Result is discarded, so callers must read Result and IsCompleted
			// instead.
			ThreadPool.QueueUserWorkItem((state) => this.Action());
		}

		public void Dispose()
		{
		}

		#endregion
	}
}
