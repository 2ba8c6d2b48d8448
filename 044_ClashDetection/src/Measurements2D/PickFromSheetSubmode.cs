/*
 * Lets the user measure a distance on the sheet by drawing a straight line, and returns it in feet
 * through the callback given to the constructor, or -1 on cancel. The line is an arrow markup
 * without heads; its start is snapped to sheet lines and its end is snapped relative to the start,
 * and it is built by two clicks or by one drag. Activate hides all other markups and adds the
 * line; Close removes the line, shows the hidden markups again, hides the snap display and
 * restores the default toolbar, so Close must follow Activate.
 */
using System;
using input2;
using markup;
using markup.create;
using static SheetMeasurement;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace Measurements2D
{
    /// <summary>
    /// Pick Distance From Sheet
    /// </summary>
    public class PickFromSheetSubmode : CalibrationMode.ICalibrationSubmode
    {
        /// <summary>
        /// Receives the measured distance on Done and -1 on Cancel; callers tell the two apart by
        /// sign.
        /// </summary>
        private Action<float> callback;

        private IEditableMarkup creatingMP;
        private Vector2 firstPoint;
        private Vector2 secondPoint;

        private IToolbarCreateViewportMode toolbar;
        private MeasurementContext _measurementContext;
        /// <summary>
        /// Applied after each axis has been scaled by the sheet size.
        /// </summary>
        private const double PointsToFeet = 0.0011574074074074073d;
        private Vector2 sheetSize;

        private bool creationStarted;
        private CreationBy creationBy;
        private enum CreationBy
        {
            Click,
            Drag
        }

        /// <summary>
        /// Last finished line; Restore falls back to it on a cancelled drag, or to a zero line
        /// while it is null.
        /// </summary>
        private RestoreData restoreData;

        private class RestoreData
        {
            public Vector2 StartPoint { get; private set; }
            public Vector2 EndPoint { get; private set; }
            public RestoreData(Vector2 start, Vector2 end)
            {
                this.StartPoint = start;
                this.EndPoint = end;
            }
        }
        public PickFromSheetSubmode(Action<float> callback, Vector2 sheetSize, MeasurementContext ctx, IToolbarCreateViewportMode toolbar)
        {
            this._measurementContext = ctx;
            this.toolbar = toolbar;
            this.callback = callback;
            this.sheetSize = sheetSize;

            toolbar.SetCanBeDone(false);
        }

        public void Activate()
        {
            _measurementContext.EnterToToolbarCreateViewportMode(false);

            toolbar.OnButtonCancelClick += OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick += OnButtonDoneClickHandler;

            _measurementContext.HideAllMarkups();
            CreateLineMarkup();
            _measurementContext.ModesToolbar.gameObject.SetActive(false);
        }

        public void Close()
        {
            if (creatingMP != null)
            {
                _measurementContext.ShapeDrawer.RemoveMarkup(creatingMP);
            }

            toolbar.OnButtonCancelClick -= OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick -= OnButtonDoneClickHandler;

            _measurementContext.EnterToToolbarDefaultMode();

            _measurementContext.ShowAllHiddenMarkups();
            _measurementContext.HideSnap();
            _measurementContext.ModesToolbar.gameObject.SetActive(true);
        }

        private void CreateLineMarkup()
        {
            creatingMP = new MPArrow(
                new ArrowMarkupData(Vector2.zero, Vector2.zero, null),
                _measurementContext.ShapeDrawer.GetAuxData(), true);

            creatingMP.eArrowStart = ArrowheadTypeEnum.None;
            creatingMP.eArrowEnd = ArrowheadTypeEnum.None;
            _measurementContext.ShapeDrawer.AddMarkup(creatingMP, -1);
        }

        private void StartCreation(Vector2 point)
        {
            // The start is snapped before use, so both endpoints begin at the snapped position;
            // Done stays off until EndCreating sees a line of nonzero length.
            point = this._measurementContext.SnapToLines(point, Vector2.zero, false);

            toolbar.SetCanBeDone(false);

            firstPoint = point;
            secondPoint = point;

            creatingMP.SetPositionFromData(GetPositionData());
            creationStarted = true;
        }

        private void SetEndPoint(Vector2 point)
        {
            // The end is snapped with the first point as reference, so its result can depend on
            // where the line starts.
            point = _measurementContext.EditMeasuremenHelper.SnapPoint(point, firstPoint, false, false);
            secondPoint = point;
            MPArrow.PositionData pos = GetPositionData();
            creatingMP.SetPositionFromData(pos);
        }

        private MPArrow.PositionData GetPositionData()
        {
            return new MPArrow.PositionData(new Edge(firstPoint, secondPoint));
        }

        private void EndCreating()
        {
            restoreData = new RestoreData(firstPoint, secondPoint);
            // Done becomes available only for a line of nonzero length; creation ends here in both
            // the click and the drag flow.
            toolbar.SetCanBeDone(firstPoint != secondPoint);
            _measurementContext.HideSnap();
            creationStarted = false;
        }

        private void Restore()
        {
            if (creationStarted)
            {
                if (restoreData != null)
                {
                    firstPoint = restoreData.StartPoint;
                    secondPoint = restoreData.EndPoint;
                }
                else
                {
                    firstPoint = Vector2.zero;
                    secondPoint = Vector2.zero;
                }

                creatingMP.SetPositionFromData(GetPositionData());

                EndCreating();
            }
        }

        private void OnButtonCancelClickHandler()
        {
            // -1 marks cancellation, since a vector magnitude is never negative.
            callback?.Invoke(-1f);
        }

        /// <summary>
        /// Converts the line to feet: y is first scaled by the drawer's width-to-height ratio, then
        /// each axis is scaled by the sheet size and PointsToFeet, and the length of the result is
        /// reported. For example, with a drawer ratio of 2, a line from (0, 0) to (0, 0.1) has y
        /// 0.2 before the sheet scaling.
        /// </summary>
        private void OnButtonDoneClickHandler()
        {
            var sizes = _measurementContext.GetShapeDrawerSize();

            firstPoint.y *= sizes.x / sizes.y;
            secondPoint.y *= sizes.x / sizes.y;
            Vector2 edge = secondPoint - firstPoint;
            edge.x = edge.x * sheetSize.x * (float)PointsToFeet;
            edge.y = edge.y * sheetSize.y * (float)PointsToFeet;
            float distanceInFeet =  edge.magnitude;
            
            callback?.Invoke(distanceInFeet);
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            Vector2 point = _measurementContext.UIMousePosToLocal(mouse);

            if (!creationStarted)
            {
                StartCreation(point);
                creationBy = CreationBy.Click;
            }
            else
            {
                // A second click finishes only a click-started line; during a drag-started line,
                // clicks are ignored.
                if (creationBy == CreationBy.Click)
                {
                    SetEndPoint(point);
                    EndCreating();
                }
            }
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            if (creationStarted)
            {
                creationBy = CreationBy.Drag;

                if (creatingMP != null)
                {
                    Vector2 point = _measurementContext.UIMousePosToLocal(mouseFrom);
                    SetEndPoint(point);
                    _measurementContext.TryScrollOnBorder(mouseFrom);
                }
            }
        }

        /// <summary>
        /// Sets Drag mode at once, so a click during this drag does not finish the line.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!creationStarted)
            {
                Vector2 point = _measurementContext.UIMousePosToLocal(mouseFrom);
                StartCreation(point);
                creationBy = CreationBy.Drag;
            }
            return true;
        }

        /// <summary>
        /// Without cancel, creation is ended even if no line was started, which only saves the
        /// current points again and refreshes the Done state.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            if (canceled)
            {
                Restore();
            }
            else
            {
                EndCreating();
            }
        }

        /// <summary>
        /// When no click-started line is in progress, the hover point is still passed to
        /// SnapToLines, and its return value is discarded.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            Vector2 point = _measurementContext.UIMousePosToLocal(mouse);
            if (creationStarted && this.creationBy == CreationBy.Click)
            {
                SetEndPoint(point);
                _measurementContext.TryScrollOnBorder(mouse);
            }
            else
            {
                _measurementContext.SnapToLines(point, Vector2.zero, false);
            }
            return true;
        }

        public bool PressPrimary(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            return true;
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

        #region Input

        /// <summary>
        /// Ignores all input passed here, so this submode has no hotkeys.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            
        }

        #endregion

        #region Unused

        /// <summary>
        /// Every gesture method in this region returns false or does nothing.
        /// </summary>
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
    }
}
