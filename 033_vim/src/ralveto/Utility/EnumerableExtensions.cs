/*
 * Runs a callback on each element of a sequence in order. The async form awaits each call before
 * it starts the next, so calls never overlap.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ralveto.Utility
{
	public static class EnumerableExtensions
	{
		public static void ForEach<T>(this IEnumerable<T> source, System.Action<T> action)
		{
			foreach (var element in source)
			{
				action(element);
			}
		}

		public static async Task ForEachAsync<T>( this IEnumerable<T> source, System.Func<T, Task> func )
		{
			foreach ( var element in source )
			{
				await func( element );
			}
		}
	}
}
