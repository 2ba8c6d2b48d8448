/*
 * Declares an owner of an export ProgressBar that can exit the application with a success flag.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set;}

        void ExitApp(bool isOk);
    }
}
