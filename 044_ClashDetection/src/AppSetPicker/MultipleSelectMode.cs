/*
 * Multi-select mode for the set picker. It shares the presenters list with its owner and keeps the
 * OK button interactable exactly while at least one presenter is selected. A plain click selects
 * one row, Ctrl adds to the selection, Shift selects the range from a stored pivot index, and a
 * toggle click flips a single row. Input passes through Consume to a Ctrl+A hotkey and to an
 * up/down arrow consumer, which moves a single selection through the selectable rows and asks the
 * owner to scroll to it. OK reports the selected sets in list order.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using input2;
using ui6;
using vim;

namespace AppSetPicker
{
    public class MultipleSelectMode : IMode
    {
        private List<SetPresenter> presenters;
        /// <summary>
        /// Shared with the owner; this mode writes it, and the constructor first sets it to false.
        /// </summary>
        private EventedProperty<bool> buttonOkInteractable;
        private Action<SetPresenter> scrollToPresenterAction;

        private SearchSetPickerComponent.MultistateCheckbox mainCheckbox;
        //pivot is used for pivot selection of with shift key
        private int selectionPivot = -1;
        private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

        public event Action<List<AppearSet>> OnEndSelectionRequested;

        public bool CanEndWithOkButton { get { return true; } }

        public MultipleSelectMode(List<SetPresenter> presenters, EventedProperty<bool> buttonOkInteractable, Action<SetPresenter> scrollToPresenterAct)
        {
            scrollToPresenterAction = scrollToPresenterAct;
            this.presenters = presenters;
            this.buttonOkInteractable = buttonOkInteractable;
            // Starts disabled; RefreshSelection then recomputes it from any presenters that are
            // already selected.
            buttonOkInteractable.Value = false;
            InitHotkeys();
            RefreshSelection();
        }

        /// <summary>
        /// Filled by InitHotkeys during construction and passed to Strategy.Consume on every input.
        /// </summary>
        private List<TriggerData> triggers;
        

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void PresenterClicked(SetPresenter presenter)
        {
            //We need to store the state before the next line clears selection
            bool shiftPressed = InputHelper.IsAnyShiftPressed;

            // Without Ctrl the previous selection is dropped first. The refresh is deferred to the
            // end so the OK state is computed only once.
            if (!InputHelper.IsAnyControlPressed)
            {
                ClearSelection(refreshSelection: false);
            }

            // With both Shift and Ctrl held, the range is added to the existing selection. A Shift
            // click does not move the pivot.
            if (shiftPressed)
            {
				ShiftSelection(presenter);
            }
            else
            {
                presenter.SetIsSelected(true);
                // IndexOf gives -1 for a presenter that is not in the list, which leaves the pivot
                // unset.
                selectionPivot = presenters.IndexOf(presenter);
            }

            RefreshSelection();
        }

        public void PresenterToggleClicked(SetPresenter presenter)
        {
            // A toggle click never clears other rows. With Shift held it selects the range instead
            // of flipping the row.
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter);
            }
            else
            {
                presenter.SetIsSelected(!presenter.IsSelected);
                selectionPivot = presenters.IndexOf(presenter);
            }
            RefreshSelection();
        }

        private void ShiftSelection(SetPresenter presenter)
        {
            // With pivot 2 and a click on row 5, rows 2 to 5 are selected. With pivot -1, the
            // minimum clamps to 0, so rows 0 to 5 are selected. The range includes filtered and
            // non-interactable rows, unlike SelectAll.
            var i = presenters.IndexOf(presenter);

            //min and max index. Try to defend from index out of bounds
            var min = Mathf.Clamp(Mathf.Min(i, selectionPivot), 0, presenters.Count -1);
            var max = Mathf.Clamp(Mathf.Max(i, selectionPivot), 0, presenters.Count - 1);

			for (var j = min; j <= max; j++)
			{
				presenters[j].SetIsSelected(true);
			}
		}

        private void ClearSelection(bool refreshSelection)
        {
            // With refreshSelection false, the caller must call RefreshSelection afterwards.
            presenters.ForEach(p => p.SetIsSelected(false));

            if (refreshSelection)
            {
                RefreshSelection();
            }
        }

        private void RefreshSelection()
        {
            // Any selected presenter enables OK; an empty list or no selected rows disables it.
            buttonOkInteractable.Value = presenters.Any(p => p.IsSelected);
        }

        private List<AppearSet> GetSelectedSets()
        {
            // The result follows presenter order, not click order.
            var result = new List<AppearSet>();

            foreach (var presenter in presenters)
            {
                if (presenter.IsSelected)
                {
                    result.Add(presenter.AppSet);
                }
            }
            return result;
        }

        public void ButtonOkClickHandler()
        {
            OnEndSelectionRequested?.Invoke(GetSelectedSets());
        }

        private void InitHotkeys()
        {
            // Ctrl+A with the left Control key runs SelectAll.
            this.triggers = new List<TriggerData>() {

                new TriggerData( "Select all", SelectAll, new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl))
            };

            // Arrow handling is wired once here, and the consumer receives input only through
            // Consume.
            verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
        }

        private void SelectAll()
        {
            // Adds to the current selection and skips filtered or non-interactable rows; the pivot
            // is left unchanged.
            foreach (var presenter in presenters)
            {
                if (CanSelectPresenter(presenter))
                {
                    presenter.SetIsSelected(true);
                }
            }
            RefreshSelection();
        }

        private void VerticalArrowsHandler(bool isDown, IReusableData data)
        {
            // If the pivot is missing or out of range, or the pivot row is filtered, the first
            // selectable row from the top is chosen. Otherwise the search steps from the pivot in
            // the arrow's direction. Example: with pivot 3, Down pressed, rows 4 and 5 filtered
            // and row 6 selectable, row 6 is selected. If no row after 3 qualifies, row 3 is
            // selected again.
            var selectIndex = selectionPivot;
            var canSelect = false;

            //tries to select the first Interactable set from top
            if (selectIndex < 0 || selectIndex >= presenters.Count || presenters[selectIndex].isFiltered)
            {
                for (var i = 0; i < presenters.Count; i++)
                {
                    if (CanSelectPresenter(presenters[i]))
                    {
                        canSelect = true;
                        selectIndex = i;
                        break;
                    }
                }
            }
            //finds previous/next Interactable set
            else
            {
                var add = isDown ? 1 : -1;

                selectIndex += add;
                while (selectIndex < presenters.Count && selectIndex >= 0)
                {
                    if (CanSelectPresenter(presenters[selectIndex]))
                    {
                        canSelect = true;
                        break;
                    }
                    selectIndex += add;
                }

				// Running past either end falls back to the pivot itself, so the current row stays
				// selected instead of moving out of range.
				if (!canSelect)
				{
					selectIndex = selectionPivot;
					canSelect = true;
				}
			}

            // canSelect stays false only when the top-down search finds no selectable row, and
            // then the selection is left untouched.
            if (canSelect)
            {
                // Arrow keys always replace the selection with a single row, even when several
                // were selected. The OK state is refreshed before the scroll request.
                ClearSelection(refreshSelection: false);
                presenters[selectIndex].SetIsSelected(true);
                RefreshSelection();
                selectionPivot = selectIndex;
                scrollToPresenterAction?.Invoke(presenters[selectIndex]);
            }
        }

        private bool CanSelectPresenter(SetPresenter presenter)
        {
            return presenter.IsInteractable && !presenter.isFiltered;
        }

        public void Consume(IReusableData inputData)
        {
            // The hotkeys see the input before the arrow consumer does.
            Strategy.Consume(inputData,this.triggers);
            verticalArrowsConsumer.Consume(inputData);
        }
    }
}
