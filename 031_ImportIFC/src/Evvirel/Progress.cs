/*
 * Declares the progress contract used during import: step counting with messages, a readable and
 * replaceable info line and a cancel flag, plus a holder for a bar and app exit.
 */
using global::DorviLin;

namespace Evvirel
{
    public interface IProgressBar
    {
        int Maximum { get; set; }

        bool PerformStep(string message);

        string GetInfo();

        void SetInfo(string prevMessage, bool forceUpdate);

        void updateCommitSceneMsg(float v, string msg);

        bool isCanceled { get; set; }
    }

    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
