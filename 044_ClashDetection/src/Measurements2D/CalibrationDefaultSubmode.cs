/*
 * Acts as the idle state of calibration: it shows the viewport list panel and turns the list's
 * button events into its own events for the owning calibration mode, which does the actual
 * creating, removing, saving and calibrating. The one job it does itself is copying selected
 * viewports onto other sheets, which the user picks in the sheet popup, by merging them into each
 * sheet's user viewport list. Activate subscribes to the list, the sheet dispatcher and the
 * edit-rights value, and Close must follow to unsubscribe, hide the panel and clear viewport
 * selection. The constructor fills the list already, so the panel holds current data before
 * Activate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using input2;
using static SheetMeasurement;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace Measurements2D
{
    /// <summary>
    /// Default state of Calibration Mode. Shows the default calibration panel
    /// </summary>
    public class CalibrationDefaultSubmode : CalibrationMode.ICalibrationSubmode
    {
        /// <summary>
        /// Each of these five events is raised only by relaying the matching viewport list event in
        /// the handlers below, passing on the same list object the panel supplied.
        /// </summary>
        public event Action OnCreateNewViewportRequested;
        public event Action OnExitFromModeRequested;
        public event Action<List<CustomViewport>> OnRemoveCustomViewportsRequested;
        public event Action OnSaveCustomViewportsRequested;
        public event Action<List<CustomViewport>> OnCalibrateCustomViewportsRequested;
        
        /// <summary>
        /// Shared context that supplies the viewport list, the current sheet, the sheet popup and
        /// per-viewport selection state.
        /// </summary>
        private MeasurementContext _measurementContext;
        private IViewportListController viewportList;
        /// <summary>
        /// Kept by reference, so each refresh after a sheet change reads the same list object the
        /// owner passed in.
        /// </summary>
        private List<CustomViewport> customViewports;

        public CalibrationDefaultSubmode(List<CustomViewport> customViewports, MeasurementContext ctx)
        {
            this._measurementContext = ctx;
            this.customViewports = customViewports;
            this.viewportList = ctx.ViewportList;

            // The list is filled and edit rights are set here rather than in Activate, so the
            // panel has data before activation; later rights changes arrive through the
            // CanEditCurrentDocument subscription.
            this.viewportList.Refresh(customViewports);
            this.viewportList.SetHasRightsToEditSheet(ctx.CanEditCurrentDocument.Value);
        }

        public void Activate()
        {
            _measurementContext.SetToolbarMode(eMeasurementsMode.Calibration);
            viewportList.SetIsVisible(true);
            // Handlers are attached only between Activate and Close; calling Activate twice
            // without Close would attach each handler twice.
            SubscribeToEvents();
        }

        public void Close()
        {
            UnsubscribeFromEvents();
            viewportList.SetIsVisible(false);
            // Every viewport in the list is deselected on close so no selection outlives the
            // panel; a null list is skipped.
            customViewports?.ForEach((port) =>
            {
                _measurementContext.SetIsViewportSelected(port, false);
            });
        }

        private void SubscribeToEvents()
        {
            viewportList.OnCreateNewViewportRequested += OnAddNewViewportRequestedHandler;
            viewportList.OnCloseButtonClicked += ButtonCloseClickHandler;

            viewportList.OnCalibrateSelectedPresentersRequested += OnCalibrateSelectedPresentersHandler;
            viewportList.OnApplyToWithSelectedPresentersRequested += OnApplyToWithSelectedViewportsRequestHandler;
            viewportList.OnRemoveCustomViewportsRequested += OnRemoveCustomViewportsRequestedHandler;
            viewportList.OnSaveCustomViewportsRequested += OnSaveCustomViewportsRequstedHandler;
            viewportList.OnViewportChangeIsSelected += ViewportList_OnViewportChangeIsSelected;

            // The dispatcher is a shared singleton, so without the matching removal in
            // UnsubscribeFromEvents this submode would stay referenced and keep refreshing the
            // list after Close.
            SheetsEventDispatcher.Instance.OnChangedSheets += SheetsChangedHandler;
            _measurementContext.CanEditCurrentDocument.OnChanged += OnCanEditCurrentDocChangedHandler;
        }

        private void UnsubscribeFromEvents()
        {
            viewportList.OnCreateNewViewportRequested -= OnAddNewViewportRequestedHandler;
            viewportList.OnCloseButtonClicked -= ButtonCloseClickHandler;

            viewportList.OnCalibrateSelectedPresentersRequested -= OnCalibrateSelectedPresentersHandler;
            viewportList.OnApplyToWithSelectedPresentersRequested -= OnApplyToWithSelectedViewportsRequestHandler;
            viewportList.OnRemoveCustomViewportsRequested -= OnRemoveCustomViewportsRequestedHandler;
            viewportList.OnSaveCustomViewportsRequested -= OnSaveCustomViewportsRequstedHandler;
            viewportList.OnViewportChangeIsSelected -= ViewportList_OnViewportChangeIsSelected;
            
            SheetsEventDispatcher.Instance.OnChangedSheets -= SheetsChangedHandler;
            _measurementContext.CanEditCurrentDocument.OnChanged -= OnCanEditCurrentDocChangedHandler;
        }
        
        #region Handlers

        private void OnCanEditCurrentDocChangedHandler(bool value)
        {
            viewportList.SetHasRightsToEditSheet(value);
        }

        private void ViewportList_OnViewportChangeIsSelected(CustomViewport viewport, bool value)
        {
            _measurementContext.SetIsViewportSelected(viewport, value);
        }

        /// <summary>
        /// Refreshes only when the changed set contains the current sheet, matched by UUID; changes
        /// to other sheets are ignored.
        /// </summary>
        private void SheetsChangedHandler(PooledReadonlySheetCollection sheets)
        {
            if (sheets.list.Any((doc) => doc.UUID == _measurementContext.CurrentSheet.UUID))
            {
                viewportList.Refresh(customViewports);
            }
        }

        private void OnSaveCustomViewportsRequstedHandler()
        {
            OnSaveCustomViewportsRequested?.Invoke();
        }

        private void OnRemoveCustomViewportsRequestedHandler(List<CustomViewport> viewports)
        {
            OnRemoveCustomViewportsRequested?.Invoke(viewports);
        }
        /// <summary>
        /// Does nothing for a null or empty selection. Otherwise opens the sheet popup seeded with
        /// the current sheet, and when it returns, applies the viewports to each chosen sheet on
        /// which the user may edit viewports; sheets without that right are skipped silently.
        /// </summary>
        private void OnApplyToWithSelectedViewportsRequestHandler(List<CustomViewport> viewports)
        {
            if (viewports != null && viewports.Count > 0)
            {
                _measurementContext.ChooseSheetPopup.Open(_measurementContext.CurrentSheet, (sheets) =>
                {
                    foreach (Sheet doc in sheets)
                    {
                        if (SheetsHelper.HasActionRights(doc, SheetsHelper.eSheetActions.EDIT_VIEWPORTS))
                        {
                            ApplyViewportsToSheet(viewports, doc);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Ensures the sheet has a body and a viewport list, merges the viewports in, then hands
        /// the body back through UpdateSSheet with the UserViewport change type; the update call is
        /// needed because a newly created body is otherwise held only in this local variable.
        /// </summary>
        private void ApplyViewportsToSheet(List<CustomViewport> viewports, Sheet doc)
        {
            SSheet sheetBody = doc.sheet;

            if (sheetBody == null)
            {
                //Old sheet data can be null. Must create new SSheet
                sheetBody = SSheet.Create(doc.Name(), doc.UUID);
            }
                
            if (sheetBody.userViewports == null)
            {
                //It also can be null
                sheetBody.userViewports = new List<SUserViewPort>();
            }
                
            ApplyCustomViewportsListToUserViewportsList(viewports, sheetBody.userViewports);
            doc.UpdateSSheet(sheetBody, SheetBodyChange.ChangeType.UserViewport);
        }
        
        /// <summary>
        /// add or replace custom viewports to user viewport list
        /// user viewport with the same name will be replaced with a new one
        /// </summary>
        private void ApplyCustomViewportsListToUserViewportsList(List<CustomViewport> viewports, List<SUserViewPort> userViewports)
        {
            // Starts with the names already on the sheet; every added name is appended, so later
            // viewports in the same call are checked against earlier ones too.
            List<string> namesList = new List<string>();
            foreach (SUserViewPort vp in userViewports)
            {
                namesList.Add(vp.name);
            }
            foreach (CustomViewport viewport in viewports)
            {
                SUserViewPort user_vp = viewport.Convert2VimUserViewport();
                // The name is generated against namesList so the new entry can be told apart from
                // existing ones; the whole-page branch below overrides it.
                user_vp.name = aux.DocumentHelperShared.GenerateNewName(user_vp.name, namesList);
                if (viewport.IsWholePage)
                {
                    // Only the first whole-page entry found is replaced, so a sheet that had at
                    // most one whole-page viewport still has at most one afterwards.
                    int index = userViewports.FindIndex((SUserViewPort p) => { return p.isWholePage; });
                    if (index > -1)
                    {
                        //Whole page is already exists in user models list. Replace it;
                        namesList.Remove(userViewports[index].name);
                        namesList.Add(user_vp.name);

                        // The replacing entry keeps the viewport's own name rather than the
                        // generated one, while namesList holds the generated name for later
                        // checks.
                        user_vp.name = viewport.Name;
                        userViewports[index] = user_vp;
                        continue;
                    }
                }
                // Non-whole-page viewports, and a whole-page one when the sheet has none yet, are
                // appended.
                userViewports.Add(user_vp);
                namesList.Add(user_vp.name);
            }
        }
        
        private void OnCalibrateSelectedPresentersHandler(List<CustomViewport> viewports)
        {
            OnCalibrateCustomViewportsRequested?.Invoke(viewports);
        }

        private void OnAddNewViewportRequestedHandler()
        {
            this.OnCreateNewViewportRequested?.Invoke();
        }

        private void ButtonCloseClickHandler()
        {
            this.OnExitFromModeRequested?.Invoke();
        }

        #endregion

        #region Unused

        /// <summary>
        /// Every pointer and gesture method in this region returns false or does nothing, so this
        /// submode reacts to no direct sheet input.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishDrag(bool canceled)
        {
        }

        public bool Hover(Vector2 mouse)
        {
            return false;
        }

        public bool PressPrimary(Vector2 mouse)
        {
            return false;
        }

        public void PressUpPrimary()
        {
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
        }

        void IGestureHandler2.FinishPan()
        {
        }

        public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
        }

        public void FinishDragSecondary(bool canceled)
        {
        }

        #endregion

        #region Input

        /// <summary>
        /// Input goes to the sheet popup first, then to the viewport list; when both are active,
        /// both receive the same data.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if (_measurementContext.ChooseSheetPopup.IsActive)
                _measurementContext.ChooseSheetPopup.Consume(inputData);

            if (_measurementContext.ViewportList.IsActive)
                _measurementContext.ViewportList.Consume(inputData);
        }

        #endregion
    }
}
