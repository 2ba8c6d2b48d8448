/*
 * Debounces a free-text search filter: edits in the view go to the search core, and the
 * selection-changed event fires only after a short quiet period. At most one delayed call is
 * pending at a time, since every start first cancels the previous one. The filter reports itself
 * as always active, with an empty title and no hotkey consumer. Activate, RefreshLocale and
 * GetActiveGesturesBlockers do nothing.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using UnityEngine;
using ui6;
namespace ClashDetection.ResultsPanel
{
    public class SearchFilterController : IFilterController
    {
        public event Action OnSelectionChanged;

        /// <summary>
        /// Typing waits 0.3 s after the last accepted edit, while clearing waits only 0.03 s. For
        /// example, edits at 0.0, 0.1 and 0.2 s produce one dispatch at about 0.5 s.
        /// </summary>
        private const float SearchDelaySecondsNormal = 0.3f;
        private const float SearchDelaySecondsCleared = 0.03f;

        private DelayedCall delayedDispatch;
        
        private SearchCoreFilter core;
        private SimpleFilterViewImpl6 view;
        
        public input2.IInteractableConsumer HotkeysConsumer => null;

        public bool IsActive => true;
        public string Title => string.Empty;
        
        
        public SearchFilterController(SearchCoreFilter core, SimpleFilterViewImpl6 view)
        {
            this.core = core;
            this.view = view;
            
            view.OnFilterValueChanged += View_OnFilterValueChanged;
            view.OnFilterValueCleared += View_OnFilterValueCleared;
        }
        
        public void Reset()
        {
            core.Reset();
            
            // Reset writes the core's string back through ValueSilent and drops any pending
            // dispatch without firing it.
            view.ValueSilent = core.SearchString;
            
            TryCancelDelayedDispatch();
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder) {}
        public void Deactivate()
        {
            TryCancelDelayedDispatch();
        }
        
        public void RefreshLocale() {}

        public void GetActiveGesturesBlockers(List<RectTransform> list) {}

        private void View_OnFilterValueChanged()
        {
            // The timer restarts only when the core reports the new string as accepted.
            if (core.SetSearchString(view.Value))
            {
                StartDelayedDispatch(SearchDelaySecondsNormal);
            }
        }
        
        private void View_OnFilterValueCleared()
        {
            core.Reset();
            
            StartDelayedDispatch(SearchDelaySecondsCleared);
        }

        private void StartDelayedDispatch(float delaySeconds)
        {
            TryCancelDelayedDispatch();

            delayedDispatch = new DelayedCall(null)
                .WaitSeconds(delaySeconds)
                .Start(DispatchSelectionChanged);
        }
        
        private void TryCancelDelayedDispatch()
        {
            if (delayedDispatch != null && delayedDispatch.state == DelayedCall.State.Running)
            {
                delayedDispatch.Cancel();
            }
            delayedDispatch = null;
        }

        private void DispatchSelectionChanged()
        {
            delayedDispatch = null;
            OnSelectionChanged?.Invoke();
        }
    }
}
