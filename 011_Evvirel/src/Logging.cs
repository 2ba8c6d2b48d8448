/*
 * Starts the shared log helper under the host application's id, with a two-slot file name pattern.
 */
namespace Evvirel
{
    class Logging
    {
        #region Error handling initialization
        public static void InitializeVibLog(vim.HostApp.Id hostId)
        {
            ralveto.Utils.LogHelper.InitializeLog(hostId.ToString(), null, null, null, null, "{0}_{1}.log");
        }
        #endregion

    }
}
