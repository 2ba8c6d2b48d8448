/*
 * Declares the progress contract: a step maximum, a cancel flag, step reporting that returns a
 * flag, and read and write access to the info text.
 */
namespace Evvirel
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
