/*
 * Shows a failed result to the user and ends the application for three result codes, using the
 * code as the exit code; successful results do nothing.
 */
using System.Windows;
using amazon.lib;
using SharedGui.CustomControls;

namespace Scheduler.Gui.Extensions;

public static class ApplicationExtensions
{
    public static void ShowErrorAndCloseOnCritical(this Application application, string errorTitle,
        ResultInfo result)
    {
        if (result.IsOk)
        {
            return;
        }

        ModalDialog.ShowError(errorTitle, result.info);
        if (result.res is Result.E_INTERNAL_FAIL or Result.E_DATA_MODEL_NOT_EXIST or Result.E_APP_NOT_EXIST)
        {
            application.Shutdown((int)result.res);
        }
    }
}
