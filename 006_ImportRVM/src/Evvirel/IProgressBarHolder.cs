/*
 * Contract for an owner that exposes a progress bar and can end the application.
 */
using System.Windows.Forms;
using Evvirel;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
