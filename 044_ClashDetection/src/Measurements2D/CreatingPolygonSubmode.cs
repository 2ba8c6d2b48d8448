/*
 * Creates an area polygon vertex by vertex. Cursor positions are converted to sheet coordinates
 * and passed to a CreateAreaHelper, which moves the trailing vertex, adds vertices and decides
 * when a click or double click closes the shape. The helper reports back through events to end
 * creation or hide the snap indicator. Enter and right click close the polygon after dropping the
 * trailing vertex, and a drag saves vertex positions at its start so a cancel can restore them.
 */
using input2;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
    public class CreatingPolygonSubmode : CreationSubmode
    {
        /// <summary>
        /// Hotkey bindings handed to Strategy.Consume with each input; only Enter is bound.
        /// </summary>
        List<TriggerData> triggers;
        CreateAreaHelper creationHelper;
        
        public CreatingPolygonSubmode(SheetMeasurement.MeasurementContext measurementContext, Vector2 creationPoint):base(measurementContext)
        {
            creatingMP = measurementContext.ShapeFactory.CreateArea(creationPoint);
            creatingMP.StartCreating();
            SubscribeToInspector();
            InitHotkeys();
            creationHelper = new CreateAreaHelper(measurementContext.EditMeasuremenHelper, creatingMP);
            creationHelper.OnRequestedEndCreating += TryEndCreating;
            creationHelper.OnRequestedHideSnap += measurementContext.HideSnap;
        }

        void InitHotkeys()
        {
            triggers = new List<TriggerData>()
            {
                new TriggerData("End creating with Enter", TryEndWithEnterOrRightClick, new HotKeyConfig(KeyCode.Return))
            };
        }

        private void TryEndWithEnterOrRightClick()
        {
            // The trailing vertex follows the cursor and is removed before ending, so more than
            // three vertices are needed to leave at least three; for example, four become a
            // triangle, while with three or fewer the key does nothing.
            if (creatingMP.vertices.Length > 3)
            {
                RemoveLastPoint();
                TryEndCreating();
            }
        }

        protected override void InnerConsume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public override bool RightClick(Vector2 mouse)
        {
            // Right click follows the same rule as Enter, including the vertex-count check.
            TryEndWithEnterOrRightClick();
            return true;
        }

        protected override bool InternalDoubleClick(Vector2 mouse)
        {
            creationHelper.TryToEndWithDoubleClick(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
            return true;
        }

        protected override bool InternalClick(Vector2 mouse)
        {
            creationHelper.EndWithPointOrAddNewVertice(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
            return true;
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            creationHelper.RefreshLastPointPosition(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            MeasurementContext.EditMeasuremenHelper.SaveVertsPosition(creatingMP);
            return true;
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            creationHelper.EndWithPointOrAddNewVertice(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
        }

        protected override void InternalCancelDrag()
        {
            // A shape with two or fewer vertices is discarded instead of restored.
            if (creatingMP.vertices.Length <= 2)
                CancelCurrentShape();
            else
                MeasurementContext.EditMeasuremenHelper.RestoreVertsPosition(creatingMP);
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.crosshair);
            creationHelper.RefreshLastPointPosition(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
            return true;
        }

        protected override void SendStatistic()
        {
            base.SendStatistic();
            Measurements2DStatistic.Event_Area();
        }
    }
}
