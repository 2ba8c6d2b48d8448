/*
 * Toggles the loader on a WPF window through DialogManager's loader text and shown flag. Null
 * windows are ignored, so a missing main window is harmless.
 */
using SharedGui.Helpers;

namespace SharedGui.Extensions
{
    public static class WindowExtensions
    {
        public static void ShowLoader(this System.Windows.Window window, string loaderText)
        {
            if (window == null)
            {
                return;
            }

            // The text is set before the flag, so the loader has its text by the time it is marked
            // shown.
            DialogManager.SetLoaderText(window, loaderText);
            DialogManager.SetIsLoaderShown(window, true);
        }

        public static void HideLoader(this System.Windows.Window window)
        {
            if (window == null)
            {
                return;
            }

            DialogManager.SetIsLoaderShown(window, false);
        }
    }
}
