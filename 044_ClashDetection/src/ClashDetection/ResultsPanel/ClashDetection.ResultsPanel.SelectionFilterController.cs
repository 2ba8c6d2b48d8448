/*
 * Filters clash results by the objects selected in the scene. Clicking update copies the scene's
 * current selection into the core, and from then on the filter is active until it is cleared,
 * reset or deactivated. In auto-update mode, which is on by default, scene selection changes
 * recapture the selection automatically, but only while the window is active. Changes made while
 * the window is inactive are recorded as a dirty flag and applied when ProcessWindowActivated is
 * called. The presenter's count shows the captured count while the filter is active and the
 * scene's live count otherwise, and every core change is followed by OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using services;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class SelectionFilterController : IFilterController
    {
        public event Action OnSelectionChanged;
        
        public input2.IInteractableConsumer HotkeysConsumer => presenter;
        
        public string Title => presenter.Title;
        bool IFilterController.IsActive => isActive;

        private bool isActive;
        
        protected SelectionCoreFilter coreFilter;
        protected SelectionFilterPresenter presenter;
        
        
        /// <summary>
        /// When this property's value is true, automatic recapture is skipped.
        /// </summary>
        private IGetEventedProperty<bool> autoUpdateBlockerProp;

        /// <summary>
        /// Becomes true after a capture from the scene. It decides which count the presenter shows
        /// and gates auto-update.
        /// </summary>
        private bool isFilterActive;
        /// <summary>
        /// Falls back to 0 when the scene builder or its tree model is null.
        /// </summary>
        private int SelectionCountInModel => global::SceneBuilder.Instance?.TreeModel?.CountSelected ?? 0;
        
        private bool isAutoUpdateDirty;
        /// <summary>
        /// Holds the count captured by the last auto-update. It starts at -1 so the first
        /// auto-update is not skipped for an empty scene.
        /// </summary>
        private int lastAutoUpdateSelectionCountInModel = -1;
        
        private bool isAutoUpdateMode = true;


        public SelectionFilterController(SelectionCoreFilter coreFilter, SelectionFilterPresenter presenter, IGetEventedProperty<bool> autoUpdateBlockerProp)
        {
            this.coreFilter = coreFilter;
            this.presenter = presenter;
            this.autoUpdateBlockerProp = autoUpdateBlockerProp;
            
            presenter.OnMatchClicked += Presenter_OnMatchClicked;
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
            presenter.OnUpdateSelectionClicked += Presenter_OnUpdateSelectionClicked;
            presenter.OnClearSelectionRequested += Presenter_OnClearSelectionRequested;
            presenter.OnToggleAutoUpdateModeClicked += Presenter_OnToggleAutoUpdateModeClicked;
            presenter.OnDeactivateRequested += Deactivate;
        }
        
        public void ProcessWindowActivated()
        {
            if (isAutoUpdateDirty)
            {
                TryAutoUpdateSelection();
            }
            
            RefreshPresenterSelection();
        }

        public void ProcessClashDatasChanged()
        {
            TryAutoUpdateSelection();
            RefreshPresenterSelection();
        }

        public void ProcessSceneVisualStateChange(global::SceneBuilder.ChangedVisualState visualStateChanged, bool isWindowActive)
        {
            // Only selection changes matter; other visual state changes are ignored.
            if (visualStateChanged.Selection)
            {
                // With the window active the update runs now. When the window is inactive and auto
                // mode is on, only the dirty flag is set, and ProcessWindowActivated retries
                // later.
                if (isWindowActive)
                {
                    TryAutoUpdateSelection();
                    RefreshPresenterSelection();
                    return;
                }
                else if (isAutoUpdateMode)
                {
                    isAutoUpdateDirty = true;
                }
            }
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }

        public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            // Activation starts with the filter inactive, so the header shows the scene's live
            // count.
            isFilterActive = false;

            RefreshPresenterSelection();

            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMatch(coreFilter.Match);
            presenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
            
            presenter.Activate(headerHolder, dropdownHolder);
        }
        
        public virtual void Reset()
        {
            isFilterActive = false;

            coreFilter.Reset();
            RefreshPresenterSelection();

            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMatch(coreFilter.Match);
        }
        
        public void Deactivate()
        {
            isActive = false;
            isFilterActive = false;

            presenter.Deactivate();
            
            coreFilter.Reset();
            DispatchSelectionChanged();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }
        
        private void RefreshPresenterSelection()
        {
            int count = isFilterActive ? coreFilter.SelectionCount : SelectionCountInModel;
            
            presenter.RefreshIsFilterActive(isFilterActive);
            presenter.RefreshSelection(count);
        }
        
        private void Presenter_OnUpdateSelectionClicked()
        {
            // Set before the capture so the refreshed presenter shows the captured count.
            isFilterActive = true;

            coreFilter.UpdateSelectionToCurrentInScene();
            RefreshPresenterSelection();
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
        
        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        private void Presenter_OnMatchClicked(ClashResultEntitiesMatch match)
        {
            coreFilter.SetMatch(match);
            presenter.RefreshMatch(coreFilter.Match);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
        
        private void Presenter_OnClearSelectionRequested()
        {
            isFilterActive = false;
            
            coreFilter.ClearSelection();
            RefreshPresenterSelection();
            
            DispatchSelectionChanged();
        }
        
        private void Presenter_OnToggleAutoUpdateModeClicked()
        {
            // Turning auto mode on tries an immediate recapture, while turning it off makes
            // TryAutoUpdateSelection do nothing.
            isAutoUpdateMode = !isAutoUpdateMode;
            
            TryAutoUpdateSelection();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }

            RefreshPresenterSelection();
            presenter.RefreshIsAutoUpdateMode(isAutoUpdateMode);
        }

        private void LogUsageStat()
        {
            FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.Selection, coreFilter.Scope);
        }

        private void TryAutoUpdateSelection()
        {
            // A recapture needs an active filter, auto mode, no blocker, no running
            // preserve-selection operation, and a selection either now or at the last auto-update.
            // For example, after a capture of 3 objects, clearing the scene selection gives 0 now
            // and 3 last, so one update captures 0. Further changes with nothing selected then
            // give 0 and 0 and are skipped.
            var readyForUpdate = isFilterActive && isAutoUpdateMode && !autoUpdateBlockerProp.Value;
            var hadSelectionInModel = SelectionCountInModel != 0 || lastAutoUpdateSelectionCountInModel != 0;
            if (readyForUpdate && hadSelectionInModel && !global::HelperV5.IsRunningPreserveSelectionVisualOperation)
            {
                coreFilter.UpdateSelectionToCurrentInScene();
                lastAutoUpdateSelectionCountInModel = SelectionCountInModel;
                
                DispatchSelectionChanged();
                
                // The dirty flag is cleared only here, so a deferred update that is blocked stays
                // pending until the next window activation.
                isAutoUpdateDirty = false;
            }
        }

        private void DispatchSelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }
    }
}
