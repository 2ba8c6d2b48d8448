/*
 * Measures time from construction to Dispose and logs it with the given message through Unity's
 * Debug.Log.
 */
using Diagnostics = System.Diagnostics;
using System;
using UnityEngine;

namespace aux
{
	public sealed class Watcher : IDisposable
    {
		private readonly string message;
		private readonly Diagnostics.Stopwatch watcher = new Diagnostics.Stopwatch();

		public Watcher(string msg)
        {
			message = msg;
			watcher.Start();
        }

        public void Dispose()
        {
			// Stopped before logging, so the time spent logging is not counted.
			watcher.Stop();
			Debug.Log($"{message}, elapsed: {watcher.Elapsed.TotalSeconds} sec");
		}
    }
}
