/*
 * Collects success callbacks and calls every one, in the order added, each time FireReady runs.
 * Callbacks are never removed.
 */
namespace loader
{

    public class ImageSuccessHandler: IImageSuccessHandler
    {
        private System.Action<FileLoadResult> OnReady;
        void IFileSuccessHandler.AddSuccessHandler(System.Action<FileLoadResult> onReady)
        {
            this.OnReady += onReady;
        }
        void IFileSuccessHandler.FireReady(FileLoadResult path)
        {
            this.OnReady?.Invoke(path);
        }
    }
}
