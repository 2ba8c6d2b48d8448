/*
 * Switches to the link-selection screen before a 3D load, waits for the user's choice, then
 * restores the previous state and returns the Result.
 */
using amazon.lib;
using application.logic;
using aux;
using System.Threading;
using System.Threading.Tasks;
using ui.screens.SceneAndScheduler;
using vim.AppOp;

public static class SelectLinksBeforeLoad3D
{
    public static async Task<Result> OpenAsync(CancellationToken externalToken)
    {
        // Resuming on the UI context comes first because the steps below change UI state.
        await AsyncUtil.SynchronizationContextUI;
        FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D;
        SuperTopToolbar.Instance.forceHideBySelectLinksBeforeLoad3D = true;
        var result = await LoadUnloadComponent.Instance.ShowBefore3DSceneAsync(externalToken, SceneAndSchedulerController.Instance);
        // The toolbar is hidden only while the picker is open and is restored before the state is
        // reverted.
        SuperTopToolbar.Instance.forceHideBySelectLinksBeforeLoad3D = false;
        FeaturesController.Instance.RevertState(true);
        return result;
    }
}
