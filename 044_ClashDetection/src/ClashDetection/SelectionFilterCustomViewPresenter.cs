/*
 * Keeps the selection count, filter-active flag and auto-update flag, and redraws the selection
 * view whenever any of them changes. The view's three click events are passed on unchanged. State
 * set before a view exists is held and applied by CreateView right after spawning. ReleaseView
 * unsubscribes before recycling, so the recycled view stops calling this presenter.
 */
using System;
using UnityEngine;
using aux;
using ui6;
using ui6.Date.Filter;

namespace ClashDetection
{
    public class SelectionFilterCustomViewPresenter : IFilterCustomViewPresenter
    {
        private SelectionFilterCustomView prefab;
        private SelectionFilterCustomView view;
        /// <summary>
        /// Zero and false until the owner calls the refresh methods; the first spawned view shows
        /// whatever is stored at that point.
        /// </summary>
        private int selectionCount;
        private bool isFilterActive;
        private bool isAutoUpdateMode;

        public event Action OnUpdateSelectionClick;
        public event Action OnClearSelectionClick;
        public event Action OnToggleAutoUpdateModeClicked;

        public SelectionFilterCustomViewPresenter(SelectionFilterCustomView prefab)
        {
            this.prefab = prefab;
        }

        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);
            Subcsribe();
            RefreshView();
        }

        public void Refresh(int selectionCount)
        {
            this.selectionCount = selectionCount;
            RefreshView();
        }

        public void RefreshIsAutoUpdateMode(bool isAutoUpdateMode)
        {
            this.isAutoUpdateMode = isAutoUpdateMode;
            RefreshView();
        }

        public void RefreshIsFilterActive(bool isFilterActive)
        {
            this.isFilterActive = isFilterActive;
            RefreshView();
        }

        /// <summary>
        /// A redraw is enough here, because the view sets its label texts from UserText on every
        /// Refresh.
        /// </summary>
        public void RefreshLocale()
        {
            RefreshView();
        }

        public void ReleaseView()
        {
            if (view != null)
            {
                Unsubscribe();
                view.Recycle();
                view = null;
            }
        }

        private void Subcsribe()
        {
            view.OnUpdateSelectionClick += View_OnUpdateSelectionClick;
            view.OnClearSelectionClick += View_OnClearSelectionClick;
            view.OnToggleAutoUpdateClick += View_OnToggleAutoUpdateClick;
        }

        private void Unsubscribe()
        {
            view.OnUpdateSelectionClick -= View_OnUpdateSelectionClick;
            view.OnClearSelectionClick -= View_OnClearSelectionClick;
            view.OnToggleAutoUpdateClick -= View_OnToggleAutoUpdateClick;
        }
        
        private void RefreshView()
        {
            if (view != null)
            {
                view.Refresh(isFilterActive, selectionCount, isAutoUpdateMode);
            }
        }

        private void View_OnUpdateSelectionClick()
        {
            OnUpdateSelectionClick?.Invoke();
        }
        
        private void View_OnClearSelectionClick()
        {
            OnClearSelectionClick?.Invoke();
        }

        private void View_OnToggleAutoUpdateClick()
        {
            OnToggleAutoUpdateModeClicked?.Invoke();
        }
    }
}
