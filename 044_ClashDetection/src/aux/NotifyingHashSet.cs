/*
 * A HashSet<T> whose Add, Remove and Clear report the new Count through OnCountWasChanged, but
 * only when the call really changed the set's contents.
 */
using System;
using System.Collections.Generic;

namespace aux
{
    public class NotifyingHashSet<T> : HashSet<T>
    {
        /// <summary>
        /// These members hide rather than override the HashSet methods, so the event fires only for
        /// calls made through a NotifyingHashSet&lt;T&gt;-typed reference.
        /// </summary>
        public bool Add(T item)
        {
            bool ret = base.Add(item);
            if (ret) FireOnCountWasChanged();
            return ret;
        }

        public void Clear()
        {
            int n = base.Count;
            base.Clear();
            // Clearing an already empty set leaves Count at zero, so no event is raised.
            if (n != base.Count) FireOnCountWasChanged();
        }

        public bool Remove(T item)
        {
            bool ret = base.Remove(item);
            if (ret) FireOnCountWasChanged();
            return ret;
        }

        public event Action<int> OnCountWasChanged;
        private void FireOnCountWasChanged()
        {
            OnCountWasChanged?.Invoke(Count);
        }

    }
}
