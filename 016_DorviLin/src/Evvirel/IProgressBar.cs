/*
 * Abstractions for progress reporting: IProgressBar is what export code drives with steps, info
 * text and cancel checks, and IProgressBarHolder owns the active ProgressBar and ends the
 * application.
 */
using vim;

namespace Evvirel
{
    public interface IProgressBar
    {
        int Maximum { get; set; }
        string GetInfo();
        void SetInfo(string prevMessage, bool forceUpdate);
        bool PerformStep(string message);
        void updateCommitSceneMsg(float arg1, string arg2);
        
        bool isCanceled { get; set; }
    }

    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        
        void ExitApp(bool isOk);
    }
}
