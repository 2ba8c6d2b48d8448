/*
 * A window presenter for the properties panel that ties the facade's visibility and event wiring
 * to the window's state. Entering the visible active state shows the facade and subscribes to its
 * events. Entering the closed or visible deactivated state hides it and unsubscribes, so facade
 * requests are handled only while the window is active. Search-set requests are re-raised as this
 * presenter's own events, and matching same properties is handled here. Interaction, gesture
 * blocking and hotkeys are delegated to the facade.
 */
using Properties;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;

public class PropertiesPresenter : BaseWindowPresenter<PropertiesViewer>
{
    public event System.Action<List<AttribValue>> CreateNewSearchSetRequested;
    public event System.Action<List<AttribValue>> AddToCurrentSearchSetRequested;

    private PropertiesFacade facade;

    public PropertiesPresenter(PropertiesViewer viewer, PropertiesFacade facade) : base(viewer)
    {
        this.facade = facade;
    }

    public override void RefreshCanvasHack()
    {
        view.panelElement.RefreshCanvasHack();
    }

    #region Handle State
    /// <summary>
    /// Both exit states go through Close, so hiding and unsubscribing happen whichever way the
    /// window leaves the active state.
    /// </summary>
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

    void Show()
    {
        facade.SetIsVisible(true);
        SubscribeToEvents();
    }

    void Close()
    {
        facade.SetIsVisible(false);
        UnsubscribeFromEvents();
    }
    #endregion

    #region Handle Events

    void SubscribeToEvents()
    {
        facade.AddToCurrentSearchSetRequested += View_AddToCurrentSearchSetRequested;
        facade.CreateNewSearchSetRequested += View_CreateNewSearchSetRequested;
        facade.FindSamePropRequested += View_FindSamePropRequested;

        facade.OnInteracted += Facade_OnInteractHandler;
    }

    /// <summary>
    /// Must remove exactly the handlers added in SubscribeToEvents, or facade requests would keep
    /// reaching a hidden window.
    /// </summary>
    void UnsubscribeFromEvents()
    {
        facade.AddToCurrentSearchSetRequested -= View_AddToCurrentSearchSetRequested;
        facade.CreateNewSearchSetRequested -= View_CreateNewSearchSetRequested;
        facade.FindSamePropRequested -= View_FindSamePropRequested;

        facade.OnInteracted -= Facade_OnInteractHandler;
    }

    void Facade_OnInteractHandler()
    {
        CallOnInteracted();
    }

    public override IGestureHandler TryGetGestureBlockerHandler()
    {
        return facade.GetGestureBlocker();
    }

    #endregion

    #region Events
    void View_CreateNewSearchSetRequested(List<AttribValue> attribs)
    {
        CreateNewSearchSetRequested?.Invoke(attribs);
    }

    void View_AddToCurrentSearchSetRequested(List<AttribValue> attribs)
    {
        AddToCurrentSearchSetRequested?.Invoke(attribs);
    }

    /// <summary>
    /// Handled here rather than re-raised: the attributes go straight to HelperV5.FindSameProps.
    /// </summary>
    void View_FindSamePropRequested(List<AttribValue> attribs)
    {
        HelperV5.FindSameProps(attribs, true, true);
    }
    #endregion

    #region Focus
    protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
    {
        facade.Consume(inputData);
    }

    protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
    {
    }

    #endregion
}
