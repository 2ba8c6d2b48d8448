/*
 * Connects a core filter, which holds the selection, with a presenter, which shows it. The
 * constructor subscribes to three presenter events. A selection change request goes to the core
 * first, is then pushed back to the presenter, and is announced through OnSelectionChanged.
 * Activate loads all items and the current selection into the presenter before showing it.
 * Deactivate hides the presenter, resets the core and still raises the change event. Subclasses
 * supply only usage logging.
 */
using System.Collections.Generic;
using input2;
using UnityEngine;

namespace ClashDetection
{
    /// <summary>
    /// Special controller to wrap CoreFilter and presneter,
    /// to be managed by ControlFlow object
    /// </summary>
    public abstract class BaseListFilterController<DATA, CORE, PRESENTER> : IFilterController
        where CORE : IListCoreFilter<DATA>
        where PRESENTER : IListFilterPresenter<DATA>
    {
        public event System.Action OnSelectionChanged;
        
        protected bool isActive;
        protected CORE coreFilter;
        protected PRESENTER presenter;
        
        public IInteractableConsumer HotkeysConsumer => presenter;
        public string Title => presenter.Title;
        bool IFilterController.IsActive => isActive;

        public BaseListFilterController(CORE coreFilter, PRESENTER presenter)
        {
            this.coreFilter = coreFilter;
            this.presenter = presenter;

            presenter.OnSelectionCompleted += Presenter_OnSelectionCompleted;
            presenter.OnChangeSelectItemsRequested += Presenter_OnChangeSelectItemsRequested;
            presenter.OnDeactivateRequested += Deactivate;
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }
            
        public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            // Items and selection are loaded before presenter.Activate, so the presenter opens
            // with the core's current data.
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
            presenter.Activate(headerHolder, dropdownHolder);
        }

        public virtual void Reset()
        {
            coreFilter.Reset();
            // Unlike Deactivate, Reset does not raise OnSelectionChanged.
            presenter.RefreshSelection(coreFilter.GetSelectedDatas(), false);
        }

        public void Deactivate()
        {
            isActive = false;
            presenter.Deactivate();
            // The core is reset after the presenter is hidden, then listeners are notified, so
            // they see the cleared selection.
            coreFilter.Reset();
            DispatchSelectionChanged();
        }
        
        private void Presenter_OnChangeSelectItemsRequested(IEnumerable<DATA> items, bool state)
        {
            coreFilter.SetSelection(items, state);
            // This passes false, while OnSelectionCompleted passes true for the same selected
            // data.
            presenter.RefreshSelection(coreFilter.GetSelectedDatas(), false);
            
            DispatchSelectionChanged();

            // Usage is logged only when the change leaves the core outside its default state, so
            // unselecting back to default logs nothing.
            if (!coreFilter.IsDefaultState)
                LogUsageStat();
        }

        private void Presenter_OnSelectionCompleted()
        {
            presenter.RefreshSelection(coreFilter.GetSelectedDatas(), true);
        }
        
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }

        protected void DispatchSelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }

        protected abstract void LogUsageStat();
    }
}
