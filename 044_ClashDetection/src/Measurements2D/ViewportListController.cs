/*
 * Drives the list of custom viewports: it builds one presenter per viewport, tracks
 * multi-selection with click, Ctrl, Shift, arrow keys and Ctrl+A, and enables toolbar buttons from
 * edit rights and the number of selected rows. Every selection change runs
 * OnSelectionChangedHandler, which recounts the selected rows and refreshes the toolbar. Toolbar
 * actions do not change data here. They collect the selected CustomViewport objects and raise
 * events for an owner to act on. The only direct edit is renaming, which writes the name into the
 * data and then asks for a save.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;
using aux;
using Properties;

namespace Measurements2D
{
    public class ViewportListController : IToggleConsumer, IViewportListController
    {
        /// <summary>
        /// InitHotkeys runs first so the triggers exist before input arrives. The list builder is
        /// linked to the presenters list instance itself, which is why Refresh clears and refills
        /// that same list and then marks the builder dirty.
        /// </summary>
        public ViewportListController()
        {
            InitHotkeys();

            view.ButtonAddNew.onClick.AddListener(() => OnCreateNewViewportRequested?.Invoke());
            view.ButtonClose.onClick.AddListener(() => OnCloseButtonClicked?.Invoke());
            view.ButtonRename.onClick.AddListener(ButtonRenameClickHandler);
            view.ButtonRemove.onClick.AddListener(ButtonRemoveClickHandler);
            view.ButtonSetScale.onClick.AddListener(ButtonSetScaleClickHandler);
            view.ButtonApplyTo.onClick.AddListener(ButtonApplyToClickHandler);
            // Clicking empty space deselects every row and notifies, so the toolbar falls back to
            // its no-selection state.
            view.ClickNowhereArea.onClick.AddListener(() => ClearSelection(true));

            inputWindowConnector = new InputWindow.Connector("Viewport list");
            view.ListBuilder.LinkList(new ui6.ElementsHolderCustom<CustomViewportPresenter>(presenters));
        }

        public event Action OnCreateNewViewportRequested;
        public event Action OnCloseButtonClicked;
        public event Action<CustomViewport, bool> OnViewportChangeIsSelected;
        public event Action<List<CustomViewport>> OnCalibrateSelectedPresentersRequested;
        public event Action<List<CustomViewport>> OnApplyToWithSelectedPresentersRequested;
        public event Action<List<CustomViewport>> OnRemoveCustomViewportsRequested;
        public event Action OnSaveCustomViewportsRequested;

        /// <summary>
        /// Display order of the rows; the indices here drive Shift ranges and arrow navigation.
        /// </summary>
        private List<CustomViewportPresenter> presenters = new List<CustomViewportPresenter>();
        /// <summary>
        /// Anchor row for Shift ranges and arrow keys. Plain and Ctrl clicks and arrow moves set
        /// it; Shift clicks keep it.
        /// </summary>
        private CustomViewportPresenter pivot;

        private InputWindow.Connector inputWindowConnector;
        private bool hasRightsToEditSheet;
        /// <summary>
        /// Cached by OnSelectionChangedHandler and read by RefreshToolbar; it is only current after
        /// a notifying selection change.
        /// </summary>
        private int selectedCount;

        private ViewportListView view => Singleton<ViewportListView>.Instance;

        public bool IsActive => view.Canvas.enabled;

        /// <summary>
        /// Whole-page viewports are inserted at the front, so for [A whole, B, C whole] the rows
        /// become [C, A, B]. The ClearSelection call runs on the already empty list, so it only
        /// resets the count and the toolbar.
        /// </summary>
        public void Refresh(List<CustomViewport> viewports)
        {
            presenters.ForEach(p => p.Release());
            presenters.Clear();
            ClearSelection(true);
            viewports.ForEach(p =>
                              {
                                  var presenter = CreateCustomViewportPresenter(p);
                                  if (p.IsWholePage)
                                  {
                                      presenters.Insert(0, presenter);
                                  }
                                  else
                                  {
                                      presenters.Add(presenter);
                                  }
                              });
            view.ListBuilder.SetDirty();
        }
        
        public void SetListBuilderDirty()
        {
            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Each handler captures its own presenter, so a callback knows which row raised it.
        /// </summary>
        public CustomViewportPresenter CreateCustomViewportPresenter(CustomViewport data)
        {
            var presenter = new CustomViewportPresenter(view.ViewportElementPrefab, data);
            presenter.OnClick += () => Presenter_ClickHandler(presenter);
            presenter.OnToggleClick += () => Presenter_ToggleClickHandler(presenter);
            presenter.OnIsSelectedChanged += () => Presenter_OnChangeIsSelectedHandler(presenter);
            return presenter;
        }

        /// <summary>
        /// Fires for every SetIsSelected call, including each row that ClearSelection resets, so
        /// listeners may get repeated false reports.
        /// </summary>
        private void Presenter_OnChangeIsSelectedHandler(CustomViewportPresenter presenter)
        {
            OnViewportChangeIsSelected?.Invoke(presenter.ViewportData, presenter.IsSelected);
        }

        /// <summary>
        /// Storing the rights flag alone would not update the buttons, so the toolbar is refreshed
        /// at once.
        /// </summary>
        public void SetHasRightsToEditSheet(bool value)
        {
            hasRightsToEditSheet = value;
            RefreshToolbar();
        }

        public bool HasWholePageViewport()
        {
            foreach (var presenter in presenters)
            {
                if (presenter.ViewportData.IsWholePage)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The canvas and the list builder are toggled together; IsActive reads back only the
        /// canvas.
        /// </summary>
        public void SetIsVisible(bool value)
        {
            view.Canvas.enabled = value;
            view.ListBuilder.IsActive = value;
        }

        /// <summary>
        /// Shift selects the range between the pivot and the clicked row. Shift without Ctrl first
        /// drops the old selection, while Ctrl+Shift adds the range to it. Without Shift, the
        /// clicked row is flipped, other rows are kept only with Ctrl, and the row becomes the
        /// pivot. Example: pivot at row 1, Shift-click row 4 selects rows 1 to 4.
        /// </summary>
        private void Presenter_ClickHandler(CustomViewportPresenter presenter)
        {
            var shiftPressed = InputHelper.IsAnyShiftPressed;
            var controlPressed = InputHelper.IsAnyControlPressed;
            if (shiftPressed)
            {
                if (!controlPressed)
                {
                    ClearSelection(false); 
                }

                var targetIndex = -1;
                var pivotIndex = -1;
                GetTargetAndPivotIndex(presenter, out pivotIndex, out targetIndex);
                // A missing pivot gives -1, which clamps to 0, so a Shift-click with no pivot
                // selects from the first row to the clicked one.
                targetIndex = Mathf.Max(0, targetIndex);
                pivotIndex = Mathf.Max(0, pivotIndex);

                // Rows in the range are set, not flipped, without per-row recounts. The single
                // OnSelectionChangedHandler after the loop does one recount, and the loop runs
                // from the lower to the higher index whichever end was clicked.
                for (int i = Mathf.Min(targetIndex, pivotIndex); i <= Mathf.Max(targetIndex, pivotIndex); i++)
                {
                    ToggleIsSelected(presenters[i], false, true);
                }
                OnSelectionChangedHandler();
            }
            else
            {
                if (!controlPressed)
                {
                    ClearSelection(false);
                }
                ToggleIsSelected(presenter, true);

                pivot = presenter;
            }
        }

        /// <summary>
        /// Stops scanning once both rows are found; a row not in the list leaves its index at -1.
        /// </summary>
        private void GetTargetAndPivotIndex(CustomViewportPresenter target, out int targetIndex, out int pivotIndex)
        {
            pivotIndex = -1;
            targetIndex = -1;
            for (int i = 0; i < presenters.Count; i++)
            {
                var p = presenters[i];
                if (p == target)
                {
                    targetIndex = i;
                }

                if (p == pivot)
                {
                    pivotIndex = i;
                }

                if (pivotIndex >= 0 && targetIndex >= 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Each row reports its own change through OnIsSelectedChanged whatever the flag. The flag
        /// only decides whether the count and toolbar are refreshed now or left to the caller.
        /// </summary>
        private void ClearSelection(bool callOnChangeSelection)
        {
            presenters.ForEach(p => p.SetIsSelected(false));
            if (callOnChangeSelection)
            {
                OnSelectionChangedHandler();
            }
        }

        private void Presenter_ToggleClickHandler(CustomViewportPresenter presenter)
        {
            ToggleIsSelected(presenter, true);
        }

        /// <summary>
        /// Flips the row's current state.
        /// </summary>
        private void ToggleIsSelected(CustomViewportPresenter presenter, bool callOnChangeSelection)
        {
            ToggleIsSelected(presenter, callOnChangeSelection, !presenter.IsSelected);
        }

        /// <summary>
        /// Sets an explicit state; callers batching many rows pass false and recount once at the
        /// end.
        /// </summary>
        private void ToggleIsSelected(CustomViewportPresenter presenter, bool callOnChangeSelection, bool isSelected)
        {
            presenter.SetIsSelected(isSelected);
            if (callOnChangeSelection)
            {
                OnSelectionChangedHandler();
            }
        }

        private void OnSelectionChangedHandler()
        {
            selectedCount = presenters.FindAll(p => p.IsSelected).Count;
            RefreshToolbar();
        }

        /// <summary>
        /// Add needs only edit rights. Rename needs rights and exactly one selected row. Remove,
        /// Set Scale and Apply To need rights and at least one selected row.
        /// </summary>
        private void RefreshToolbar()
        {
            view.ButtonAddNew.interactable = hasRightsToEditSheet;
            view.ButtonRename.interactable = hasRightsToEditSheet && selectedCount == 1;
            var hasSelected = hasRightsToEditSheet && selectedCount > 0;
            view.ButtonRemove.interactable = hasSelected;
            view.ButtonSetScale.interactable = hasSelected;
            view.ButtonApplyTo.interactable = hasSelected;
        }

        private List<CustomViewport> GetSelectedViewports()
        {
            var selecteds = new List<CustomViewport>();
            presenters.ForEach(p =>
                               {
                                   if (p.IsSelected)
                                   {
                                       selecteds.Add(p.ViewportData);
                                   }
                               });
            return selecteds;
        }

        /// <summary>
        /// The empty-list check keeps the event from firing with nothing selected, e.g. when the
        /// button is triggered without a selection.
        /// </summary>
        private void ButtonApplyToClickHandler()
        {
            var selecteds = GetSelectedViewports();
            if (selecteds.Count > 0)
            {
                OnApplyToWithSelectedPresentersRequested?.Invoke(selecteds);
            }
        }

        private void ButtonSetScaleClickHandler()
        {
            var selecteds = GetSelectedViewports();
            if (selecteds.Count > 0)
            {
                OnCalibrateSelectedPresentersRequested?.Invoke(selecteds);
            }
        }

        private void ButtonRemoveClickHandler()
        {
            RemoveSelectedViewports();
        }

        /// <summary>
        /// The selection is read inside the confirmation callback, so the rows selected when the
        /// user confirms are the ones reported. Declining or having nothing selected raises
        /// nothing.
        /// </summary>
        private void RemoveSelectedViewports()
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage,
                                                                        value =>
                                                                        {
                                                                            if (value)
                                                                            {
                                                                                var removed = new List<CustomViewport>();
                                                                                presenters.ForEach(p =>
                                                                                                   {
                                                                                                       if (p.IsSelected)
                                                                                                       {
                                                                                                           removed.Add(p.ViewportData);
                                                                                                       }
                                                                                                   });
                                                                                if (removed.Count > 0)
                                                                                {
                                                                                    OnRemoveCustomViewportsRequested?.Invoke(removed);
                                                                                }
                                                                            }
                                                                        });
        }

        /// <summary>
        /// Takes the first selected row. The button is enabled only with exactly one selection. The
        /// input window starts with the current name, and on success the name is written into the
        /// data before a save is requested.
        /// </summary>
        private void ButtonRenameClickHandler()
        {
            var selected = presenters.Find(p => p.IsSelected);
            if (selected != null)
            {
                InputWindow.Instance.Show(inputWindowConnector,
                                          aux.UserText.Measurements_CustomViewport_RenameCustomViewport,
                                          "",
                                          aux.UserText.Measurements_CustomViewport_EnterNameOfTheViewport,
                                          onCancel: null,
                                          onSuccess: name =>
                                                    {
                                                        selected.SetName(name);
                                                        OnSaveCustomViewportsRequested?.Invoke();
                                                    },
                                                    onEdit: null,
                                          inputFieldValue: selected.ViewportData.Name);
            }
        }

        List<TriggerData> triggers;
        private UpDownArrowsConsumer verticalArrowConsumer;

        /// <summary>
        /// Ctrl+A (left Control) selects all rows and Delete removes the selection. Up and Down
        /// arrows are handled by a separate consumer.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                    new TriggerData("SelectAll", SelectAllViewports,
                                    new HotKeyConfig(
                                                     KeyCode.A,
                                                     new[]
                                                     {
                                                             KeyCode.LeftControl
                                                     })),
                    new TriggerData("Remove selected", KeyDeleteHandler, KeyCode.Delete)
            };

            verticalArrowConsumer = new UpDownArrowsConsumer();
            verticalArrowConsumer.HandleArrow += VerticalArrowsHandler;
        }

        /// <summary>
        /// Moves the single selection one row from the pivot, clamped to the list ends. With no
        /// pivot, or a pivot no longer in the list, the index starts at -1, so Down lands on row 0
        /// and Up clamps to row 0. The new row becomes the pivot and is scrolled into view.
        /// </summary>
        private void VerticalArrowsHandler(bool isDown, IReusableData inputData)
        {
            if (presenters != null && presenters.Count > 0)
            {
                var index = -1;
                if (pivot != null)
                {
                    index = presenters.IndexOf(pivot);
                }

                index += isDown ? 1 : -1;
                index = Mathf.Clamp(index, 0, presenters.Count - 1);
                ClearSelection(false);
                ToggleIsSelected(presenters[index], true, true);
                pivot = presenters[index];
                view.ListBuilder.FocusOnElem(pivot);
            }
        }

        /// <summary>
        /// Gated on the Remove button's state, so the key follows the same rights and selection
        /// rules as the button.
        /// </summary>
        private void KeyDeleteHandler()
        {
            if (view.ButtonRemove.interactable)
            {
                RemoveSelectedViewports();
            }
        }

        /// <summary>
        /// All rows are set to selected without per-row recounts, followed by one recount and
        /// toolbar refresh.
        /// </summary>
        private void SelectAllViewports()
        {
            if (presenters != null)
            {
                presenters.ForEach(p => { ToggleIsSelected(p, false, true); });
                OnSelectionChangedHandler();
            }
        }

        /// <summary>
        /// Each input is offered to the hotkey triggers and then to the arrow consumer.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
            verticalArrowConsumer.Consume(inputData);
        }

        /// <summary>
        /// Adds this controller's heading, hotkeys and arrow bindings to the input log.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add("Viewport List Controller");
            UIHelperShared.Fill(log, triggers, true);
            verticalArrowConsumer.Fill(log);
        }
    }
}
