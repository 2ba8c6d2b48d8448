using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ralveto.Utility
{
	/// <summary>
	/// Polls a condition every 100 ms until it holds, the time limit passes, or cancellation is
	/// requested.
	/// </summary>
	public class WaitHelper
	{
		/// <summary>
		/// Error is null on success; any non-null text means failure.
		/// </summary>
		public class WaitResult
		{
			public WaitResult(string error)
			{
				Error = error;
			}

			public string Error { get; set; }

			public static WaitResult Success()
			{
				return new WaitResult(null);
			}

			public static WaitResult Failed(string error)
			{
				return new WaitResult(error);
			}
		}

		/// <summary>
		/// A static method that will wait until the specified operation returns true or a timeout is reached
		/// </summary>
		/// <param name="operation">The asynchronous operation to wait for</param>
		/// <param name="waitLimit">The maximum amount of time to wait for the operation to return true. If not provided, defaults to 10 seconds.</param>
		/// <returns>A Task representing the asynchronous operation</returns>
		public static Task WaitUntil(System.Func<Task<bool>> operation, System.TimeSpan? waitLimit)
		{
			// Throws TimeoutException when the condition is still false after the limit, 10
			// seconds by default.
			return WaitAsync( async () =>
			{
				var waitResult = await operation().ConfigureAwait(false);
				return waitResult ? WaitResult.Success() : WaitResult.Failed("Timeout expired");
			},
			waitLimit ?? System.TimeSpan.FromSeconds(10));
		}
		
		public static Task TryWaitUntil(System.Func<bool> predicate, System.TimeSpan? waitLimit = null, CancellationToken token = default(CancellationToken))
			=> TryWaitUntil(() => Task.FromResult(predicate()), waitLimit, token);
		
		/// <summary>
		/// Returns without throwing; the caller cannot see whether the wait succeeded or timed out.
		/// </summary>
		public static Task TryWaitUntil(
			System.Func<Task<bool>> predicate, 
			System.TimeSpan? waitLimit = null,
			CancellationToken token = default(CancellationToken) )
		{
			return TryWaitAsync(
				async () =>
				{
					var waitResult = await predicate().ConfigureAwait(false);
					return waitResult ? WaitResult.Success() : WaitResult.Failed("Timeout expired");
				},
				waitLimit ?? System.TimeSpan.FromSeconds( 10 ), token );
		}

		/// <summary>
		/// A method to wait for an asynchronous operation to return a certain result
		/// </summary>
		/// <param name="operation">The operation to run asynchronously</param>
		/// <param name="waitLimit">The maximum amount of time to wait for the operation to return</param>
		/// <returns>A Task representing the asynchronous operation</returns>
		/// <exception cref="System.TimeoutException">Thrown if the operation did not return a valid result within the wait limit</exception>
		public static async Task WaitAsync(System.Func<Task<WaitResult>> operation, System.TimeSpan waitLimit)
		{
			var waitResult = await TryWaitAsync(operation, waitLimit).ConfigureAwait(false);
			if (waitResult.Error != null)
				throw new System.TimeoutException(waitResult.Error);
		}

		/// <summary>
		/// Tries to execute a function until it succeeds or until the specified wait limit has elapsed
		/// </summary>
		/// <param name="operation">The function to execute</param>
		/// <param name="waitLimit">The maximum amount of time to wait for the function to succeed</param>
		/// <returns>A result indicating whether the function succeeded or failed</returns>
		public static async Task<WaitResult> TryWaitAsync(System.Func<Task<WaitResult>> operation, System.TimeSpan waitLimit, CancellationToken token = default(CancellationToken))
		{
			// The operation always runs at least once, even with a zero limit. The limit is
			// checked only after a failed call, so a slow operation can overrun it by up to one
			// call plus 100 ms.
			var stopwatch = Stopwatch.StartNew();
			while (true)
			{
				// Cancellation is checked once per round, not during the delay or the operation
				// itself.
				if ( token.IsCancellationRequested )
					return new WaitResult( "token.IsCancellationRequested" );
				
				var waitResult = await operation().ConfigureAwait(false);
				// No error: the operation succeeded
				if (waitResult.Error == null)
					return waitResult;

				// Error: if the wait limit has not yet been reached, wait a little before invoking the operation again
				if (stopwatch.Elapsed < waitLimit)
				{
					await Task.Delay(100).ConfigureAwait(false);
				}
				// Wait limit has been reached!
				else
					return waitResult;
			}
		}
	}
}
