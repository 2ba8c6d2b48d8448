/*
 * Adapts the camera-share window to the window state machine. Entering the visible active state
 * shows the controller's panel, and entering the closed or visible-but-deactivated state hides it.
 * The view and controller both come from singletons, and this window adds no hotkeys of its own.
 */
using aux;
using ui6;
using ui6.windows;

public class CameraSharePresenter : BaseWindowPresenter<CameraShareView>
{
    private CameraShareControler controler => Singleton<CameraShareControler>.Instance;

    public CameraSharePresenter()
        : base(Singleton<CameraShareView>.Instance)
    {
    }

    public override void RefreshCanvasHack()
    {
        view.layoutElement.RefreshCanvasHack();
    }

    protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
    {
    }

    protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
    {
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        Close();
    }
    
    protected override void EnterVisibleDeactivatedState()
    {
        base.EnterVisibleDeactivatedState();
        Close();
    }

    protected override void EnterVisibleActiveState()
    {
        base.EnterVisibleActiveState();
        Show();
    }

    private void Show()
    {
        controler.SetIsActive(true);
    }

    private void Close()
    {
        controler.SetIsActive(false);
    }
}
