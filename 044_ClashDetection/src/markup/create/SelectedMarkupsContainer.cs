/*
 * Keeps the ordered list of selected markups, keeps each markup's selection outline and handles in
 * step with it, and raises OnSelectionChanged when it changes. Every change method recomputes
 * IsPin2DSelected from the list and, except Clear, reapplies the visuals to all selected markups,
 * since handles show only for a single selection. GetBounds unions the selected markups' bounds in
 * their own space and in GUI space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

namespace markup.create
{
    public class SelectedMarkupsContainer
    {
        /// <summary>
        /// Read-only view of the live list, not a copy; callers that change the selection while
        /// looping must copy it first.
        /// </summary>
        public IReadOnlyList<IEditableMarkup> Markups => markups;
        public event Action OnSelectionChanged;

        public bool IsPin2DSelected { get; private set; }
        private List<IEditableMarkup> markups = new List<IEditableMarkup>();

        public void SetSelected(IEditableMarkup markup)
        {
            // Two change events are raised: one from Clear, even when the selection was already
            // empty, and one at the end. A null markup leaves the selection empty.
            Clear(callEvent: true);
            AddToSelected(markup, callEvent: false);
            RefreshIs2DPinSelected();
            OnSelectionChanged?.Invoke();
        }
        public void AddToSelected(IEditableMarkup markup, bool callEvent = true)
        {
            // Null and already-selected markups are ignored with no event. Adding a second markup
            // calls RefreshSelectionView, which hides the handles of the first.
            bool haveNewMarkuo = markup != null && !markups.Contains(markup);
            if (haveNewMarkuo)
            {
                markups.Add(markup);
                RefreshSelectionView();
                RefreshIs2DPinSelected();
                if (callEvent)
                    OnSelectionChanged?.Invoke();
            }
        }


        public void AddToSelected(IEnumerable<IEditableMarkup> markups)
        {
            // The check is on the input, not on what survives the filter, so an input of only
            // nulls or already-selected markups still raises the event; a lazy input is enumerated
            // twice.
            bool haveNewMarkuo = markups != null && markups.Any();
            if (haveNewMarkuo)
            {
                this.markups.AddRange(markups.Where(m => m != null && !this.markups.Contains(m)));
                RefreshSelectionView();
                RefreshIs2DPinSelected();
                OnSelectionChanged?.Invoke();
            }
        }

        public void RemoveFromSelected(IEditableMarkup markup)
        {
            bool isRemoved = markups.Remove(markup);
            if (isRemoved)
            {
                // The removed markup loses its visuals, then the rest are refreshed; going from
                // two markups to one brings back the remaining markup's handles.
                DeselectMarkup(markup);
                RefreshSelectionView();
                RefreshIs2DPinSelected();
                OnSelectionChanged?.Invoke();
            }
        }

        public void Clear(bool callEvent = true)
        {
            foreach (var m in markups)
            {
                DeselectMarkup(m);
            }
            markups.Clear();
            RefreshIs2DPinSelected();
            if (callEvent)
                OnSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Returns bounds for selected markups
        /// </summary>
        /// <returns> (Bounds in virtual sheet space, screen space bounds)</returns>
        public (Rect, Rect) GetBounds()
        {
            // Converts both corners to GUI space; Min and Max reorder them because the conversion
            // may leave them unordered, as when an axis is flipped.
            Rect getBounds(IEditableMarkup markup)
            {
                var r = markup.GetBounds();

                var min = r.min;
                var max = r.max;

                min = markup.relative2gui(min);
                max = markup.relative2gui(max);


                var minGui = Vector2.Min(min, max);
                var maxGui = Vector2.Max(min, max);

                return Rect.MinMaxRect(minGui.x, minGui.y, maxGui.x, maxGui.y);
            }


            // An empty selection returns Rect.zero for both rects.
            Rect bounds = Rect.zero;
            Rect vectorBounds = Rect.zero;
            // The first markup seeds the union so Rect.zero's origin is not included. For GUI
            // bounds (10,10)-(20,20) and (15,5)-(30,12), the result is (10,5)-(30,20).
            bool skipFirst = true;

            foreach (var markup in markups)
            {
                if (skipFirst)
                {
                    {
                        skipFirst = false;
                        bounds = getBounds(markup);
                        vectorBounds = markup.GetBounds();
                    }
                }
                else
                {
                    var ob = getBounds(markup);
                    bounds.xMin = Mathf.Min(bounds.xMin, ob.xMin);
                    bounds.yMin = Mathf.Min(bounds.yMin, ob.yMin);
                    bounds.xMax = Mathf.Max(bounds.xMax, ob.xMax);
                    bounds.yMax = Mathf.Max(bounds.yMax, ob.yMax);

                    var ob2 = markup.GetBounds();
                    vectorBounds.xMin = Mathf.Min(vectorBounds.xMin, ob2.xMin);
                    vectorBounds.yMin = Mathf.Min(vectorBounds.yMin, ob2.yMin);
                    vectorBounds.xMax = Mathf.Max(vectorBounds.xMax, ob2.xMax);
                    vectorBounds.yMax = Mathf.Max(vectorBounds.yMax, ob2.yMax);
                }
            }
            // Order matches the summary: markup-space bounds first, GUI bounds second.
            return (vectorBounds, bounds);
        }

        public bool IsSelected(IEditableMarkup markup)
        {
            return markups.Contains(markup);
        }

        void RefreshSelectionView()
        {
            bool showEndPoints = markups.Count == 1;
            foreach (var markup in markups)
            {
                markup.ToggleHandlesVisible(showEndPoints);
                markup.ShowSelection = true;
            }
        }

        private void DeselectMarkup(IEditableMarkup markup)
        {
            markup.ToggleHandlesVisible(false);
            markup.ShowSelection = false;
        }

        private void RefreshIs2DPinSelected()
        {
            // True when any selected markup is a 2D pin.
            IsPin2DSelected = Markups.Any(m => MarkupHelper.Is2DPin(m));
        }
    }
}
