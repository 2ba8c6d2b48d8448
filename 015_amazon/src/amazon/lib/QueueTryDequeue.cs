// Queue<T>.TryDequeue as the Asite client calls it (CDE/Asite.cs); .NET Framework 4.8's Queue<T>
// has no TryDequeue, so the same rule stands here: false and default when the queue is empty.
using System.Collections.Generic;

namespace amazon.lib
{
	public static class QueueTryDequeueExtensions
	{
		public static bool TryDequeue<T>(this Queue<T> queue, out T result)
		{
			if (queue.Count == 0)
			{
				result = default;
				return false;
			}
			result = queue.Dequeue();
			return true;
		}
	}
}
