using System.Diagnostics;

namespace Scheduler.Library.StatisticEvent;

/// <summary>
/// Represents a timer that records the elapsed time on the work time that can be paused.
/// <para>Includes implementation of the <see cref="System.IDisposable"/> and <see cref="System.IAsyncDisposable"/> interfaces.</para>
/// </summary>
public sealed class WorkSessionTimer : IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Serializes state changes so that two threads calling Start or Pause cannot both act on the
	/// stopwatch.
	/// </summary>
	private readonly object _lockObj = new object();
	/// <summary>
	/// Set to null on dispose; the null-conditional reads fall back to zero or false.
	/// </summary>
	private Stopwatch? _stopwatch = new Stopwatch();
	/// <summary>
	/// 0 while live, 1 once disposed; set through Interlocked so that disposal runs once.
	/// </summary>
	private int _disposeState;

    /// <summary>
    /// Gets the timestamp representing the last recorded start time of the session.
    /// </summary>
    public DateTime LastStartTime { get; private set; }

	/// <summary>
	/// Gets the elapsed time measured by the timer.
	/// </summary>
	public TimeSpan Elapsed
	{
		get
		{
			ThrowIfDisposed();

			return _stopwatch?.Elapsed ?? TimeSpan.Zero;
		}
	}

	/// <summary>
	/// Gets the elapsed time (in milliseconds) measured by the timer.
	/// </summary>
	public long ElapsedMilliseconds
	{
		get
		{
			ThrowIfDisposed();

			return _stopwatch?.ElapsedMilliseconds ?? 0L;
		}
	}

	/// <summary>
	/// Gets a value indicating whether the timer was started.
	/// Returns <c>false</c>, if timer is in paused state.
	/// </summary>
	public bool IsRunning
	{
		get
		{
			ThrowIfDisposed();

			return _stopwatch?.IsRunning ?? false;
		}
	}

	/// <summary>
	/// Starts or resumes measuring the elapsed time if measurement is not in progress.
	/// </summary>
	public void Start()
	{
		ThrowIfDisposed();

		// The lock-free check is a fast path; the check is repeated under the lock because state
		// may change in between.
		if (IsRunning)
			return;

		lock (_lockObj)
		{
			if (!IsRunning)
			{
				// Updated only by Start, so Resume keeps the earlier start time.
				LastStartTime = DateTime.Now;
				_stopwatch?.Start();
			}
		}
	}

	/// <summary>
	/// Stops the measurement.
	/// </summary>
	public void Pause()
	{
		ThrowIfDisposed();

		if (!IsRunning)
			return;

		lock (_lockObj)
		{
			if (IsRunning)
				_stopwatch?.Stop();
		}
	}

	/// <summary>
	/// Resumes measuring elapsed time if the measurement is not in progress.
	/// </summary>
	public void Resume()
	{
		ThrowIfDisposed();

		if (IsRunning)
			return;

		lock (_lockObj)
		{
			if (!IsRunning)
				_stopwatch?.Start();
		}
	}

	/// <summary>
	/// Stops the timer and resets the elapsed time.
	/// </summary>
	public void Reset()
	{
		// Takes the lock without a running check, so it also clears a paused timer.
		ThrowIfDisposed();

		lock (_lockObj)
		{
			_stopwatch?.Stop();
			_stopwatch?.Reset();
		}
	}

	#region Disposables

	/// <summary>
	/// Frees stored resources.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
	}

	/// <summary>
	/// Frees stored resources asynchronously.
	/// </summary>
	/// <returns>A <see cref="ValueTask"/> for the dispose operation.</returns>
	public ValueTask DisposeAsync()
	{
		Dispose(true);
		return ValueTask.CompletedTask;
	}

	private void Dispose(bool disposing)
	{
		if (!disposing)
			return;

		// Only the first caller gets past this; later Dispose or DisposeAsync calls return without
		// doing anything.
		if (Interlocked.Exchange(ref _disposeState, 1) != 0)
			return;

        _stopwatch?.Stop();
        _stopwatch?.Reset();
        _stopwatch = null;
	}

	/// <summary>
	/// Every public member calls this first, so any use after dispose throws
	/// ObjectDisposedException.
	/// </summary>
	private void ThrowIfDisposed()
	{
		if (_disposeState != 0) throw new ObjectDisposedException(GetType().FullName); // net48 has no ObjectDisposedException.ThrowIf
	}

	#endregion
}
