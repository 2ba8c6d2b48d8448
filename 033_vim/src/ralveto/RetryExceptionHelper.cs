/*
 * Runs an async operation up to attemptsCount times, passing the zero-based attempt index, and
 * retries after a 100 ms delay only when it throws TException.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ralveto
{
	public static class RetryExceptionHelper
	{
		public static async Task RetryExceptionAsync<TException>(int attemptsCount, Func<int, Task> operation)
			where TException : Exception
		{
			Debug.Assert(operation != null);
			Debug.Assert(attemptsCount > 0);

			int currentAttemptIndex = 0;

			while (true)
			{
				try
				{
					if (currentAttemptIndex > 0)
					{
						await Task.Delay(100).ConfigureAwait(false);
					}

					await operation(currentAttemptIndex).ConfigureAwait(false);
					return;
				}
				catch (TException)
				{
					// With attemptsCount 3, a TException at index 2 is rethrown.
					if (currentAttemptIndex == attemptsCount - 1)
					{
						throw;
					}

					++currentAttemptIndex;
				}
				catch (Exception)
				{
					throw;
				}
			}
		}
	}
}
