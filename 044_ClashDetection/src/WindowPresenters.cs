/*
 * Declares window presenters. The base one reports whether it is active and gives its 3D panel
 * view; the 3D one also consumes input, changes window state, raises expand and close, and may
 * return gesture handlers.
 */
using UnityEngine;
using ui6;
using ui6.windows;

public interface IWindowPresenter
{
    bool IsActive { get; }
    IPanel3D_UI View { get; }
}

public interface IWindowPresenter3D : IWindowPresenter, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
{
    WindowState state { get; }
    void SetState(WindowState state);
    event System.Action OnExpand;
    event System.Action OnClose;

    IGestureHandler TryGetGestureHandler();
    IGestureHandler TryGetGestureBlockerHandler();

    /// <summary>
    /// Name kept as declared; what it refreshes is left to implementations.
    /// </summary>
    void RefreshCanvasHack();
}
