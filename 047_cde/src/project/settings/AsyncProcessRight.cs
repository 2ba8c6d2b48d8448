/*
 * Implements IAsyncProcess as a passive state holder that callers fill in: setProgress records
 * progress and details, and setResult stores the outcome, sets progress to 1 and marks the process
 * completed. Both setters return the same instance, so creating and completing a process can be
 * chained in one expression.
 */
using async;
using amazon.lib;
using UnityEngine;

namespace project.settings
{
	public sealed class AsyncProcessRight : IAsyncProcess, System.IDisposable
	{
		private float progress = 0;

		private string information = string.Empty;
		private ResultInfo result = ResultInfo.Ok;
		private object resultObject = null;

		private bool isCompleted = false;
		public AsyncProcessRight() { }
		public void Activate() { }
		public float Progress { get { return progress; } }
		/// <summary>
		/// No member of this class assigns Operation, so it stays null.
		/// </summary>
		public string Operation { get; private set; }
		public string Details { get { return information; } }
		public ResultInfo Result { get { return result; } }
		public bool IsCompleted { get { return isCompleted; } }
		public object ResultObject { get { return resultObject; } }

		public void Dispose(){}

		public AsyncProcessRight setProgress(float progress, string information)
		{
			this.progress = progress;
			this.information = information;
			return this;
		}
		public AsyncProcessRight setResult(ResultInfo result, object resultObject = null)
		{
			this.result = result;
			this.resultObject = resultObject;
			this.progress = 1;
			this.isCompleted = true;
			return this;
		}
	}
}
