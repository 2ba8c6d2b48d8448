/*
 * Shows a popup where the user picks at most one search set and returns the pick through the
 * callback given to Open. Open loads every search set through SSet.DataBridge into the picker. It
 * preselects the set for the given reference when that set loads, and shows a warning when that
 * set can't serve as zones. Each selection change recomputes the warning and disables OK while the
 * warning is shown. Cancel reports IsCanceled, and OK reports the reference of the single selected
 * set or null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace ClashDetection
{
    public class EvvirelZonePickerPopup : ClashDetection.GroupingPopupComponents.PopupBase
    {
        public static EvvirelZonePickerPopup Instance => aux.Singleton<EvvirelZonePickerPopup>.Instance;

        [SerializeField] private EvvirelZonePickerPopupViewer view;

        protected override ClashDetection.GroupingPopupComponents.PopupBaseView baseView => view;
        
        /// <summary>
        /// The toggleable single-select mode is applied on the first Open only, and this flag stops
        /// later opens from applying it again.
        /// </summary>
        private bool searchSetPickerSelectionModeSetted = false;
        
        /// <summary>
        /// Reads the panel's own active flag, so it is only current after RefreshWarningMessage or
        /// an explicit SetActive has run.
        /// </summary>
        private bool hasWarningMessage => view.WarningContent.activeSelf;
        /// <summary>
        /// Replaced by each Open and invoked by both close handlers; without an earlier Open it is
        /// null and nothing is reported.
        /// </summary>
        private Action<Result> callback;

        /// <summary>
        /// On cancel only IsCanceled is set, so SetRef stays null; on OK with nothing selected
        /// SetRef is also null but IsCanceled is false.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public ralveto.Project.Props5.Search.SetRef SetRef;
        }

        protected override void Awake()
        {
            base.Awake();
            view.SearchSetPickerComponent.OnSelectionChanged += SearchSetComponent_SelectionChangedHandler;
            // Replaces the picker's own broken-set test, so sets that fail the zone check are
            // flagged in the list.
            view.SearchSetPickerComponent.SetCustomIsSetBrokenChecker(IsSetBrokenChecker);
        }

        private bool IsSetBrokenChecker(SearchSetPickerComponent.SearchSetPresenter presenter)
        {
            // Uses only the first tuple item, the broken flag, from the same check
            // RefreshWarningMessage uses, here passing an extra true argument.
            return aux.ModelStateHelper.GetCantUseZonesWarning(Marker.api.SearchSets.GetSetRef(presenter.MarkerSearchSet), true).Item1;
        }

        public void Open(ralveto.Project.Props5.Search.SetRef setRef, Action<Result> callback)
        {
            this.callback = callback;
            // The mode is reset and the full set list reloaded on every open, so the list follows
            // sets added or removed since the last open.
            view.SearchSetPickerComponent.SetMode(SearchSetPickerComponent.SearchSetPickerComponentController.eMode.Default);
            List<MarkerSearchSet> allSets = new List<MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(allSets);
            view.SearchSetPickerComponent.SetIsActive(true);
            view.SearchSetPickerComponent.Refresh(allSets);

            if (!searchSetPickerSelectionModeSetted) {
                view.SearchSetPickerComponent.SetSelectionModeToToggleableSingleSelect();
                searchSetPickerSelectionModeSetted = true;
            }

            if (setRef != null)
            {
                // If the reference doesn't resolve to a loaded set nothing is preselected, but the
                // warning is still computed from the reference itself.
                var set = Marker.api.SearchSets.GetLoaded(setRef, true);
                if (set != null)
                {
                    view.SearchSetPickerComponent.SelectSearchSets(new List<MarkerSearchSet> { set });
                }
                RefreshWarningMessage(setRef);
            }            
            else
            {
                view.WarningContent.SetActive(false);
            }
            
            SetIsActive(true);
        }

        private void RefreshWarningMessage(ralveto.Project.Props5.Search.SetRef setRef)
        {
            // The message text is written even when the panel ends up hidden.
            var (setIsBroken, message, _) = aux.ModelStateHelper.GetCantUseZonesWarning(setRef);
            view.WarningContent.SetActive(setIsBroken);
            view.WarningText.text = message;
        }

        private void SearchSetComponent_SelectionChangedHandler()
        {
            // In single-select mode at most one set is expected, so only the first is checked.
            var selected = view.SearchSetPickerComponent.GetSelectedSets();
            if (selected.Count > 0)
            {
                var setRef = Marker.api.SearchSets.GetSetRef(selected[0]);
                RefreshWarningMessage(setRef);
            }            
            else
            {
                view.WarningContent.SetActive(false);
            }
            // Must follow the warning refresh, because hasWarningMessage reads the panel state set
            // just above.
            view.ButtonOk.interactable = !hasWarningMessage;
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            view.SearchSetPickerComponent.SetIsActive(false);
            // The popup and picker are hidden before the callback runs, so the callback sees this
            // popup already closed.
            callback?.Invoke(new Result { IsCanceled = true });
        }

        protected override void OnCloseWithOkHandler()
        {
            ralveto.Project.Props5.Search.SetRef setRef = null;
            var selected = view.SearchSetPickerComponent.GetSelectedSets();
            // Only an exactly-one selection gives a reference; zero selected yields a null SetRef
            // with IsCanceled false.
            if (selected.Count == 1)
            {
                setRef = Marker.api.SearchSets.GetSetRef(selected[0]);
            }

            SetIsActive(false);
            view.SearchSetPickerComponent.SetIsActive(false);
            callback?.Invoke(new Result { SetRef = setRef });
        }

        public override void Consume(input2.IReusableData inputData)
        {
            // Input goes to the picker first and then to the base popup handling.
            view.SearchSetPickerComponent.Consume(inputData);
            base.Consume(inputData);
        }
    }
}
