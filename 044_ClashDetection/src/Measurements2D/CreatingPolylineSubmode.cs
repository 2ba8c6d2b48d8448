/*
 * Creates a polyline ruler by passing sheet-space cursor positions to a CreatePolylineHelper,
 * which moves the trailing vertex, adds vertices and decides when a click, double click or
 * explicit request ends the line. When the helper ends the line, it passes back a shape that
 * replaces the one under construction before creation finishes. Enter, right click and drag
 * cancellation each treat the trailing vertex differently.
 */
using input2;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
    public class CreatingPolylineSubmode : CreationSubmode
    {
        /// <summary>
        /// Hotkey bindings checked by Strategy.Consume on each input; only Enter is bound.
        /// </summary>
        List<TriggerData> triggers;
        CreatePolylineHelper creationHelper;
         
        public CreatingPolylineSubmode(SheetMeasurement.MeasurementContext measurementContext, Vector2 creationPoint): base(measurementContext)
        {
            creatingMP = measurementContext.ShapeFactory.CreateOpenShape(creationPoint);
            creatingMP.StartCreating();
            creationHelper = new CreatePolylineHelper(MeasurementContext.EditMeasuremenHelper, MeasurementContext.ShapeFactory, creatingMP);
            creationHelper.OnRequestedHideSnap += MeasurementContext.HideSnap;
            creationHelper.OnRequestedEndWithShape += EndWithShape;

            SubscribeToInspector();
            InitHotkeys();
        }

        protected override bool InternalDoubleClick(Vector2 mouse)
        {
            creationHelper.TryToEndWithDoubleClick(UIPosToSheetPos(mouse));
            return true;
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
            // The trailing vertex tracks the cursor and is dropped before ending, so at least
            // three vertices are needed to keep a two-point line; for example, three become two.
            if (creatingMP.vertices.Length > 2)
            {
                RemoveLastPoint();
                creationHelper.EndWithCurrentShape();
            }
        }

        protected override void InnerConsume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public override bool RightClick(Vector2 mouse)
        {
            // Unlike Enter, right click neither checks the vertex count nor removes the trailing
            // vertex before asking the helper to end.
            creationHelper.EndWithCurrentShape();
            return true;
        }

        protected override bool InternalClick(Vector2 mouse)
        {
            creationHelper.TryToEndWithPointOrAddNewVertice(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
            return true;
        }

        protected override bool InternalDragStart(Vector2 mouse, Vector2 delta)
        {
            MeasurementContext.EditMeasuremenHelper.SaveVertsPosition(creatingMP);
            return true;
        }

        protected override void InternalDrag(Vector2 mouse, Vector2 delta)
        {
            creationHelper.RefreshLastVertPositon(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
        }

        protected override void InternalFinishDrag(Vector2 mouse)
        {
            creationHelper.TryToEndWithPointOrAddNewVertice(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
        }

        protected override void InternalCancelDrag()
        {
            // Two or fewer vertices discard the shape; with more, the positions saved when the
            // drag began are restored.
            if (creatingMP.vertices.Length <= 2)
                CancelCurrentShape();
            else
                MeasurementContext.EditMeasuremenHelper.RestoreVertsPosition(creatingMP);
        }

        protected override bool InternalHover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.crosshair);
            creationHelper.RefreshLastVertPositon(UIPosToSheetPos(mouse), MeasurementContext.IsShiftSnapping);
            return true;
        }

        private void EndWithShape(MPMeasurement shape)
        {
            // The helper's shape becomes the creating shape first, so TryEndCreating finishes that
            // shape rather than the original one.
            SetCreatingShape(shape);
            TryEndCreating();
        }

        protected override void SendStatistic()
        {
            base.SendStatistic();
            Measurements2DStatistic.Event_PolylineRuler();
        }
    }
}
