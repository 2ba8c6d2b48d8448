// Written from its callers: a submode of the 2D calibration mode (default, pick from sheet, create
// viewport); CalibrationMode passes the sheet's gestures and input to the current one.
using input2;

namespace Measurements2D
{
    public partial class CalibrationMode
    {
        public interface ICalibrationSubmode : IGestureHandler2
        {
            void Activate();

            void Close();

            void Consume(IReusableData inputData);
        }
    }
}
