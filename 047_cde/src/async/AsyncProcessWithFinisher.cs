/*
 * Wraps an IAsyncProcess and passes every status property straight through. It adds one step on
 * Dispose: if the inner process has completed, the finalizer callback receives it before the inner
 * process is disposed. If the wrapper is disposed before completion, the callback is skipped.
 */
using System;
using amazon.lib;

namespace async
{
	/// <summary>
	/// Wrapper for a base process with sterilization at the end operation
	/// </summary>
	public sealed class AsyncProcessWithFinisher : IAsyncProcess
	{
		private readonly IAsyncProcess process;
		private readonly Action<IAsyncProcess> finilizer;

		public AsyncProcessWithFinisher(IAsyncProcess process, Action<IAsyncProcess> finalizer)
		{
			this.process = process;
			this.finilizer = finalizer;
		}

		#region IAsyncProcess implementation

		public float Progress { get { return this.process.Progress; } }

		public string Operation { get { return this.process.Operation; } }

		public string Details { get { return this.process.Details; } }

		public ResultInfo Result { get { return this.process.Result; } }

		public bool IsCompleted { get { return this.process.IsCompleted; } }

		public object ResultObject { get { return this.process.ResultObject; } }

		#endregion

		#region IDisposable implementation

		public void Dispose()
		{
			// A null finalizer is allowed and simply skipped.
			if (this.process.IsCompleted && null != this.finilizer)
			{
				this.finilizer(this.process);
			}

			// The inner process is disposed in every case. The finalizer runs first, so it can
			// still read Result and ResultObject.
			this.process.Dispose();
		}

		#endregion

		#region Object overriden

		public override string ToString()
		{
			var str = base.ToString();
			// The output looks like the wrapper's type name followed by the inner process's
			// ToString in parentheses.
			str = string.Format("{0} ({1})", str, this.process);
			return str;
		}

		#endregion
	}
}
