/*
 * Holds the current export ProgressBar and lets it exit the app with a success flag.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        void ExitApp(bool isOk);
    }
}
