/*
 * Declares a holder that exposes a settable ProgressBar and an ExitApp call taking a success flag.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
