/*
 * Keeps distinct non-null references in insertion order, with Peek returning the most recently put
 * item still present; withdrawing that item makes the one put before it current again.
 */
using System;
using System.Collections.Generic;

namespace aux
{
    public class PrecedenceList<T> where T : class
    {
        readonly List<T> collection = new List<T>();

        public bool Put(T item)
        {
            if (item == null) throw new ArgumentNullException();
            // Putting an item that is already present returns false and leaves it at its old
            // position; it is not moved to the top.
            if (collection.Contains(item)) return false;

            collection.Add(item);
            return true;
        }

        public bool Withdraw(T item)
        {
            if (item == null) throw new ArgumentNullException();
            return collection.Remove(item);
        }

        public T Peek()
        {
            int count = collection.Count;
            // An empty list throws here instead of returning null, so callers should check Count
            // first.
            if (count == 0) throw new InvalidOperationException();

            return collection[count - 1];
        }

        public int Count { get { return collection.Count; } }

    }
}
