/*
 * Fixed list of viewer items with a current item. The constructor copies the list and picks the
 * item at the given index. GoNext and GoPrevious move to an adjacent item and raise
 * OnContextChanged only when the current item changed. The state queries report the neighbours'
 * names and the current position for the UI.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace embedded_viewer
{
    public class StaticViewerItemsContainer : IItemsContainer
    {
        private IViewerCaller current;
        private bool isIssueItems;

        public event Action OnContextChanged;

        List<IViewerCaller> items = new List<IViewerCaller>();

        public StaticViewerItemsContainer(List<IViewerCaller> items, int index, bool isIssueItems)
        {
            // The list is copied, so later changes to the caller's list do not affect this
            // container.
            this.items = new List<IViewerCaller>(items);
            this.isIssueItems = isIssueItems;
            // A bad index logs a warning and falls back to the first item, or to null when the
            // list is empty. For example, index 5 with 3 items selects the first item.
            var checkRange = items.CheckIndexInRange(index);
            if (checkRange != null)
            {
                this.current = items[checkRange.Value];
            }
            else
            {
                current = null;
                Debug.LogWarning("Exception: [StaticViewerItemsContainer] wrong index");
                if (items.Count > 0)
                {
                    current = items[0];
                }
            }
        }

        public void Activate()
        {

        }

        public void Deactivate()
        {

        }

        IViewerCaller IItemsContainer.GetCurrent()
        {
            return current;
        }

        void IItemsContainer.GoNext()
        {
            TrySetConsecutiveItemAsCurrent(next: true);
        }

        void IItemsContainer.GoPrevious()
        {
            TrySetConsecutiveItemAsCurrent(next: false);
        }

        void IItemsContainer.GetNextPreviousState(out NextPrevData? state)
        {
            var next = GetConsecutive(next: true);
            var prev = GetConsecutive(next: false);
            // Names are null for a missing neighbour.
            state = new NextPrevData(next != null, prev != null, next?.DocumentName, prev?.DocumentName);
        }


        void IItemsContainer.GetCurrentIndex(out IndexData? state)
        {
            state = new IndexData(GetCurrentIndex(), items.Count);
        }

        private int GetCurrentIndex()
        {
            // Matching is by reference. FindIndex gives -1 when current is null or not in the
            // list, so an empty container reports index -1 of 0.
            return items.FindIndex((v) =>  { return v == current; });
        }

        private void TrySetConsecutiveItemAsCurrent(bool next)
        {
            var consecutive = GetConsecutive(next);
            if (consecutive != null)
            {
                current = consecutive;
                OnContextChanged?.Invoke();
            }
        }

        private IViewerCaller GetConsecutive(bool next)
        {
            // A null result counts as no neighbour and leaves the current item unchanged.
            return items.FindConsecutiveElem(current, next, tryReturnLastOrFirst: false);
        }

        bool IItemsContainer.IsIssueItems()
        {
            return isIssueItems;
        }
    }
}
