/*
 * Screen state for choosing links before reloading the 3D scene. Open sets the state and the
 * change handler shows LoadUnloadComponent. OK reloads the scene and then closes, while cancel
 * only closes; both revert to the previous state.
 */
using amazon.lib;
using application.logic;
using aux;
using ui.screens.SceneAndScheduler;
using vim.AppOp;

public class SelectLinksForReload3D
{
    private LoadUnloadComponent component => LoadUnloadComponent.Instance;

    private ScreensEnum thisState = ScreensEnum.SELECT_LINKS_FOR_RELOAD_3D;

    public SelectLinksForReload3D()
    {
        FeaturesController.Instance.CurrentStateChanged += Instance_CurrentStateChanged;
    }

    private void Instance_CurrentStateChanged(ScreensEnum old, ScreensEnum now)
    {
        // Message and modal boxes overlay the screen, so switching to them neither shows nor hides
        // it.
        if (now == ScreensEnum.MEASSAGE_BOX || now == ScreensEnum.MODAL_BOX) return;
        if (now == thisState) Show();
        else if (old == thisState) Hide();
    }

    public void Open()
    {
        FeaturesController.Instance.CurrentState = thisState;
    }

    private void Close()
    {
        if (FeaturesController.Instance.CurrentState != thisState) return;
        FeaturesController.Instance.RevertState(true);
    }

    private void Show()
    {
        // If the component is already showing, it is not opened a second time.
        if (component.IsActive) return;
        // The reload starts before Close reverts the screen state.
        System.Action ok = () => { Scene3DHelperShared.Reload3dScene(true); Close(); };
        System.Action canceled = () => { Close(); };
        component.ShowByUser(SceneAndSchedulerController.Instance, ok, canceled);
    }

    private void Hide()
    {
        component.Hide();
    }
}
