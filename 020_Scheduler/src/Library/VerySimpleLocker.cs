/*
 * A non-blocking try-lock: TryLock returns null while the flag is set, and otherwise returns a
 * disposable that sets the flag and clears it on Dispose.
 */
namespace Scheduler.Library;

public sealed class VerySimpleLocker : IDisposable
{
	private LockObject _lock { get; }

	VerySimpleLocker(LockObject @lock)
	{
		_lock = @lock;
		_lock.IsLocked = true;
	}

	public void Dispose()
	{
		_lock.IsLocked = false;
	}
	
	public static IDisposable? TryLock(LockObject @lock)
	{
		// The monitor makes the check and set atomic between concurrent TryLock callers.
		lock (@lock)
		{
			if (@lock.IsLocked)
				return null;

			return new VerySimpleLocker(@lock);
		}
	}

	public class LockObject
	{
		public bool IsLocked { get; protected internal set; }

		// the scheduler app's (030) form: _lock.TryLock()
		public IDisposable? TryLock() => VerySimpleLocker.TryLock(this);
	}
}
