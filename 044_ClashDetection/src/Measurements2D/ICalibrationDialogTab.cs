// Written from its callers: a tab of the calibration dialog (preset scales or a custom scale).
namespace Measurements2D
{
    public interface ICalibrationDialogTab
    {
        IGetEventedProperty<CalibrationData?> CurrentSelectionProp { get; }
        bool IsActive { get; }
        bool Visible { get; set; }
        void Init();
        void ClearSelection();
    }
}
