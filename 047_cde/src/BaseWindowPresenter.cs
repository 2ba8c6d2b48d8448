// Written from its callers: the base of the 3D UI window presenters (FindItems.Manager, ObjectsTree,
// ClashDetectionPresenter, ...) that Panels3D drives through IWindowPresenter3D.
using System;
using input2;
using ui6.windows;

/// <summary>
/// Holds the window's state: SetState runs the Enter...State step of the new state once. The view's
/// expand and close events are passed on; hotkeys reach the window only while it is active.
/// </summary>
public abstract class BaseWindowPresenter<VIEW> : IWindowPresenter3D where VIEW : class, IPanel3D_UI
{
    protected readonly VIEW view;

    public IPanel3D_UI View => view;

    public WindowState state { get; private set; }

    public bool IsActive => state == WindowState.VISIBLE_ACTIVE;

    public event Action OnExpand;
    public event Action OnClose;
    public event Action OnInteracted;

    protected void CallOnInteracted() => OnInteracted?.Invoke();

    protected BaseWindowPresenter(VIEW view)
    {
        this.view = view;
        view.OnExpand += () => OnExpand?.Invoke();
        view.OnClose += () => OnClose?.Invoke();
    }

    public void SetState(WindowState state)
    {
        if (this.state == state)
            return;

        this.state = state;
        switch (state)
        {
            case WindowState.CLOSED: EnterClosedState(); break;
            case WindowState.VISIBLE_DEACTIVATED: EnterVisibleDeactivatedState(); break;
            case WindowState.VISIBLE_ACTIVE: EnterVisibleActiveState(); break;
        }
    }

    protected virtual void EnterClosedState() { }

    protected virtual void EnterVisibleDeactivatedState() { }

    protected virtual void EnterVisibleActiveState() { }

    public void Consume(IReusableData inputData)
    {
        if (IsActive)
            ConsumeWindowSpecificHotkeys(inputData);
    }

    public void Fill(Input2Log log)
    {
        if (IsActive)
            FillWindowSpecificHotkeys(log);
    }

    protected abstract void ConsumeWindowSpecificHotkeys(IReusableData inputData);

    protected abstract void FillWindowSpecificHotkeys(Input2Log log);

    IGestureHandler IWindowPresenter3D.TryGetGestureHandler() => TryGetGestureHandler();

    // A window without gestures of its own hands none (Panels3D's TryAddHandler skips null).
    protected virtual IAdvancedGestureHandler TryGetGestureHandler() => null;

    public virtual IGestureHandler TryGetGestureBlockerHandler() => null;

    public abstract void RefreshCanvasHack();
}
