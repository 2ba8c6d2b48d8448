/*
 * Holds a window's size and mode, with normalized copies of width and height divided by the UI
 * scale. Also keeps the remembered windowed-mode state.
 */
using UnityEngine;

public sealed partial class ResolutionFixer : MonoBehaviour
{
    struct WindowState
    {
        public FullScreenMode screenMode;

        int _width;
        public int width { 
            get => _width;
            set
            {
                if (_width == value) { return; }
                _width = value;
                // Uses the scale in effect when the value is set: width 2560 at scale 2 gives
                // 1280. Setting the same width again keeps the old normalized value.
                normalizedWidth = Mathf.FloorToInt(_width / RetinaSupport.uiDPIScale);
            } 
        }
        public int normalizedWidth { get; private set; }

        int _height;
        public int height
        {
            get => _height;
            set
            {
                if (_height == value) { return; }
                _height = value;
                normalizedHeight = Mathf.FloorToInt(_height / RetinaSupport.uiDPIScale);
            }
        }
        public int normalizedHeight { get; private set; }

        public override string ToString()
        {
            return string.Format($"window state: {width}x{height} (normilized: {normalizedWidth}x{normalizedHeight}), mode: {screenMode}");
        }

        public bool Equals(WindowState other)
        {
            return other.width == width && other.height == height && other.screenMode == screenMode;
        }
    }
    WindowState windowedModeState = new();
}
