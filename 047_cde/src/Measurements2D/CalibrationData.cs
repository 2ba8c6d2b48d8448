// Written from their callers: a viewport's custom scale (a page length that stands for a scene length)
// and the result of the calibration dialog (a preset scale or a custom one).
namespace Measurements2D
{
    public class CustomScale
    {
        public double PageValue;
        public ePageUnits PageUnits;
        public double SceneValue;
        public eSceneUnits SceneUnits;
    }

    public struct CalibrationData
    {
        public bool Done;
        public bool UsePreset;
        public ePresetScale PresetScale;
        public CustomScale CustomScale;
    }
}
