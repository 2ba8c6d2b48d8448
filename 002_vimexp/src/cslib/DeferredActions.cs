// Written for the build: the cslib helpers EntityStorage uses (work items for its database
// thread, a pool for them, attribute value kinds). Only the members the callers use.
using System.Collections.Concurrent;

namespace cslib
{
    /// <summary>
    /// A unit of work queued to the storage's database thread and run there.
    /// </summary>
    public interface IDeferredAction
    {
        void Invoke(vimexp.EntityStorage exerciser);
    }

    /// <summary>
    /// Reuses action objects: Acquire hands out a pooled instance (or a new one), Release returns it.
    /// Safe to use from several threads.
    /// </summary>
    public static class ActionPool<T> where T : class, new()
    {
        static readonly ConcurrentBag<T> _free = new ConcurrentBag<T>();

        public static T Acquire() => _free.TryTake(out var item) ? item : new T();

        public static void Release(T item)
        {
            if (item != null)
                _free.Add(item);
        }
    }

    /// <summary>
    /// Kind of an attribute's value (AttribBase.value_type); the numbers are those of the
    /// property value types (Linear = 7, Area = 9, Volume = 10).
    /// </summary>
    public enum AttributeDataType
    {
        DataLength = 7,
        DataArea = 9,
        DataVolume = 10,
    }
}
