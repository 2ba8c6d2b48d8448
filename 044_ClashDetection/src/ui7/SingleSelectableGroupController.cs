/*
 * Tracks one selected index over a list of selectable items and drives it from the keyboard: Up
 * and Down move the selection, Enter submits the selected index and Escape submits null. Items are
 * updated with silent SetSelected calls, so controller-driven changes raise only the group's
 * Selected event, while items that change themselves report back through SelectedChanged and
 * update the index silently. Input reaches the group through Consume, and IsActive tells whether
 * it should receive any.
 */
using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
    public class SingleSelectableGroupController : MonoBehaviour, ISelectableGroupController
    {
        [SerializeField] private Canvas canvas;
        /// <summary>
        /// Set to true whenever an arrow key moves the selection; ShouldRedirectHoveredToSelected
        /// answers false while it holds.
        /// </summary>
        private readonly AutoResetInTwoFramesProperty<bool> IsVerticalArrowHandled = new AutoResetInTwoFramesProperty<bool>(false);
        private IList<ISelectableBehaviour> selectables;
        private List<TriggerData> triggers;
        private UpDownArrowsConsumer arrowsConsumer;

        public event Action<IEnumerable<int>> Submitted;
        public event Action<int> Selected;
        /// <summary>
        /// -1 means nothing is selected; DeselectItem and SelectItem skip negative indices.
        /// </summary>
        private int currentlySelectedIndex = -1;

        private void Awake()
        {
            InitHotkeys();
        }

        private void OnDisable()
        {
            Reset();
        }

        public void Reset()
        {
            // The index is cleared before the items are deselected, so the non-silent
            // SetSelected(false) calls that come back through OnElementSelectedChanged find the
            // index already -1 and return early.
            currentlySelectedIndex = -1;
            IsVerticalArrowHandled.Value = false;
            
            if(selectables == null){ return;}
            foreach (var selectable in selectables)
            {
                selectable.SetSelected(false);
            }
        }

        private void InitHotkeys()
        {
            arrowsConsumer = new UpDownArrowsConsumer();

            arrowsConsumer.HandleArrow += HandleVerticalArrow;

            triggers = new List<TriggerData>
            {
                new TriggerData(
                    "Escape",
                    HandleEscape,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
                ),
                new TriggerData(
                    "Enter",
                    HandleEnter,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
                ),
            };
        }

        private void HandleVerticalArrow(bool down, IReusableData inputData)
        {
            IsVerticalArrowHandled.Value = true;
            // With nothing selected, Up jumps to the last item; otherwise the index moves by one
            // and is clamped to 0..Count-1. With 5 items: -1 and Down gives 0, 0 and Up stays 0, 4
            // and Down stays 4, -1 and Up gives 4.
            var newSelectedItemIndex = currentlySelectedIndex < 0 && !down
                ? selectables.Count - 1
                : Math.Min(Math.Max(currentlySelectedIndex + (down ? 1 : -1), 0), selectables.Count - 1);
            Select(newSelectedItemIndex);
        }

        public void Select(int selectedIndex, bool silent = false)
        {
            // Selecting the current index does nothing, so no Selected event is raised for it.
            if(currentlySelectedIndex == selectedIndex) return;

            // Items are changed silently so they do not report back through SelectedChanged and
            // re-enter Select.
            DeselectItem(currentlySelectedIndex);

            currentlySelectedIndex = selectedIndex;

            SelectItem(currentlySelectedIndex);

            // Arrow keys and callers that pass silent false raise Selected; changes reported by
            // the items themselves come in with silent true.
            if (!silent)
            {
                Selected?.Invoke(currentlySelectedIndex);
            }
        }

        private void DeselectItem(int index)
        {
            if (index < 0)
            {
                return;
            }

            selectables[index].SetSelected(false, true);
        }

        private void SelectItem(int index)
        {
            if (index < 0)
            {
                return;
            }

            selectables[index].SetSelected(true, true);
        }

        private void HandleEscape()
        {
            // Escape submits null rather than an index list, while Enter with nothing selected
            // submits nothing.
            Submitted?.Invoke(null);
        }

        private void HandleEnter()
        {
            if (currentlySelectedIndex < 0)
            {
                return;
            }

            Submitted?.Invoke(new[] { currentlySelectedIndex });
        }

        /// <summary>
        /// Swapping lists unsubscribes from the old items and resets the index to -1 before
        /// subscribing to the new ones; the old items keep their selected flags.
        /// </summary>
        public void SetSelectables(IList<ISelectableBehaviour> selectables)
        {
            if (this.selectables != null)
            {
                DeinitializeOldSelectables();
            }

            InitializeNewSelectables(selectables);
        }

        private void InitializeNewSelectables(IList<ISelectableBehaviour> selectables)
        {
            this.selectables = selectables;

            foreach (var selectable in selectables)
            {
                selectable.SelectedChanged += OnElementSelectedChanged;
                selectable.ShouldRedirectHoveredToSelectedChecker += ShouldRedirectHoveredToSelected;
            }
        }

        private void DeinitializeOldSelectables()
        {
            if (selectables == null)
            {
                return;
            }

            foreach (var selectable in selectables)
            {
                selectable.SelectedChanged -= OnElementSelectedChanged;
                selectable.ShouldRedirectHoveredToSelectedChecker -= ShouldRedirectHoveredToSelected;
            }

            selectables = null;
            currentlySelectedIndex = -1;
        }

        private void OnElementSelectedChanged(ISelectableBehaviour selectableBehaviour, bool state)
        {
            // An item turning on reports its position and one turning off clears the selection.
            // For example, with item 2 selected, item 4 turning itself on leads to Select(4,
            // true), which silently clears item 2 and records 4 without raising Selected.
            var selectElementIndex = state ? selectables.IndexOf(selectableBehaviour) : -1;
            Select(selectElementIndex, true);
        }

        private bool ShouldRedirectHoveredToSelected()
        {
            // Answers false once an arrow key has set the flag, true otherwise.
            return !IsVerticalArrowHandled.Value;
        }

        public void Consume(IReusableData inputData)
        {
            // Hotkey triggers are offered the input before the arrow consumer.
            Strategy.Consume(inputData, triggers);
            arrowsConsumer.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("SingleSelectableGroupController");
            arrowsConsumer.Fill(log);
            UIHelperShared.Fill(log, triggers);
        }

        /// <summary>
        /// Input is accepted only while the object is active in the hierarchy, its canvas is
        /// enabled and this component is enabled.
        /// </summary>
        public bool IsActive => gameObject.activeInHierarchy && canvas.enabled && this.enabled;
    }
}
