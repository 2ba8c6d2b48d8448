/*
 * Reference-counts input blocking across all instances. Each constructor adds a holder and blocks
 * platform input after a yield. Each Dispose removes one, and input is unblocked only when none
 * remain.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using aux;

internal sealed class InputBlocker : IDisposable
{
	static int counter;

	public static int Counter
	{
		get { return Interlocked.CompareExchange(ref counter, 0, 0); }
	}

	void Acquire()
	{
		Interlocked.Increment(ref counter);
	}

	void Release()
	{
		Interlocked.Decrement(ref counter);
	}

	public InputBlocker()
	{
		Acquire();
		BlockInputNextFrame().HandleExceptions();
	}

	public void Dispose()
	{
		Release();
		if (Counter == 0)
			BlockInput(false);
	}

	async Task BlockInputNextFrame()
	{
		// A blocker disposed before this continuation runs leaves the counter at zero, so input is
		// never blocked.
		await Task.Yield();
		if (Counter > 0)
			BlockInput(true);
	}

	static void BlockInput(bool blocked)
	{
		SingletonShared<IPlatformSpecific>.Instance.IgnoreInput = blocked;
	}
}
