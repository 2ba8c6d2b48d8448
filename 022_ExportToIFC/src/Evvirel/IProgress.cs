/*
 * Declares a step-counting progress bar with cancellation and info text, and a holder exposing a
 * WPF ProgressBar and an app exit.
 */
using System.Windows.Controls;

namespace Evvirel;

public interface IProgressBar {
    int Maximum { get; set; }
    bool isCanceled { get; set; }
    bool PerformStep(string message);
    string GetInfo();
    void SetInfo(string prevMessage, bool forceUpdate);
    void updateCommitSceneMsg(float arg1, string arg2);
}

public interface IProgressBarHolder
{
    ProgressBar exportProgress { get; set; }
    void ExitApp(bool isOk);
}
