/*
 * Shows four severity toggles with per-severity message counts, and keeps SeverityFlags as a bit
 * set the toggles switch. Each click flips one bit, updates the toggle states and raises
 * OnFlagsChanged so the owner can refilter. Counts are supplied by the owner: Refresh recounts a
 * whole presenter list and resets the flags, while HandlePresenterAdded and HandlePresenterRemoved
 * adjust a single count and redraw the numbers.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

namespace messagesqueue
{
    public class SeverityFiltersView : MonoBehaviour
    {
        [SerializeField] private ToggleButton infoToggle;
        [SerializeField] private ToggleButton successToggle;
        [SerializeField] private ToggleButton warningToggle;
        [SerializeField] private ToggleButton errorToggle;
        [Space]
        [SerializeField] private Element infoCountElement;
        [SerializeField] private Element successCountElement;
        [SerializeField] private Element warningCountElement;
        [SerializeField] private Element errorCountElement;

        public Severity SeverityFlags { get; private set; }
        public event Action OnFlagsChanged;

        /// <summary>
        /// Holds exactly the four severities after ResetCounters; a presenter with any other
        /// severity makes counters[...]++ throw, since the increment reads the entry first.
        /// </summary>
        private Dictionary<Severity, int> counters = new Dictionary<Severity, int>();
        
        private void Awake()
        {
            ResetCounters();
            SeverityFlags = Severity.NONE;
            
            infoToggle.clickCallback += () => ToggleSeverityFilter(Severity.Info);
            successToggle.clickCallback += () => ToggleSeverityFilter(Severity.Success);
            warningToggle.clickCallback += () => ToggleSeverityFilter(Severity.Warning);
            errorToggle.clickCallback += () => ToggleSeverityFilter(Severity.Error);
        }

        public void Refresh(List<IMessagePresenter> presenters)
        {
            ResetCounters();
            // Resets the flags without raising OnFlagsChanged; the caller builds presenters right
            // after this, so no refilter is triggered.
            SeverityFlags = Severity.NONE;
            foreach (var item in presenters)
            {
                counters[item.Severity]++;
            }

            RefreshSeverityView();
            RefreshCountersView();
        }
        
        public void HandlePresenterAdded(IMessagePresenter presenter)
        {
            counters[presenter.Severity]++;
            RefreshCountersView();
        }
        
        public void HandlePresenterRemoved(IMessagePresenter presenter)
        {
            // Must be paired with an earlier add or a Refresh that counted this presenter for the
            // count to stay accurate.
            counters[presenter.Severity]--;
            RefreshCountersView();
        }

        private void ResetCounters()
        {
            counters[Severity.Info] = 0;
            counters[Severity.Success] = 0;
            counters[Severity.Warning] = 0;
            counters[Severity.Error] = 0;
        }

        private void ToggleSeverityFilter(Severity singleFilterFlag)
        {
            // XOR flips one bit: with Info set, clicking Warning gives Info|Warning, and clicking
            // Info again leaves Warning.
            SeverityFlags ^= singleFilterFlag;
            RefreshSeverityView();
            OnFlagsChanged?.Invoke();
        }
        
        private void RefreshSeverityView()
        {
            // A toggle shows state 1 exactly when its bit is set in SeverityFlags.
            infoToggle.CurrentState = (SeverityFlags & Severity.Info) == 0 ? 0 : 1;
            successToggle.CurrentState = (SeverityFlags & Severity.Success) == 0 ? 0 : 1; ;
            warningToggle.CurrentState = (SeverityFlags & Severity.Warning) == 0 ? 0 : 1; ;
            errorToggle.CurrentState = (SeverityFlags & Severity.Error) == 0 ? 0 : 1; ;
        }
        
        private void RefreshCountersView()
        {
            infoCountElement.Title = counters[Severity.Info].ToString();
            successCountElement.Title = counters[Severity.Success].ToString();
            warningCountElement.Title = counters[Severity.Warning].ToString();
            errorCountElement.Title = counters[Severity.Error].ToString();
        }
    }
}
