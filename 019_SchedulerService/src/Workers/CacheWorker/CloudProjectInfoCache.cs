/*
 * Keeps a dictionary of lazily started project-info lookups, keyed by string, for each async flow.
 * Callers in one flow share one pending task per key.
 */
using System.Collections.Concurrent;
using Scheduler.Library;
using Scheduler.Library.Cloud;

namespace Scheduler.Service.Workers.CacheWorker;

public class CloudProjectInfoCache
{
	public class AsyncLazy<T> : Lazy<Task<T>>
	{
		public AsyncLazy(Func<Task<T>> valueFactory) : base(valueFactory) {}
	}
	
	/// <summary>
	/// AsyncLocal makes the value null until it is assigned, for example from New(). Child flows
	/// inherit it, but a value assigned inside an awaited child is not seen by the caller.
	/// </summary>
	private static readonly AsyncLocal<ConcurrentDictionary<string, AsyncLazy<CloudProjectInfoResponse>>> _current = new();
	public static ConcurrentDictionary<string, AsyncLazy<CloudProjectInfoResponse>> Current {
		get => _current.Value;
		set => _current.Value = value;
	}

	public static ConcurrentDictionary<string, AsyncLazy<CloudProjectInfoResponse>> New() 
		=> new ConcurrentDictionary<string, AsyncLazy<CloudProjectInfoResponse>>();
}
