// Written from its callers: one mode of the 2D measurement tool (SheetMeasurement.currentMode:
// default, calibration, creation); it takes the sheet's gestures and input while active.
using input2;

namespace Measurements2D
{
    public interface IMode : IGestureHandler2
    {
        void Activate();

        void Close();

        void Consume(IReusableData inputData);
    }
}
