/*
 * Keeps a most-recently-used list of at most five preset scales, newest first. The list is built
 * lazily on the first Use or enumerated Get. It is seeded from the supplied getter, with
 * duplicates dropped and only the first five kept. Use moves a known preset to the front or
 * inserts a new one there, dropping the oldest when the list is full.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Measurements2D
{
    public class RecentPresetScaleTracker
    {
        private const int MaxElements = 5;

        private readonly Func<IEnumerable<ePresetScale>> initialListGetter;

        private LinkedList<ePresetScale> presets;

        public RecentPresetScaleTracker(Func<IEnumerable<ePresetScale>> initialListGetter)
        {
            this.initialListGetter = initialListGetter;
        }

        /// <summary>
        /// Example with [A,B,C,D,E]: Use(F) drops E and gives [F,A,B,C,D]; Use(C) only moves C to
        /// the front and gives [C,A,B,D,E]. The count never exceeds MaxElements.
        /// </summary>
        public void Use(ePresetScale preset)
        {
            if (presets == null)
            {
                CreateList();
            }

            var node = presets.Find(preset);
            if (node == null)
            {
                if (presets.Count == MaxElements)
                {
                    presets.RemoveLast();
                }

                presets.AddFirst(preset);
            }
            else
            {
                presets.Remove(node);
                presets.AddFirst(node);
            }
        }

        /// <summary>
        /// This is an iterator, so CreateList runs when enumeration starts, not when Get is called.
        /// Items are yielded straight from the live linked list.
        /// </summary>
        public IEnumerable<ePresetScale> Get()
        {
            if (presets == null)
            {
                CreateList();
            }

            foreach (var preset in presets)
            {
                yield return preset;
            }
        }

        /// <summary>
        /// Seeding keeps the getter's order and the first occurrence of each preset, and stops as
        /// soon as five are stored. Without a getter the list starts empty.
        /// </summary>
        private void CreateList()
        {
            presets = new LinkedList<ePresetScale>();
            if (initialListGetter != null)
            {
                var initialList = initialListGetter.Invoke();
                foreach (var preset in initialList)
                {
                    if (!presets.Contains(preset))
                    {
                        presets.AddLast(preset);
                    }

                    if (presets.Count == MaxElements)
                    {
                        return;
                    }
                }
            }
        }
    }
}
