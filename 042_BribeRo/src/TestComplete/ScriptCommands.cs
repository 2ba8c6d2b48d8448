/*
 * Static entry points for test scripts: each forwards to ShareGUI only when script-commands mode
 * was initialized, and otherwise logs and does nothing.
 */
namespace TestComplete
{
    public static class ScriptCommands
    {
        static bool EnvironmentIsValid()
        {
            bool isValid = BribeRo.App.ShareGUI != null && BribeRo.App.ShareGUI.ScriptCommandsModeInitialized;
            if (!isValid)
                amazon.lib.Log.Write("script_commands: Script Commands mode is not initialized");
            return isValid;
        }


        public static void OverlaySheet(string sheetName, int viewportIndex)
        {
            if (EnvironmentIsValid())
                BribeRo.App.ShareGUI.OverlaySheet(sheetName, viewportIndex);
        }
    }
}
