/*
 * Declares a progress bar contract with a settable step maximum and cancel flag, a step call that
 * takes a message, info text get and set, and a float-and-string update call.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace Evvirel
#pragma warning restore IDE0130 // Namespace does not match folder structure
{
    public interface IProgressBar
    {
        int Maximum { get; set; }

        bool isCanceled { get; set; }

        bool PerformStep(string message);

        string GetInfo();

        void SetInfo(string prevMessage, bool forceUpdate);

        void updateCommitSceneMsg(float arg1, string arg2);
    }
}
