/*
 * Captures the order and selection of a tree of clash rows, keyed by GUID, so they can be restored
 * after the list is rebuilt. The constructor records each row's position among its siblings and
 * whether the row is selected, recursing into children. ApplyToPresenters first sorts the top
 * level and each child list by those saved positions. It then restores selection and expands the
 * collapsed parent of any restored selected row. The scroll position is carried alongside for the
 * caller to restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel {
    public struct ResultsSelectionCast {
        /// <summary>
        /// Sorting indices count within each sibling list, so a child's index is only meaningful
        /// when compared with its siblings.
        /// </summary>
        Dictionary<Guid, Cast> dictionary;
        public float NormalizedScrollPosition;
        
        public ResultsSelectionCast(float scrollPos, List<ClashBase> presenters) {
            this.dictionary = new Dictionary<Guid, Cast>();
            this.NormalizedScrollPosition = scrollPos;
            int index = 0;
            foreach (var pr in presenters) {
                AddToCast(pr, index);
                index++;
            }
        }

        public void ApplyToPresenters(List<ClashBase> presenters) {
            LoadOrder(presenters);
            LoadSelection(presenters);
        }

        // ============ Selection cast
        private void LoadSelection(List<ClashBase> presenters) {
            foreach (var pr in presenters) {
                LoadIsSelected(pr);
            }
        }
        
        private void LoadIsSelected(ClashBase presenter) {
            if (this.dictionary.TryGetValue(presenter.GUID, out Cast cast)) {
                presenter.SetIsSelected(cast.IsSelected);

                // Expanding the parent keeps a restored selected child from being left inside a
                // collapsed group.
                if (cast.IsSelected && presenter.Parent != null && !presenter.Parent.IsExpanded) {
                    presenter.Parent.SetIsExpanded(true, true);
                }
            } else {
                // Rows that were not present at capture time are deselected.
                presenter.SetIsSelected(false);
            }

            if (presenter.Children != null) {
                foreach (var ch in presenter.Children) {
                    LoadIsSelected(ch);
                }
            }
        }

        // ============ Sorting cast
        private void LoadOrder(List<ClashBase> presenters) {
            // A default-constructed struct has no dictionary, so there is nothing to sort by.
            if (this.dictionary == null) {
                return;
            }

            presenters.Sort(Compare);
            foreach (var pr in presenters) {
                // Only one level of children is sorted, and grandchildren keep their current
                // order.
                if (pr.Children != null && pr.Children.Count > 1) {
                    pr.SortChildren(Compare);
                }
            }
        }

        private int Compare(ClashBase a, ClashBase b) {
            int aIndex = TryGetIndex(a);
            int bIndex = TryGetIndex(b);
            return aIndex.CompareTo(bIndex);
        }

        private int TryGetIndex(ClashBase presenter) {
            if (dictionary.TryGetValue(presenter.GUID, out Cast cast)) {
                return cast.SortingIndex;
            } else {
                // Unknown rows get int.MaxValue and so sort after every captured row. List.Sort is
                // not stable, so several unknown rows may end up in any order among themselves.
                return int.MaxValue;
            }
        }

        private void AddToCast(ClashBase presenter, int index) {
            if (this.dictionary.ContainsKey(presenter.GUID)) {
                // A duplicate GUID is only logged, and the later row overwrites the earlier entry.
                Debug.Log($"Dictionary already has key {presenter.GUID}");
            }
            this.dictionary[presenter.GUID] = new Cast(index, presenter.IsSelected);
            if (presenter.Children != null) {
                int childIndex = 0;
                foreach (var ch in presenter.Children) {
                    AddToCast(ch, childIndex);
                    childIndex++;
                }
            }
        }

        //===========================================================

        private struct Cast {
            public int SortingIndex;
            public bool IsSelected;

            public Cast(int index, bool selected) {
                this.SortingIndex = index;
                this.IsSelected = selected;
            }
        }
    }
}
