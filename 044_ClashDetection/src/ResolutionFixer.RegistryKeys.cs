/*
 * Names the PlayerPrefs keys that hold the windowed width, the windowed height and the last screen
 * mode.
 */
using UnityEngine;
using aux;

public sealed partial class ResolutionFixer : MonoBehaviour
{
    #region unity registry
    const string WidthInWindowedModeKey = "MainWindow.WindowedMode.Width";
    const string HeightInWindowedModeKey = "MainWindow.WindowedMode.Height";
    const string LastMainWindowScreenModeKey = "MainWindow.ScreenMode";
    #endregion
}
