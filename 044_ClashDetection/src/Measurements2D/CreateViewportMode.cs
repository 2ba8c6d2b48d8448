/*
 * Lets the user draw a rectangular viewport on the sheet, either by two clicks or by one drag,
 * shown as a green semi-transparent polygon markup, and reports it through OnDone. Mouse positions
 * are turned into sheet-local points, the four corners are rebuilt from a start and an end point
 * on every move, and the same step keeps uv, the rectangle's normalized bounds, up to date. Done
 * sends the entered name and uv with Done true; Cancel and Escape send Done false, and the owner
 * is left to close the mode. Activate adds the markup and toolbar handlers, and Close removes them
 * and restores the default toolbar.
 */
using input2;
using markup;
using markup.create;
using static SheetMeasurement;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace Measurements2D
{
    /// <summary>
    /// In this state setup viewport
    /// </summary>
    public class CreateViewportMode : CalibrationMode.ICalibrationSubmode
    {
        /// <summary>
        /// Raised once per Done, Cancel or Escape; the submode does not close itself, so the
        /// listener must call Close.
        /// </summary>
        public event Action<CreatingViewportRectResult> OnDone;

        private MeasurementContext _measurementContext;

        private IToolbarCreateViewportMode toolbar;
        private Vector2 sheetSize;
        /// <summary>
        /// Sheet bounds scaled so the width is 1 and the height is the sheet's height over its
        /// width; used only to normalize y in uv.
        /// </summary>
        private Rect sheetRect;
        /// <summary>
        /// Last computed rectangle in normalized units; this is the value Done reports.
        /// </summary>
        private Rect uv;
        private string viewportName;

        private IEditableMarkup creatingMP;
        private Vector2 startCreatingPoint;
        private Vector2 endCreatingPoint;
        /// <summary>
        /// True between the first point and the end of a rectangle; Click, Hover, Drag and Restore
        /// all branch on it.
        /// </summary>
        private bool creationStarted;

        /// <summary>
        /// Records how the current rectangle was started: in Click mode the end follows the hover
        /// and a second click finishes it; in Drag mode the end follows the drag and the release
        /// finishes it.
        /// </summary>
        private CreationBy creationBy;
        private enum CreationBy
        {
            Click,
            Drag
        }
        /// <summary>
        /// Last finished rectangle, which Restore falls back to when a drag is cancelled; null
        /// until a rectangle has been finished once.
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

        public struct CreatingViewportRectResult
        {
            public bool Done;
            public string Name;
            public Rect UV;
        }

        private List<TriggerData> triggers;

        public CreateViewportMode(Vector2 sheetSize, MeasurementContext ctx, IToolbarCreateViewportMode toolbar)
        {
            this.toolbar = toolbar;
            this.sheetSize = sheetSize;
            // Dividing by the width gives, for example, a sheet size of (1000, 500) a rect of 1 by
            // 0.5.
            this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
            this._measurementContext = ctx;

            toolbar.SetCanBeDone(false);
            this.InitHotkeys();
        }

        public void Activate()
        {
            _measurementContext.EnterToToolbarCreateViewportMode(true);
            toolbar.SetIsInputFieldVisible(true);

            toolbar.OnButtonCancelClick += OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick += OnButtonDoneClickHandler;

            // CreateMP enables Done when it adds the placeholder, so the following
            // SetCanBeDone(false) is what keeps Done off until a non-empty rectangle exists.
            CreateMP();

            toolbar.SetCanBeDone(false);

            _measurementContext.ModesToolbar.gameObject.SetActive(false);
        }

        public void Close()
        {
            if (creatingMP != null)
            {
                _measurementContext.ShapeDrawer.RemoveMarkup(creatingMP);
            }

            toolbar.SetIsInputFieldVisible(false);
            toolbar.OnButtonCancelClick -= OnButtonCancelClickHandler;
            toolbar.OnButtonDoneClick -= OnButtonDoneClickHandler;

            _measurementContext.EnterToToolbarDefaultMode();
            _measurementContext.ModesToolbar.gameObject.SetActive(true);
        }

        private void CreateMP()
        {
            // Four zero points give the polygon its four corners, which GetPosDataFromStartToPoint
            // later fills in order.
            creatingMP = new MPPolygon(
                new PolygonMarkupData(
                    new Vector2[] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero },
                    null),
                    _measurementContext.ShapeDrawer.GetAuxData());

            creatingMP.eStrokeColor = ColorTypeEnum.Green;
            creatingMP.eFillColor = ColorTypeEnum.Green;
            creatingMP.eOpacity = OpacityTypeEnum.Opacity30;
            _measurementContext.ShapeDrawer.AddMarkup(creatingMP, -1);
            toolbar.SetCanBeDone(true);
        }

        private void OnButtonCancelClickHandler()
        {
            ExitFromThisMode();
        }

        private void OnButtonDoneClickHandler()
        {
            CreatingViewportRectResult result = new CreatingViewportRectResult()
            {
                Done = true,
                Name = toolbar.EnteredName,
                UV = this.uv
            };
            OnDone?.Invoke(result);
        }

        private void ExitFromThisMode()
        {
            CreatingViewportRectResult result = new CreatingViewportRectResult()
            {
                Done = false
            };
            OnDone?.Invoke(result);
        }

        private void StartCreating(Vector2 point)
        {
            creationStarted = true;
            startCreatingPoint = point;
            endCreatingPoint = point;

            creatingMP.SetPositionFromData(GetPosDataFromStartToPoint());

            toolbar.SetCanBeDone(false);
        }

        private void SetEndPoint(Vector2 point)
        {
            endCreatingPoint = point;
            creatingMP.SetPositionFromData(GetPosDataFromStartToPoint());
        }

        private void EndCreating()
        {
            creationStarted = false;
            restoreData = new RestoreData(startCreatingPoint, endCreatingPoint);
            // Done is enabled only when start and end differ, so two clicks on the same point
            // leave nothing to confirm.
            toolbar.SetCanBeDone(startCreatingPoint != endCreatingPoint);
        }

        private void Restore()
        {
            // Acts only mid-creation: falls back to the last finished rectangle, or to a zero
            // rectangle if none was finished yet, then ends creation.
            if (creationStarted)
            {
                if (restoreData != null)
                {
                    startCreatingPoint = restoreData.StartPoint;
                    endCreatingPoint = restoreData.EndPoint;
                }
                else
                {
                    startCreatingPoint = Vector2.zero;
                    endCreatingPoint = Vector2.zero;
                }

                creatingMP.SetPositionFromData(GetPosDataFromStartToPoint());

                this.EndCreating();
            }
        }

        private MPPolygon.PositionData GetPosDataFromStartToPoint()
        {
            // Corners go start, (end.x, start.y), end, (start.x, end.y), so the polygon is drawn
            // in order whichever way the mouse moved.
            Vector2[] points = new Vector2[4];
            points[0] = startCreatingPoint;
            points[1] = new Vector2(endCreatingPoint.x, startCreatingPoint.y);
            points[2] = endCreatingPoint;
            points[3] = new Vector2(startCreatingPoint.x, endCreatingPoint.y);

            // Min and Abs make uv independent of drag direction; only y is divided because
            // sheetRect's width is 1. With a sheet size of (1000, 500) the height is 0.5, so a
            // rectangle from (0.2, 0.1) to (0.6, 0.3) gives uv x 0.2, y 0.2, width 0.4, height
            // 0.4.
            uv.x = Mathf.Min(points[0].x, points[2].x);
            uv.y = Mathf.Min(points[0].y, points[2].y) / sheetRect.height;
            uv.width = Mathf.Abs(points[2].x - points[0].x);
            uv.height = Mathf.Abs(points[2].y - points[0].y) / sheetRect.height;

            return new MPPolygon.PositionData(points);
        }


        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// The first click starts a rectangle in Click mode; a second click finishes it only if a
        /// click started it, so clicks during a drag-started rectangle are ignored.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            Vector2 point = _measurementContext.UIMousePosToLocal(mouse);

            if (!creationStarted)
            {
                this.StartCreating(point);

                creationBy = CreationBy.Click;
            }
            else
            {
                if (creationBy == CreationBy.Click)
                {
                    creationStarted = false;
                    SetEndPoint(point);
                    EndCreating();
                }
            }
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Switches to Drag mode on any move while a rectangle is in progress, even one started by
        /// a click, and hands the pointer to TryScrollOnBorder.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (creationStarted)
            {
                this.creationBy = CreationBy.Drag;

                if (creatingMP != null)
                {
                    Vector2 point = _measurementContext.UIMousePosToLocal(mouseFrom);
                    SetEndPoint(point);
                    _measurementContext.TryScrollOnBorder(mouseFrom);
                }
                CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            }
        }

        /// <summary>
        /// Leaves creationBy alone; Drag sets it on the first move.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!creationStarted)
            {
                Vector2 mousePos = _measurementContext.UIMousePosToLocal(mouseFrom);
                this.StartCreating(mousePos);
            }
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            return true;
        }

        /// <summary>
        /// A cancelled drag reverts to the last finished rectangle through Restore; otherwise the
        /// rectangle is finished where the drag ended.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            if (canceled)
            {
                Restore();
            }
            else
            {
                if (creationStarted)
                {
                    this.EndCreating();
                }

            }
        }

        /// <summary>
        /// Always sets the cursor and reports the hover as handled; the end point follows the
        /// pointer only for a click-started rectangle.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.createViewport);
            if (creationStarted && this.creationBy == CreationBy.Click)
            {
                Vector2 mousePos = _measurementContext.UIMousePosToLocal(mouse);
                _measurementContext.TryScrollOnBorder(mouse);

                SetEndPoint(mousePos);
            }
            return true;
        }

        /// <summary>
        /// Returns true to claim the press even though nothing is done with it.
        /// </summary>
        public bool PressPrimary(Vector2 mouse)
        {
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

        #region Hotkeys

        /// <summary>
        /// Escape is the only hotkey; it cancels the same way the Cancel button does.
        /// </summary>
        private void InitHotkeys()
        {
            this.triggers = new List<TriggerData>();
            this.triggers.Add(new TriggerData("Escape",
                new Action(EscapeKeyHandler),
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        }

        private void EscapeKeyHandler()
        {
            ExitFromThisMode();
        }

        #endregion

        #region Input

        /// <summary>
        /// Input is checked only against the hotkey triggers built in the constructor.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        #endregion
    }
}
