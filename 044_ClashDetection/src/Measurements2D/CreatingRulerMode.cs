using UnityEngine;

namespace Measurements2D
{
    /// <summary>
    /// Two-point ruler. A click and a drag both start the same submode.
    /// </summary>
    public class CreatingRulerMode : MeasureCreationMode
    {
        protected override eMeasurementsMode currentMode => eMeasurementsMode.CreatingRuler;

        public CreatingRulerMode(SheetMeasurement.MeasurementContext measurementContext) : base(measurementContext)
        {
        }

        protected override MPMeasurement GetDummyMP()
        {
            return MeasurementContext.ShapeFactory.CreateLineShape(Vector2.zero);
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint)
        {
            CreatingRulerSubmode submode = new CreatingRulerSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }

        protected override ICreationSubmode GetCurrentCreationSubmodeByDragStart(Vector2 creationPoint, Vector2 delta)
        {
            CreatingRulerSubmode submode = new CreatingRulerSubmode(MeasurementContext, creationPoint);
            submode.ReturnToRegularMode += () => EnterToRegularMode();
            return submode;
        }
    }
}
