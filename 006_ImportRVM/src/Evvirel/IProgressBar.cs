/*
 * Contract for a progress indicator that counts steps toward a maximum, carries a cancel flag and
 * shows text messages.
 */
using System.Windows.Forms;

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
